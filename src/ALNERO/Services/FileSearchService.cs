/*
 * Searches directory trees for files that pass extension, date, name and content filters.
 * SearchAsync runs on a worker thread and walks each target root in parallel through the recursive
 * SearchDirectory, and all walks add hits to one shared ConcurrentBag. Content checks go through
 * TryMatchContent, which extracts text by file type (plain text, Open XML documents, and PDF with
 * optional Windows OCR of embedded images) and passes it to EvaluateTextMatch. Keywords, file
 * names and extracted text are compared only after the same normalization: NFKC, katakana folded
 * to hiragana, lowercasing, and removal of whitespace and control characters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using ALNERO.App.Models;

namespace ALNERO.App.Services;

public class FileSearchService
{
    // スキップするディレクトリ名
    private static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "AppData", "ProgramData", "$Recycle.Bin", "System Volume Information", "node_modules", ".git"
    };

    // 画像ファイル拡張子
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"
    };

    // テキスト系ファイル拡張子
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".tsv", ".html", ".htm", ".css", ".js", ".php", ".py", ".cs", ".json", ".xml", ".yaml", ".yml", ".log", ".sql", ".svg"
    };

    /// <summary>
    /// Keywords in contentKeywordsCsv are split on commas, the ideographic comma and spaces, and a
    /// file must contain all of them. An empty fileNameKeyword or an empty keyword list turns that
    /// filter off. If cancellation happens during the walk, the results gathered so far are still
    /// returned.
    /// </summary>
    public async Task<List<SearchResultItem>> SearchAsync(
        DateRangeFilter dateFilter,
        string fileNameKeyword,
        string contentKeywordsCsv,
        List<string> selectedExtensions,
        List<string> targetDrives,
        bool enablePdfOcr,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            // A thread-safe bag is needed because several drive walks add to it at the same time.
            var results = new ConcurrentBag<SearchResultItem>();
            
            // キーワードのリストアップ（AND検索）
            var contentKeywords = contentKeywordsCsv.Split(new[] { ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(k => k.Trim())
                                                    .Where(k => !string.IsNullOrEmpty(k))
                                                    .ToList();

            var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };

            try
            {
                // 対象ドライブごとにタスクを発行
                Parallel.ForEach(targetDrives, parallelOptions, drive =>
                {
                    // Roots that don't exist are skipped without an error.
                    if (!Directory.Exists(drive)) return;
                    SearchDirectory(new DirectoryInfo(drive), dateFilter, fileNameKeyword, contentKeywords, selectedExtensions, enablePdfOcr, results, cancellationToken);
                });
            }
            catch (OperationCanceledException)
            {
                // キャンセル時は途中結果を返す
            }

            // The same path can be found twice when one target root lies inside another, so hits
            // are grouped by full path and the first one is kept. The newest files come first.
            return results.GroupBy(r => r.FilePath).Select(g => g.First()).OrderByDescending(r => r.LastWriteTime).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Walks one directory depth-first: it filters this directory's files, then visits every
    /// subdirectory recursively with the same arguments. Cancellation only stops the walk early;
    /// results already added stay in the bag.
    /// </summary>
    private void SearchDirectory(
        DirectoryInfo dir,
        DateRangeFilter dateFilter,
        string fileNameKeyword,
        List<string> contentKeywords,
        List<string> selectedExtensions,
        bool enablePdfOcr,
        ConcurrentBag<SearchResultItem> results,
        CancellationToken cancellationToken)
    {
        // Folders are matched by name alone, case-insensitively and at any depth, so any folder
        // named node_modules or .git is skipped too.
        if (SkipFolders.Contains(dir.Name)) return;

        if (cancellationToken.IsCancellationRequested) return;

        try
        {
            // ディレクトリ内のファイルを検索
            foreach (var file in dir.EnumerateFiles())
            {
                if (cancellationToken.IsCancellationRequested) return;

                // The extension is lowercased before the lookup, so selectedExtensions must hold
                // lowercase entries with the leading dot, such as ".pdf". An empty list accepts
                // every extension.
                string ext = file.Extension.ToLower();

                // 拡張子フィルタ
                if (selectedExtensions.Any() && !selectedExtensions.Contains(ext)) continue;

                // 日付フィルタ
                if (!dateFilter.IsMatch(file.LastWriteTime)) continue;

                // ファイル名フィルタ
                if (!string.IsNullOrEmpty(fileNameKeyword) && !NormalizeText(file.Name, true).Contains(NormalizeText(fileNameKeyword, true)))
                    continue;

                // コンテンツ中検索
                string snippet = "";
                // Content is checked last, so a file is opened only after the cheaper metadata
                // filters pass. When there are no keywords, the snippet stays empty.
                if (contentKeywords.Any() && !TryMatchContent(file, ext, contentKeywords, selectedExtensions, enablePdfOcr, out snippet, cancellationToken))
                    continue;

                // 全てのフィルタを通過
                results.Add(new SearchResultItem
                {
                    FileName = file.Name,
                    FilePath = file.FullName,
                    LastWriteTime = file.LastWriteTime,
                    PreviewSnippet = snippet
                });
            }
        }
        catch { /* アクセス権なし等はスキップ */ }

        // This has its own try, so a folder whose files cannot be listed, or whose file loop fails
        // partway through, is still descended into.
        try
        {
            // サブディレクトリを再帰検索
            foreach (var subDir in dir.EnumerateDirectories())
            {
                if (cancellationToken.IsCancellationRequested) return;
                SearchDirectory(subDir, dateFilter, fileNameKeyword, contentKeywords, selectedExtensions, enablePdfOcr, results, cancellationToken);
            }
        }
        catch { /* アクセス権なし等はスキップ */ }
    }

    /// <summary>
    /// Returns true only when the extracted text contains every keyword, and then sets snippet to
    /// an excerpt. Each format opens the file read-only with FileShare.ReadWrite, so opening does
    /// not fail just because another process has the file open for writing. Any exception, a
    /// cancellation, or an extension with no handler gives false, which excludes the file.
    /// </summary>
    private bool TryMatchContent(
        FileInfo fileInfo,
        string ext,
        List<string> contentKeywords,
        List<string> selectedExtensions,
        bool enablePdfOcr,
        out string snippet,
        CancellationToken cancellationToken)
    {
        snippet = "";

        // 画像ファイルは中身の検索をスキップ
        if (ImageExtensions.Contains(ext))
        {
            // Images never match content keywords. They can appear in results only when no content
            // keywords are given.
            return false;
        }

        // テキスト系
        if (TextExtensions.Contains(ext))
        {
            try
            {
                using var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true); // BOMによる文字コード判定（BOMなしはUTF-8）
                string content;
                // The decoder was built to throw on invalid bytes, so non-UTF-8 input reaches the
                // catch below instead of being quietly replaced.
                try { content = reader.ReadToEnd(); }
                catch (DecoderFallbackException)
                {
                    // UTF-8 として読めなければ Shift_JIS で読み直す
                    stream.Position = 0;
                    content = new StreamReader(stream, CodePagesEncodingProvider.Instance.GetEncoding(932)!).ReadToEnd();
                }

                return EvaluateTextMatch(content, contentKeywords, out snippet);
            }
            catch { return false; }
        }
        // Word (.docx)
        else if (ext == ".docx")
        {
            if (fileInfo.Name.StartsWith("~$")) return false;
            try
            {
                using var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var wordDoc = WordprocessingDocument.Open(stream, false);
                var mainPart = wordDoc.MainDocumentPart;
                if (mainPart == null) return false;
                
                // Each text run is followed by a space. A word split across runs still matches,
                // because EvaluateTextMatch strips spaces before comparing.
                var contentBuilder = new StringBuilder();
                
                // 本文のテキスト
                foreach (var text in mainPart.Document.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>())
                {
                    if (!string.IsNullOrEmpty(text.Text))
                        contentBuilder.Append(text.Text).Append(' ');
                }
                
                // ヘッダーのテキスト
                foreach (var headerPart in mainPart.HeaderParts)
                {
                    foreach (var text in headerPart.Header.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>())
                    {
                        if (!string.IsNullOrEmpty(text.Text))
                            contentBuilder.Append(text.Text).Append(' ');
                    }
                }
                
                return EvaluateTextMatch(contentBuilder.ToString(), contentKeywords, out snippet);
            }
            catch (Exception) { return false; }
        }
        // Excel (.xlsx)
        else if (ext == ".xlsx")
        {
            if (fileInfo.Name.StartsWith("~$")) return false;
            try
            {
                using var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var spreadsheetDoc = SpreadsheetDocument.Open(stream, false);
                var workbookPart = spreadsheetDoc.WorkbookPart;
                if (workbookPart == null) return false;

                var contentBuilder = new StringBuilder();
                
                // 共有文字列テーブルからのテキスト抽出
                var sharedStringTable = workbookPart.SharedStringTablePart?.SharedStringTable;
                // Shared-string cells store only an index into this table, so the table's items
                // are read directly and those cells are skipped below.
                if (sharedStringTable != null)
                {
                    foreach (var item in sharedStringTable.Elements<SharedStringItem>())
                    {
                        if (cancellationToken.IsCancellationRequested) return false;
                        contentBuilder.Append(item.InnerText).Append(' ');
                    }
                }
                
                // 各ワークシート内のセルのインラインテキストや直接の数値テキストを抽出
                foreach (var sheet in workbookPart.WorksheetParts)
                {
                    if (cancellationToken.IsCancellationRequested) return false;
                    
                    // 解析コスト削減：セルの中で値があるものを取得
                    foreach (var cell in sheet.Worksheet.Descendants<Cell>())
                    {
                        // 共有文字列(SharedString)は上で既に取得済みのためスキップ
                        if (cell.DataType == null || cell.DataType.Value != CellValues.SharedString)
                        {
                            // The remaining cells contribute their stored value, so numbers and
                            // dates appear as stored rather than as formatted for display.
                            if (!string.IsNullOrEmpty(cell.CellValue?.Text))
                            {
                                contentBuilder.Append(cell.CellValue.Text).Append(' ');
                            }
                        }
                    }
                }
                
                return EvaluateTextMatch(contentBuilder.ToString(), contentKeywords, out snippet);
            }
            catch { return false; }
        }
        // PowerPoint (.pptx)
        else if (ext == ".pptx")
        {
            if (fileInfo.Name.StartsWith("~$")) return false;
            try
            {
                using var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var presentationDoc = PresentationDocument.Open(stream, false);
                var presentationPart = presentationDoc.PresentationPart;
                if (presentationPart == null) return false;

                var contentBuilder = new StringBuilder();
                
                // 各スライド内のテキスト抽出
                foreach (var slidePart in presentationPart.SlideParts)
                {
                    if (cancellationToken.IsCancellationRequested) return false;
                    if (slidePart.Slide != null)
                    {
                        // InnerText joins every text node of the slide; a space is added only
                        // between slides.
                        contentBuilder.Append(slidePart.Slide.InnerText).Append(' ');
                    }
                }
                
                return EvaluateTextMatch(contentBuilder.ToString(), contentKeywords, out snippet);
            }
            catch { return false; }
        }

        // PDF
        if (ext == ".pdf")
        {
            try
            {
                using var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var pdfDocument = UglyToad.PdfPig.PdfDocument.Open(stream);
                var contentBuilder = new StringBuilder();

                // The text layer and, when enabled, the OCR output are collected for each page in
                // page order.
                foreach (var page in pdfDocument.GetPages())
                {
                    if (cancellationToken.IsCancellationRequested) return false;

                    // デジタル化テキストの抽出
                    if (!string.IsNullOrWhiteSpace(page.Text))
                    {
                        contentBuilder.Append(page.Text).Append(' ');
                    }

                    // OCR
                    if (enablePdfOcr)
                    {
                        // Images are recognized one after another, and each call blocks this
                        // thread until OCR finishes.
                        foreach (var image in page.GetImages().ToList())
                        {
                            if (cancellationToken.IsCancellationRequested) return false;

                            byte[]? imageBytes = null;

                            // PNG形式に変換
                            if (image.TryGetPng(out var pngBytes) && pngBytes.Length > 0)
                            {
                                imageBytes = pngBytes;
                            }
                            // 生のバイト列を取得
                            else
                            {
                                // Raw bytes are the image data as stored in the PDF and may be in
                                // a format the bitmap decoder does not accept. In that case OCR
                                // returns an empty string.
                                var rawBytes = image.RawBytes.ToArray();
                                if (rawBytes.Length > 0)
                                {
                                    imageBytes = rawBytes;
                                }
                            }

                            if (imageBytes != null && imageBytes.Length > 5000) // 5KB以上の画像のみOCR
                            {
                                using var ms = new MemoryStream(imageBytes);
                                // 同期コンテキストでのデッドロックを避けるため Task.Run でラップ
                                var ocrText = Task.Run(async () => await RecognizeTextFromStreamAsync(ms)).Result;
                                if (!string.IsNullOrWhiteSpace(ocrText))
                                {
                                    contentBuilder.Append(ocrText).Append(' ');
                                }
                            }
                        }
                    }
                }

                return EvaluateTextMatch(contentBuilder.ToString(), contentKeywords, out snippet);
            }
            catch (Exception)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Normalizes the text one source character at a time, records in map the original index behind
    /// each normalized character, and then requires every normalized keyword as an ordinal
    /// substring. The map lets the snippet be cut from the untouched original text, even though
    /// normalization removes, merges or expands characters.
    /// </summary>
    private bool EvaluateTextMatch(string text, List<string> contentKeywords, out string snippet)
    {
        snippet = "";
        if (string.IsNullOrWhiteSpace(text) || contentKeywords == null || !contentKeywords.Any()) return false;

        var sb = new StringBuilder();
        // map[k] is the index in text of the character that produced normalizedText[k].
        var map = new List<int>(); 
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Whitespace, control characters, and unpaired surrogates are dropped
            if (c == '\r' || c == '\n' || c == ' ' || c == '　' || c == '\t') continue;
            
            if (char.IsSurrogate(c))
            {
                // Check if it's a valid surrogate pair
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    // A valid pair is normalized as one unit, and every character it yields maps
                    // back to the high surrogate's index.
                    string originalSurrogate = text.Substring(i, 2);
                    string surrNorm = SanitizeAndNormalizeString(originalSurrogate);
                    foreach (char sp in surrNorm)
                    {
                        sb.Append(char.ToLowerInvariant(sp));
                        map.Add(i);
                    }
                    i++; // Skip low surrogate
                }
                // Otherwise drop unpaired surrogates (they will corrupt string operations and cause crashes)
                continue;
            }
            
            if (char.IsControl(c)) continue;

            // 半角の濁点・半濁点は直前の文字と合わせて正規化
            int charLength = i + 1 < text.Length && (text[i + 1] == 'ﾞ' || text[i + 1] == 'ﾟ') ? 2 : 1;
            string cNorm = SanitizeAndNormalizeString(text.Substring(i, charLength));
            // One unit can expand under NFKC. For example, ㌔ becomes キロ and then きろ, with both
            // characters mapped to the same source index.
            foreach (char cn in cNorm)
            {
                char processedChar = cn;
                // カタカナをひらがなに変換 (U+30A1 ～ U+30F6 -> U+3041 ～ U+3096)
                if (processedChar >= '\u30A1' && processedChar <= '\u30F6')
                {
                    // The offset is 0x60; for example, ア U+30A2 becomes あ U+3042.
                    processedChar = (char)(processedChar - 96);
                }

                processedChar = char.ToLowerInvariant(processedChar);
                sb.Append(processedChar);
                map.Add(i);
            }
            // Steps past the consumed sound mark when a two-character unit was taken.
            i += charLength - 1;
        }
        string normalizedText = sb.ToString();

        // Keywords go through NormalizeText so they take the same shape as the text. A keyword
        // that normalizes to nothing, such as one made only of control characters, makes the whole
        // match fail.
        var normalizedKeywords = contentKeywords.Select(kw => NormalizeText(kw, true)).ToList();
        bool allMatched = normalizedKeywords.All(kw => !string.IsNullOrEmpty(kw) && normalizedText.Contains(kw));

        if (allMatched)
        {
            var firstKw = normalizedKeywords.First();
            // The snippet is anchored only on the first occurrence of the first keyword, so other
            // keywords may lie outside it.
            int normIndex = normalizedText.IndexOf(firstKw, StringComparison.Ordinal);
            int mapIndex = 0;
            if (normIndex >= 0 && normIndex < map.Count)
            {
                mapIndex = map[normIndex];
            }
            
            // Example: a match at original index 50 in a 300-character text gives start 30 and
            // length 100, while a match at index 5 gives start 0. Line breaks become spaces so the
            // snippet stays on one line.
            int start = Math.Max(0, mapIndex - 20);
            int length = Math.Min(text.Length - start, 100);
            snippet = text.Substring(start, length).Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies SanitizeAndNormalizeString to the whole string, then folds katakana to hiragana and
    /// lowercases. With removeSpaces it also drops ASCII and full-width spaces, tabs and line
    /// breaks, so the name keyword "my file" matches "myfile.txt".
    /// </summary>
    private static string NormalizeText(string input, bool removeSpaces = false)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        // まず文字列自体の有効性を担保し、互換文字とサロゲートを正規化する
        string normalizedBase = SanitizeAndNormalizeString(input);

        var sb = new StringBuilder();
        foreach (char c in normalizedBase)
        {
            // 不要な空白や制御文字を除去
            if ((removeSpaces && (c == ' ' || c == '　' || c == '\r' || c == '\n' || c == '\t'))) continue;
            if (char.IsControl(c)) continue;

            char processedChar = c;
            // カタカナをひらがなに変換 (U+30A1 ～ U+30F6 -> U+3041 ～ U+3096)
            if (processedChar >= '\u30A1' && processedChar <= '\u30F6')
            {
                processedChar = (char)(processedChar - 96);
            }

            processedChar = char.ToLowerInvariant(processedChar);
            sb.Append(processedChar);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only well-formed surrogate pairs and non-control characters, then applies NFKC. NFKC
    /// folds full-width letters and digits and half-width katakana to their standard forms, for
    /// example Ａ to A and ｱ to ア.
    /// </summary>
    private static string SanitizeAndNormalizeString(string str)
    {
        if (string.IsNullOrEmpty(str)) return string.Empty;
        var sb = new StringBuilder(str.Length);
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            if (char.IsSurrogate(c))
            {
                // 正しいサロゲートペアの場合のみ追加
                if (char.IsHighSurrogate(c) && i + 1 < str.Length && char.IsLowSurrogate(str[i + 1]))
                {
                    sb.Append(c);
                    sb.Append(str[i + 1]);
                    i++; // 次の文字（低サロゲート）をスキップ
                }
                // 単体のサロゲート（不正な文字）は無視
                continue;
            }
            if (char.IsControl(c)) continue;
            sb.Append(c);
        }

        // 互換文字等の文字列処理でインデックスが破壊される可能性を防ぐためTry-Catch
        try
        {
            return sb.ToString().Normalize(NormalizationForm.FormKC);
        }
        catch
        {
            return sb.ToString(); // 失敗した場合フォールバック
        }
    }

    /// <summary>
    /// Prefers the Japanese recognizer and otherwise uses the first available recognizer language.
    /// When there is none, or the engine cannot be created, the result is empty. The stream is
    /// wrapped as a WinRT random-access stream, decoded into a Bgra8 bitmap and recognized. Any
    /// failure, such as bytes that are not a decodable image, also returns an empty string.
    /// </summary>
    private async Task<string> RecognizeTextFromStreamAsync(Stream imageStream)
    {
        try
        {
            // 日本語OCRエンジンを優先して使用
            var language = new Windows.Globalization.Language("ja");

            OcrEngine? engine;
            if (OcrEngine.IsLanguageSupported(language))
            {
                engine = OcrEngine.TryCreateFromLanguage(language);
            }
            else if (OcrEngine.AvailableRecognizerLanguages.Count > 0)
            {
                engine = OcrEngine.TryCreateFromLanguage(OcrEngine.AvailableRecognizerLanguages[0]);
            }
            else
            {
                return string.Empty;
            }

            if (engine == null) return string.Empty;

            using var ras = imageStream.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(ras);
            
            var softwareBitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var ocrResult = await engine.RecognizeAsync(softwareBitmap);
            
            return ocrResult.Text ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
