using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALNERO.App.Models;
using ALNERO.App.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace ALNERO.Tests;

public sealed class FileSearchServiceTests : IDisposable
{
    // 一時フォルダーをドライブの代わりにする
    private readonly string _drive = Directory.CreateTempSubdirectory("alnero").FullName;
    private readonly FileSearchService _searchService = new();

    public void Dispose() => Directory.Delete(_drive, true);

    // MainWindow.BtnSearch_Click と同じ呼び方（日付・種類の指定なしが既定）
    private Task<List<SearchResultItem>> SearchAsync(
        string contentWords, string fileName = "", DateRangeFilter? dateFilter = null,
        List<string>? extensions = null, bool enablePdfOcr = false)
        => _searchService.SearchAsync(dateFilter ?? new DateRangeFilter(), fileName, contentWords,
            extensions ?? new List<string>(), new List<string> { _drive }, enablePdfOcr);

    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_drive, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task TextContent_AllWordsMustAppear_AndSnippetShowsFirstWord()
    {
        WriteFile("both.txt", "定例会議の議事録です。来期の予算は承認されました。");
        WriteFile("one.txt", "議事録だけが書かれたメモ");

        var results = await SearchAsync("議事録, 予算");

        var hit = Assert.Single(results);
        Assert.Equal("both.txt", hit.FileName);
        Assert.Contains("議事録", hit.PreviewSnippet);
    }

    [Fact]
    public async Task PdfOcr_FindsWordInEmbeddedImage_OnlyWithOcrOn()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(PageSize.A4).AddPng(File.ReadAllBytes("TestData/ocr.png"), new PdfRectangle(50, 600, 500, 710));
        File.WriteAllBytes(Path.Combine(_drive, "scan.pdf"), builder.Build());
        var pdfOnly = new List<string> { ".pdf" };

        Assert.Single(await SearchAsync("見積書", extensions: pdfOnly, enablePdfOcr: true));
        Assert.Empty(await SearchAsync("見積書", extensions: pdfOnly, enablePdfOcr: false));
    }
}
