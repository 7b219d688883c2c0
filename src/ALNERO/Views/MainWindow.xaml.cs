/*
 * Runs the search window: it lists ready drives as checkboxes, turns the date, file type and drive
 * controls into arguments for FileSearchService.SearchAsync, and shows the returned items in a
 * grid. The preset date checkboxes and the from/to date pickers clear each other, and a shared
 * flag stops that clearing from setting off the other handler. Each search gets a cancellation
 * source, which the cancel button signals and which is disposed when the search ends. Selecting a
 * result fills the path and preview boxes, and the open buttons act on that path text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ALNERO.App.Models;
using ALNERO.App.Services;

namespace ALNERO.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One service instance is reused for every search.
        /// </summary>
        private readonly FileSearchService _searchService = new FileSearchService();
        /// <summary>
        /// Null whenever no search is running, so a cancel click after a search has finished does
        /// nothing.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set while one handler changes the other group of date controls, so the change events
        /// this raises return early instead of clearing back.
        /// </summary>
        private bool _isUpdatingDateSelection;

        public MainWindow()
        {
            InitializeComponent();
            InitDriveCheckBoxes();
        }

        // ドライブ一覧を動的に生成（C, Dは初期チェック）
        private void InitDriveCheckBoxes()
        {
            // Only drives reporting IsReady get a checkbox.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady);
            foreach (var drive in drives)
            {
                // Tag keeps the full root name such as "C:\" for the search, while Content shows
                // "C:"; roots starting with C or D start checked.
                var cb = new CheckBox
                {
                    Content = drive.Name.Replace("\\", ""),
                    Tag = drive.Name,
                    IsChecked = drive.Name.StartsWith("C") || drive.Name.StartsWith("D"),
                    Margin = new Thickness(0, 0, 10, 0)
                };
                DrivePanel.Children.Add(cb);
            }
        }

        // 日付ラジオ/チェック
        private void DateCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Checking a preset clears both pickers, and the flag makes the SelectedDateChanged
            // events raised by that clearing return at once.
            if (_isUpdatingDateSelection) return;
            _isUpdatingDateSelection = true;
            DpFromDate.SelectedDate = null;
            DpToDate.SelectedDate = null;
            _isUpdatingDateSelection = false;
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingDateSelection) return;
            // Presets are unchecked only when a picker still holds a date, so clearing a picker to
            // null leaves the presets alone.
            if (DpFromDate.SelectedDate.HasValue || DpToDate.SelectedDate.HasValue)
            {
                _isUpdatingDateSelection = true;
                ChkToday.IsChecked = ChkYesterday.IsChecked = ChkDayBefore.IsChecked =
                ChkLast7Days.IsChecked = ChkLastWeek.IsChecked = ChkThisMonth.IsChecked =
                ChkLastMonth.IsChecked = false;
                _isUpdatingDateSelection = false;
            }
        }

        // 検索ボタン
        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A new source is made for each search; the search button is hidden while it runs, so
            // two searches cannot overlap here.
            _cts = new CancellationTokenSource();
            BtnSearch.Visibility = Visibility.Collapsed;
            BtnCancel.Visibility = Visibility.Visible;
            SearchOverlay.Visibility = Visibility.Visible;
            // 検索中アニメーション（フォルダーが横切り、ルーペが回る）
            FolderScrollTransform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-50, 120, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever });
            LoupeRotateTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            try
            {
                var dateFilter = BuildDateFilter();
                var targetExts = GetSelectedExtensions();
                bool includeOcrPdf = ChkOcrPdf.IsChecked == true;
                // Collects the root-name Tag of every checked drive box.
                var targetDrives = DrivePanel.Children
                    .OfType<CheckBox>()
                    .Where(cb => cb.IsChecked == true)
                    .Select(cb => cb.Tag.ToString()!)
                    .ToList();

                // Awaiting keeps the window responsive, and a cancel surfaces here as
                // OperationCanceledException.
                var results = await _searchService.SearchAsync(
                    dateFilter, TxtFileName.Text, TxtContentWords.Text,
                    targetExts, targetDrives, includeOcrPdf, _cts.Token);

                GridResults.ItemsSource = results;
                // Shows the count, for example "(12件)" for twelve items.
                TxtResultCount.Text = $"({results.Count}件)";
            }
            catch (OperationCanceledException) { TxtPreview.Text = "検索がキャンセルされました。"; }
            finally
            {
                // Passing null removes the running animation, so each transform falls back to its
                // base value.
                FolderScrollTransform.BeginAnimation(TranslateTransform.XProperty, null);
                LoupeRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                SearchOverlay.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
                BtnSearch.Visibility = Visibility.Visible;
                // Runs after success, cancel or error, so the buttons and overlay are always
                // restored.
                _cts?.Dispose();
                _cts = null;
            }
        }

        // 日付フィルター構築
        private DateRangeFilter BuildDateFilter()
        {
            var f = new DateRangeFilter();
            // Picker dates take priority over every preset: with only From set, the result is
            // CustomRange with ToDate left null.
            if (DpFromDate.SelectedDate.HasValue || DpToDate.SelectedDate.HasValue)
            {
                f.Mode = DateFilterMode.CustomRange;
                f.FromDate = DpFromDate.SelectedDate;
                f.ToDate = DpToDate.SelectedDate;
                return f;
            }
            f.IncludeToday = ChkToday.IsChecked == true;
            f.IncludeYesterday = ChkYesterday.IsChecked == true;
            f.IncludeDayBeforeYesterday = ChkDayBefore.IsChecked == true;
            f.IncludeLast7Days = ChkLast7Days.IsChecked == true;
            f.IncludeLastWeek = ChkLastWeek.IsChecked == true;
            f.IncludeThisMonth = ChkThisMonth.IsChecked == true;
            f.IncludeLastMonth = ChkLastMonth.IsChecked == true;
            // Mode follows the first group with any box checked, days before weeks before months,
            // while all Include flags keep their values; Yesterday plus This Month gives
            // SingleOrMultipleDays with both flags true.
            if (f.IncludeToday || f.IncludeYesterday || f.IncludeDayBeforeYesterday) f.Mode = DateFilterMode.SingleOrMultipleDays;
            else if (f.IncludeLast7Days || f.IncludeLastWeek) f.Mode = DateFilterMode.PastWeek;
            else if (f.IncludeThisMonth || f.IncludeLastMonth) f.Mode = DateFilterMode.PastMonth;
            else f.Mode = DateFilterMode.All;
            return f;
        }

        // 拡張子フィルター
        private List<string> GetSelectedExtensions()
        {
            // Returns an empty list when no type box is checked.
            var exts = new List<string>();
            if (ChkWord.IsChecked == true) exts.Add(".docx");
            if (ChkExcel.IsChecked == true) exts.Add(".xlsx");
            if (ChkPPT.IsChecked == true) exts.Add(".pptx");
            // The OCR PDF option also needs PDF files, and ".pdf" is added once even when both
            // boxes are checked.
            if (ChkPdf.IsChecked == true || ChkOcrPdf.IsChecked == true) exts.Add(".pdf");
            if (ChkText.IsChecked == true) exts.AddRange(new[] { ".txt", ".md" });
            if (ChkCode.IsChecked == true) exts.AddRange(new[] { ".cs", ".js", ".php", ".py", ".html", ".htm", ".css" });
            if (ChkData.IsChecked == true) exts.AddRange(new[] { ".json", ".xml", ".yaml", ".yml", ".log", ".sql" });
            if (ChkImage.IsChecked == true) exts.AddRange(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".svg" });
            return exts;
        }

        // キャンセル
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); }

        // 選択変更イベント
        private void GridResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared the cast fails, and the previous path and preview stay
            // shown.
            if (GridResults.SelectedItem is SearchResultItem item)
            {
                TxtFilePath.Text = item.FilePath;
                TxtPreview.Text = string.IsNullOrEmpty(item.PreviewSnippet)
                    ? "(プレビューなし)" : item.PreviewSnippet;
            }
        }

        // 開くボタン
        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var path = TxtFilePath.Text;
            // Acts on the text box path and only for an existing file; shell execute opens it with
            // its associated program.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        // フォルダーを開くボタン
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var path = TxtFilePath.Text;
            // The /select switch opens the folder with the file highlighted, and the quotes keep
            // paths with spaces whole.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
        }

        // サポートボタン（支援ページへ飛ぶ）
        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute lets the default browser handle a web address.
            string url = "https://ofuse.me/example";
            // ブラウザで開く
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
