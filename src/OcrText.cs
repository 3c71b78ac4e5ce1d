using System; using System.Collections.Generic; using System.Drawing;
namespace MyCapture {
    // SKELETON — replaced by the OCR helper
    internal static class OcrText {
        public class Result { public List<string> Lines = new List<string>(); public string Lang = ""; public string Error; }
        public static bool Available { get { return false; } }
        public static Result Read(Bitmap b) { return new Result(); }
        public static string Join(Result r, bool oneLine) { return ""; }
    }
}
