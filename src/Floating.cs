using System; using System.Drawing; using System.Collections.Generic;
namespace MyCapture {
    // SKELETON — replaced by the scroll helper
    static class Floating {
        public static void Clean(Bitmap part, int y, Bitmap prev, Bitmap src, int dy, List<Rectangle> floats, int whiteL, int whiteR) { }
    }
}
