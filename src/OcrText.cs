using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace MyCapture {
    // ============================================================
    //  텍스트 복사 — Windows 글자 읽기(Windows.Media.Ocr), 한국어
    // ============================================================
    internal static class OcrText {
        public class Result {
            public List<string> Lines = new List<string>();
            public string Lang = "";
            public string Error;   // null = 성공, "NOLANG" = 한국어 글자 읽기가 설치되어 있지 않음, 그 밖 = 오류 글
        }

        // Windows.Media.Ocr 가 없는 Windows 에서는 형식을 불러오다 예외가 난다. 형식은 따로 떼어 낸 Touch 에서만 건드린다:
        // 이 속성 안에서 건드리면 속성 자체가 JIT 되지 못해 try 가 받지 못한다.
        public static bool Available {
            get { try { Touch(); return true; } catch { return false; } }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Touch() { GC.KeepAlive(typeof(OcrEngine)); }

        // UI 스레드에서 불러 다 읽을 때까지 기다린다. (await 가 아니라 .Result — 이어지는 일이 UI 스레드로 돌아오지 않는다)
        public static Result Read(Bitmap b) {
            Result r = new Result();
            try {
                Language lang = new Language("ko");
                r.Lang = lang.LanguageTag;
                OcrEngine engine = OcrEngine.TryCreateFromLanguage(lang);
                if (engine == null) { r.Error = "NOLANG"; return r; }
                using (MemoryStream ms = new MemoryStream()) {
                    b.Save(ms, ImageFormat.Png);
                    ms.Position = 0;
                    BitmapDecoder dec = BitmapDecoder.CreateAsync(ms.AsRandomAccessStream()).AsTask().Result;
                    using (SoftwareBitmap sb = dec.GetSoftwareBitmapAsync().AsTask().Result) {
                        OcrResult res = engine.RecognizeAsync(sb).AsTask().Result;
                        foreach (OcrLine l in res.Lines) r.Lines.Add(l.Text);
                    }
                }
            } catch (Exception e) {
                // .Result 는 AggregateException 으로 싸서 던진다
                r.Error = (e is AggregateException && e.InnerException != null ? e.InnerException : e).Message;
            }
            return r;
        }

        // 줄마다 \r\n, 한 줄로면 띄어쓰기로 잇는다
        public static string Join(Result r, bool oneLine) {
            return string.Join(oneLine ? " " : "\r\n", r.Lines);
        }
    }
}
