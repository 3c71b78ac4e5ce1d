using System; using System.Drawing; using System.Collections.Generic;
namespace MyCapture {
    // SKELETON — replaced by the scroll helper
    class Fit { public int Dy; public double Score; public int N; }
    class Stitcher {
        public int PageY, Height, Frames;
        public static Fit Best(Shot a, Shot b, int minDy, int maxDy, int top, int bottom) { throw new NotImplementedException(); }
        public static Fit Score(Shot a, Shot b, int dy, int top, int bottom, int step) { throw new NotImplementedException(); }
        public static int Changed(Shot a, Shot b, int top, int bottom, out int firstChange) { throw new NotImplementedException(); }
        public void First(Shot s) { }
        public void Next(Shot s, int dy, out int ov, out int bv) { throw new NotImplementedException(); }
        public void Last() { }
        public void TrimTo(int maxH) { }
        public Bitmap Compose(out int vid) { throw new NotImplementedException(); }
    }
}
