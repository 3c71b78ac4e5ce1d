using System; using System.Drawing;
namespace MyCapture {
    // SKELETON — replaced by the scroll helper
    class Shot {
        public int W, H, BW, BH; public bool[] MotionB = new bool[0]; public int MotionCount;
        public static Shot Of(Bitmap b) { throw new NotImplementedException(); }
        public static bool[] BlockDiff(Shot a, Shot b, out int blocks) { throw new NotImplementedException(); }
        public void AddMotion(Shot o) { }
        public int SplitSettling(Shot a, Shot b) { return 0; }
        public void GrowMotion() { }
    }
}
