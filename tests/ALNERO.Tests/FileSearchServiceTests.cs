/*
 * Runs FileSearchService.SearchAsync end to end against a fresh temporary folder, which each test
 * passes as its only drive and which Dispose deletes recursively; xUnit builds a new instance, and
 * so a new folder, for every test. Each test writes files with chosen names, contents and
 * last-write times, searches the way the window does through the SearchAsync helper, and compares
 * file names sorted by Names. The cases cover date bounds, name and content matching that ignores
 * case, width, kana and spaces, Office, PDF and OCR text, extension filters, skipped folders,
 * repeated or missing drives, cancellation and separator-only input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ALNERO.App.Models;
using ALNERO.App.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ALNERO.Tests;

public sealed class FileSearchServiceTests : IDisposable
{
    // 一時フォルダーをドライブの代わりにする
    private readonly string _drive = Directory.CreateTempSubdirectory("alnero").FullName;
    private readonly FileSearchService _searchService = new();

    /// <summary>
    /// Recursive delete, so nested folders such as sub/deep and node_modules are removed too.
    /// </summary>
    public void Dispose() => Directory.Delete(_drive, true);

    // MainWindow.BtnSearch_Click と同じ呼び方（日付・種類の指定なしが既定）
    private Task<List<SearchResultItem>> SearchAsync(
        string contentWords, string fileName = "", DateRangeFilter? dateFilter = null,
        List<string>? extensions = null, bool enablePdfOcr = false)
        => _searchService.SearchAsync(dateFilter ?? new DateRangeFilter(), fileName, contentWords,
            extensions ?? new List<string>(), new List<string> { _drive }, enablePdfOcr);

    /// <summary>
    /// Creates any missing parent folders, so names like "sub/deep/new.txt" work. Returns the full
    /// path so callers can set its write time.
    /// </summary>
    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_drive, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Sorting makes the comparisons independent of result order. The drive test reads FileName
    /// directly because there the order is what it checks.
    /// </summary>
    private static List<string> Names(List<SearchResultItem> results) => results.Select(r => r.FileName).OrderBy(n => n).ToList();

    // MainWindow.BuildDateFilter が作るのと同じフィルターと、その範囲の最初と最後の日（null は端なし）
    public static TheoryData<DateRangeFilter, DateTime?, DateTime?> DateFilters()
    {
        var today = DateTime.Today;
        // DayOfWeek counts Sunday as 0, so (d + 6) % 7 is the number of days since Monday.
        // Wednesday 3 gives 2 and Sunday 0 gives 6, both landing on the Monday that starts the
        // week.
        var thisWeekMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        // Adding one month to the first day and subtracting a day gives the month's last day, for
        // example day 30 in a 30-day month.
        var thisMonthFirst = new DateTime(today.Year, today.Month, 1);
        return new TheoryData<DateRangeFilter, DateTime?, DateTime?>
        {
            { new() { Mode = DateFilterMode.SingleOrMultipleDays, IncludeToday = true }, today, today },
            { new() { Mode = DateFilterMode.SingleOrMultipleDays, IncludeYesterday = true, IncludeDayBeforeYesterday = true }, today.AddDays(-2), today.AddDays(-1) },
            { new() { Mode = DateFilterMode.PastWeek, IncludeLast7Days = true }, today.AddDays(-6), today },
            { new() { Mode = DateFilterMode.PastWeek, IncludeLastWeek = true }, thisWeekMonday.AddDays(-7), thisWeekMonday.AddDays(-1) },
            { new() { Mode = DateFilterMode.PastMonth, IncludeThisMonth = true }, thisMonthFirst, thisMonthFirst.AddMonths(1).AddDays(-1) },
            { new() { Mode = DateFilterMode.PastMonth, IncludeLastMonth = true }, thisMonthFirst.AddMonths(-1), thisMonthFirst.AddDays(-1) },
            { new() { Mode = DateFilterMode.CustomRange, FromDate = today.AddDays(-3) }, today.AddDays(-3), null },
            { new() { Mode = DateFilterMode.CustomRange, ToDate = today.AddDays(-3) }, null, today.AddDays(-3) },
            { new() { Mode = DateFilterMode.All }, null, null }
        };
    }

    /// <summary>
    /// Each row is tested at both ends: the boundary instant must be kept and the instant just
    /// outside it dropped.
    /// </summary>
    [Theory]
    [MemberData(nameof(DateFilters))]
    public async Task DateFilter_KeepsFilesInsideEachBound_AndDropsThoseJustOutside(DateRangeFilter filter, DateTime? first, DateTime? last)
    {
        var expected = new List<string>();
        // Writes an empty file, so the row can only match on date, and records it as expected only
        // when it should fall inside the range.
        void Touch(string name, DateTime lastWriteTime, bool inside)
        {
            File.SetLastWriteTime(WriteFile(name, ""), lastWriteTime);
            if (inside) expected.Add(name);
        }

        // 最初の日の 0:00 は入り、その 1 秒前は外れる（端がなければ十年前も入る）
        if (first.HasValue)
        {
            Touch("first.txt", first.Value, true);
            Touch("before.txt", first.Value.AddSeconds(-1), false);
        }
        else Touch("long-ago.txt", DateTime.Today.AddYears(-10), true);

        // 最後の日の 23:59:59 は入り、翌日の 0:00 は外れる（端がなければ来年も入る）
        if (last.HasValue)
        {
            // first and last are midnights, so adding a day and subtracting a second gives
            // 23:59:59 of the last day.
            Touch("last.txt", last.Value.AddDays(1).AddSeconds(-1), true);
            Touch("after.txt", last.Value.AddDays(1), false);
        }
        else Touch("next-year.txt", DateTime.Today.AddYears(1), true);

        // Empty content words and file name leave the date filter as the only condition.
        Assert.Equal(expected.OrderBy(n => n), Names(await SearchAsync("", dateFilter: filter)));
    }

    [Fact]
    public async Task FileNameWord_IgnoresCaseWidthKanaAndSpaces()
    {
        // Half-width katakana, hiragana and a name with a space all have to match queries written
        // in other forms.
        WriteFile("ﾚﾎﾟｰﾄ.txt", "");
        WriteFile("れぽーと.md", "");
        WriteFile("Monthly REPORT.txt", "");
        WriteFile("memo.txt", "");

        Assert.Equal(new[] { "ﾚﾎﾟｰﾄ.txt", "れぽーと.md" }.OrderBy(n => n), Names(await SearchAsync("", "レポート")));
        // A full-width Latin query with no space must match "Monthly REPORT", which has a space
        // and a different case.
        Assert.Equal(new[] { "Monthly REPORT.txt" }, Names(await SearchAsync("", "ｍｏｎｔｈｌｙｒｅｐｏｒｔ")));
    }

    [Fact]
    public async Task TextContent_AllWordsMustAppear_AndSnippetShowsFirstWord()
    {
        // 150 padding characters come before the words. The snippet assertion passes only if the
        // snippet includes text from past that padding.
        WriteFile("both.txt", new string('前', 150) + "定例会議の議事録です。来期の予算は承認されました。");
        WriteFile("one.txt", "議事録だけが書かれたメモ");
        // BOM なしの Shift_JIS テキスト
        File.WriteAllBytes(Path.Combine(_drive, "sjis.txt"), CodePagesEncodingProvider.Instance.GetEncoding(932)!.GetBytes("議事録と予算"));

        // Words are comma separated and all must appear, so one.txt, which lacks 予算, is left out.
        var results = await SearchAsync("議事録, 予算");

        Assert.Equal(new[] { "both.txt", "sjis.txt" }, Names(results));
        Assert.Contains("議事録", results.Single(r => r.FileName == "both.txt").PreviewSnippet);
    }

    [Fact]
    public async Task TextContent_IgnoresCaseWidthKanaAndSpaces()
    {
        // The content mixes half-width katakana with a space inside 売上ﾃﾞｰﾀ 一覧. The query uses
        // full-width, hiragana and upper-case forms of those words.
        WriteFile("sales.csv", "Monthly ﾚﾎﾟｰﾄ,売上ﾃﾞｰﾀ 一覧");

        var hit = Assert.Single(await SearchAsync("データ一覧 れぽーと MONTHLY"));
        // The snippet keeps the file's original half-width text rather than a normalized form.
        Assert.Contains("ﾃﾞｰﾀ", hit.PreviewSnippet);
    }

    [Fact]
    public async Task PdfOcr_FindsWordInEmbeddedImage_OnlyWithOcrOn()
    {
        var builder = new PdfDocumentBuilder();
        // The page holds only a PNG and no text layer, so the word can be found only by OCR. In
        // this project OCR runs through the tesseract command, which needs Japanese data
        // installed.
        builder.AddPage(PageSize.A4).AddPng(File.ReadAllBytes("TestData/ocr.png"), new PdfRectangle(50, 600, 500, 710));
        File.WriteAllBytes(Path.Combine(_drive, "scan.pdf"), builder.Build());
        var pdfOnly = new List<string> { ".pdf" };

        Assert.Single(await SearchAsync("見積書", extensions: pdfOnly, enablePdfOcr: true));
        // With OCR off, the same file must not match.
        Assert.Empty(await SearchAsync("見積書", extensions: pdfOnly, enablePdfOcr: false));
    }

    [Fact]
    public async Task WordContent_ReadsBodyAndHeaders_ButNeverLockFiles()
    {
        // Both files get the same text. The one starting with "~$" must never be returned.
        foreach (var name in new[] { "契約.docx", "~$契約.docx" })
        {
            // using var disposes at the end of each loop pass, so each file is saved before the
            // search.
            using var document = WordprocessingDocument.Create(Path.Combine(_drive, name), WordprocessingDocumentType.Document);
            var mainPart = document.AddMainDocumentPart();
            mainPart.Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("業務委託契約書")))));
            mainPart.AddNewPart<HeaderPart>().Header = new W.Header(new W.Paragraph(new W.Run(new W.Text("社外秘"))));
        }

        // The query needs both the body word and the header word, so the header part must be read
        // too.
        Assert.Equal(new[] { "契約.docx" }, Names(await SearchAsync("委託, 社外秘")));
    }

    [Fact]
    public async Task ExcelContent_ReadsSharedStringsAndCellValues()
    {
        // The using block closes and saves the workbook before searching.
        using (var document = SpreadsheetDocument.Create(Path.Combine(_drive, "売上.xlsx"), SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new S.Workbook();
            workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text("四半期売上")));
            // The first cell's value "0" is an index into the shared string table, so it resolves
            // to 四半期売上. The second is a plain numeric value.
            workbookPart.AddNewPart<WorksheetPart>().Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
                new S.Cell { DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") },
                new S.Cell { CellValue = new S.CellValue("987654") })));
        }

        // Both the shared string and the raw number must be read for this single hit.
        Assert.Single(await SearchAsync("四半期売上 987654"));
    }

    [Fact]
    public async Task PowerPointContent_ReadsSlideText()
    {
        using (var document = PresentationDocument.Create(Path.Combine(_drive, "提案.pptx"), PresentationDocumentType.Presentation))
        {
            var presentationPart = document.AddPresentationPart();
            presentationPart.Presentation = new P.Presentation();
            presentationPart.AddNewPart<SlidePart>().Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                new P.Shape(new P.TextBody(new A.Paragraph(new A.Run(new A.Text("新規事業の提案"))))))));
        }

        Assert.Single(await SearchAsync("新規事業"));
    }

    [Fact]
    public async Task PdfContent_ReadsPageText()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A standard-14 font needs no embedded font data, which is enough for text extraction.
        builder.AddPage(PageSize.A4).AddText("Quarterly invoice summary", 12, new PdfPoint(50, 700), font);
        File.WriteAllBytes(Path.Combine(_drive, "invoice.pdf"), builder.Build());

        // The text is lower case, so the upper-case query also checks case-insensitive PDF
        // matching.
        Assert.Single(await SearchAsync("INVOICE"));
    }

    [Fact]
    public async Task TypeCheckboxes_FilterByExtension_AndImagesNeverMatchContentWords()
    {
        // Same content under three extensions, so only the extension filter and file type decide
        // the results.
        WriteFile("note.txt", "memo");
        WriteFile("note.cs", "memo");
        WriteFile("note.png", "memo");
        var text = new List<string> { ".txt", ".md" };
        var image = new List<string> { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".svg" };

        Assert.Equal(new[] { "note.txt" }, Names(await SearchAsync("memo", extensions: text)));
        // An empty extension list means no type filter, so name matching alone returns all three.
        Assert.Equal(new[] { "note.cs", "note.png", "note.txt" }, Names(await SearchAsync("", "note")));
        Assert.Equal(new[] { "note.png" }, Names(await SearchAsync("", "note", extensions: image)));
        // With the image extensions chosen, a content word matches nothing even though note.png
        // contains "memo".
        Assert.Empty(await SearchAsync("memo", extensions: image));
    }

    [Fact]
    public async Task Drives_SkipToolFolders_PassOverMissingDrives_OneRowPerPathNewestFirst()
    {
        File.SetLastWriteTime(WriteFile("old.txt", ""), DateTime.Today.AddDays(-3));
        File.SetLastWriteTime(WriteFile("sub/deep/new.txt", ""), DateTime.Today.AddDays(-1));
        // Files under node_modules and .git must not appear.
        WriteFile("node_modules/lib.txt", "");
        WriteFile(".git/config.txt", "");
        // The drive listed twice and the nonexistent path check that results are de-duplicated and
        // missing drives are passed over.
        var drives = new List<string> { _drive, Path.Combine(_drive, "no-such-drive"), _drive };

        var results = await _searchService.SearchAsync(new DateRangeFilter(), "", "", new List<string>(), drives, false);

        // Newest first, each path once, and no failure from the missing drive.
        Assert.Equal(new[] { "new.txt", "old.txt" }, results.Select(r => r.FileName));
    }

    [Fact]
    public async Task Cancel_EndsSearchWithTheExceptionBtnSearchCatches()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call. ThrowsAnyAsync also accepts derived types such
        // as TaskCanceledException.
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _searchService.SearchAsync(
            new DateRangeFilter(), "", "", new List<string>(), new List<string> { _drive }, false, cts.Token));
    }

    [Fact]
    public async Task ContentWordsOfOnlySeparators_FilterNothing()
    {
        WriteFile("a.txt", "alpha");
        WriteFile("b.txt", "beta");

        // A comma, an ideographic comma and a space leave no words, so neither file is filtered
        // out.
        Assert.Equal(2, (await SearchAsync(", 、")).Count);
    }
}
