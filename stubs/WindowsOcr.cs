// 대역: Windows SDK 의 Windows.winmd (Windows.Media.Ocr · Windows.Graphics.Imaging · Windows.Storage.Streams ·
// Windows.Globalization · Windows.Foundation) 와 System.Runtime.WindowsRuntime 의 확장 메서드 (AsTask · AsRandomAccessStream).
// OcrText 가 부르는 형식·멤버만 SDK 와 같은 이름·모양으로 둔다. 글자 읽기는 Debian 의 tesseract 명령에 맡긴다:
// 그림을 임시 PNG 로 써서 `tesseract in.png stdout -l kor+eng` 로 읽고, 비지 않은 줄이 OcrLine 이 된다.
// tesseract 에 그 언어의 traineddata 가 없으면 (`tesseract --list-langs`, TESSDATA_PREFIX 를 따른다) 그 언어는 지원되지 않는다.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public interface IAsyncOperation<TResult> { }
    // 대역 안에서만: Task 하나를 싸 둔다
    sealed class Op<TResult> : IAsyncOperation<TResult> {
        internal readonly Task<TResult> Task;
        internal Op(Func<TResult> f) { Task = System.Threading.Tasks.Task.Run(f); }
    }
}

namespace Windows.Globalization {
    public sealed class Language {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams {
    public interface IRandomAccessStream { }
    sealed class StreamOf : IRandomAccessStream { internal Stream S; }
}

namespace Windows.Graphics.Imaging {
    public sealed class SoftwareBitmap : IDisposable {
        internal Bitmap B;
        public void Dispose() { B.Dispose(); }
    }
    public sealed class BitmapDecoder {
        Stream s;
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) {
            return new Op<BitmapDecoder>(() => new BitmapDecoder { s = ((StreamOf)stream).S });
        }
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() {
            return new Op<SoftwareBitmap>(() => new SoftwareBitmap { B = new Bitmap(s) });
        }
    }
}

namespace Windows.Media.Ocr {
    public sealed class OcrLine { public string Text { get; internal set; } }
    public sealed class OcrResult { public IReadOnlyList<OcrLine> Lines { get; internal set; } }

    public sealed class OcrEngine {
        string langs;   // tesseract 의 -l 값

        // tesseract 에 그 언어의 자료가 없으면 null (Windows 에서 그 언어의 글자 읽기가 설치되지 않았을 때처럼)
        public static OcrEngine TryCreateFromLanguage(Language language) {
            string tess = language.LanguageTag.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? "kor" : language.LanguageTag;
            string[] have = Run("--list-langs").Split('\n').Select(l => l.Trim()).ToArray();
            if (!have.Contains(tess)) return null;
            // Windows 의 한국어 글자 읽기는 영어 글자도 읽는다. kor 만으로는 영어 낱말이 깨지므로 eng 가 있으면 같이 쓴다.
            return new OcrEngine { langs = have.Contains("eng") && tess != "eng" ? tess + "+eng" : tess };
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
            return new Op<OcrResult>(() => {
                string png = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N") + ".png");
                try {
                    // 화면 글자는 tesseract 에 작아서 두 배로 키워 넘긴다
                    using (Bitmap big = new Bitmap(bitmap.B, bitmap.B.Width * 2, bitmap.B.Height * 2)) big.Save(png, ImageFormat.Png);
                    string text = Run("\"" + png + "\" stdout -l " + langs);
                    return new OcrResult { Lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine { Text = l }).ToList() };
                } finally { File.Delete(png); }
            });
        }

        // tesseract 를 돌려 표준 출력을 돌려준다. 실패하면 그 오류 글을 예외로
        static string Run(string args) {
            ProcessStartInfo si = new ProcessStartInfo("tesseract", args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process p = Process.Start(si)) {
                Task<string> err = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
                return o;
            }
        }
    }
}

namespace System {
    public static class WindowsRuntimeSystemExtensions {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return ((Op<TResult>)source).Task; }
    }
}

namespace System.IO {
    public static class WindowsRuntimeStreamExtensions {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) { return new StreamOf { S = stream }; }
    }
}
