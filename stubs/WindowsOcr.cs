// Windows OCR ホストの代役（テストプロジェクト専用）。
// FileSearchService.RecognizeTextFromStreamAsync が呼ぶメンバーだけを持ち、認識は Debian の tesseract コマンドに渡す。
// Windows 向けのビルドはこのファイルを使わず、本物の Windows SDK を参照する。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Globalization
{
    public class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;

        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }

    internal sealed class RandomAccessStream : IRandomAccessStream
    {
        public RandomAccessStream(Stream stream) => Stream = stream;

        public Stream Stream { get; }

        public void Dispose() => Stream.Dispose();
    }

    public static class StreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new RandomAccessStream(stream);
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied }

    // 画素への展開は tesseract に任せ、画像ファイルのバイト列のまま持つ
    public sealed class SoftwareBitmap
    {
        internal SoftwareBitmap(byte[] imageBytes) => ImageBytes = imageBytes;

        internal byte[] ImageBytes { get; }
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] _imageBytes;

        private BitmapDecoder(byte[] imageBytes) => _imageBytes = imageBytes;

        /// <summary>
        /// Any bytes are accepted here. The Windows BitmapDecoder.CreateAsync throws when the
        /// stream is not an image format it recognizes.
        /// </summary>
        public static async Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            using var buffer = new MemoryStream();
            await ((RandomAccessStream)stream).Stream.CopyToAsync(buffer);
            return new BitmapDecoder(buffer.ToArray());
        }

        /// <summary>
        /// Both arguments are ignored and nothing is decoded. The Windows method returns decoded
        /// pixels in the requested format and alpha mode.
        /// </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
            => Task.FromResult(new SoftwareBitmap(_imageBytes));
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrResult
    {
        internal OcrResult(string text) => Text = text;

        public string Text { get; }
    }

    public sealed class OcrEngine
    {
        private readonly string _tesseractLanguage;

        private OcrEngine(string tesseractLanguage) => _tesseractLanguage = tesseractLanguage;

        // tesseract --list-langs の一覧（先頭の見出し行を除く）
        public static IReadOnlyList<Windows.Globalization.Language> AvailableRecognizerLanguages { get; } =
            RunTesseract("--list-langs")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Skip(1)
                .Select(code => new Windows.Globalization.Language(code))
                .ToList();

        public static bool IsLanguageSupported(Windows.Globalization.Language language)
            => AvailableRecognizerLanguages.Any(l => l.LanguageTag == ToTesseractLanguage(language));

        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language)
            => IsLanguageSupported(language) ? new OcrEngine(ToTesseractLanguage(language)) : null;

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            var imagePath = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(imagePath, bitmap.ImageBytes);
                return new OcrResult(RunTesseract(imagePath, "stdout", "-l", _tesseractLanguage).Trim());
            }
            finally
            {
                File.Delete(imagePath);
            }
        });

        // 言語タグを tesseract の言語コードへ（"ja" → "jpn"）
        private static string ToTesseractLanguage(Windows.Globalization.Language language)
            => CultureInfo.GetCultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;

        private static string RunTesseract(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("tesseract", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException($"tesseract: {error.Result}");
            return output;
        }
    }
}
