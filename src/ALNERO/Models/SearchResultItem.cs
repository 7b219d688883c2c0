/*
 * One search hit: name, full path, last write time and a snippet around the first keyword.
 */
using System;

namespace ALNERO.App.Models;

public class SearchResultItem
{
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTime LastWriteTime { get; set; }
    public string PreviewSnippet { get; set; } = string.Empty;
}
