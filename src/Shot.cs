using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MyCapture
{
    // 영역을 한 번 찍은 것 — 픽셀 사본, 지문, 8×8 칸마다 움직임(동영상) 표시
    class Shot
    {
        public int W, H;
        public int BW, BH;          // 8×8 칸 수
        public bool[] MotionB;      // 움직이는 칸
        public int MotionCount;
        internal int[] Px;          // 줄 차례의 픽셀(위 바이트는 늘 FF)
        internal Frame F;

        /// <summary>
        /// The caller may dispose b right after: the pixels are copied.
        /// </summary>
        public static Shot Of(Bitmap b)
        {
            var s = new Shot { W = b.Width, H = b.Height, F = Frame.Of(b) };
            s.BW = (s.W + 7) / 8; s.BH = (s.H + 7) / 8;
            s.MotionB = new bool[s.BW * s.BH];
            s.Px = new int[s.W * s.H];
            var d = b.LockBits(new Rectangle(0, 0, s.W, s.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try { for (int y = 0; y < s.H; y++) Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), s.Px, y * s.W, s.W); }
            finally { b.UnlockBits(d); }
            // The top byte is made FF so whole ints compare as RGB.
            for (int i = 0; i < s.Px.Length; i++) s.Px[i] |= unchecked((int)0xFF000000);
            return s;
        }

        // 점 (x, y)가 움직이는 칸에 드는가
        internal bool Moving(int x, int y) { return MotionB[(y >> 3) * BW + (x >> 3)]; }

        // 픽셀 사본을 그림으로 (부르는 쪽이 버림)
        internal Bitmap Image()
        {
            var b = new Bitmap(W, H, PixelFormat.Format32bppRgb);
            var d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try { for (int y = 0; y < H; y++) Marshal.Copy(Px, y * W, IntPtr.Add(d.Scan0, y * d.Stride), W); }
            finally { b.UnlockBits(d); }
            return b;
        }

        // 두 장에서 한 점이라도 다른 칸
        public static bool[] BlockDiff(Shot a, Shot b, out int blocks)
        {
            var d = new bool[a.BW * a.BH];
            blocks = 0;
            for (int y = 0; y < a.H; y++)
            {
                // Rows with the same signature are taken as equal.
                if (a.F.Sig[y] == b.F.Sig[y]) continue;
                int o = y * a.W, row = (y >> 3) * a.BW;
                for (int x = 0; x < a.W; x++)
                {
                    if (a.Px[o + x] == b.Px[o + x]) continue;
                    if (!d[row + (x >> 3)]) { d[row + (x >> 3)] = true; blocks++; }
                    x |= 7;   // 이 칸은 끝, 다음 칸으로
                }
            }
            return d;
        }

        // other와 다른 칸을 움직임으로 표시
        public void AddMotion(Shot other)
        {
            var d = BlockDiff(this, other, out _);
            for (int k = 0; k < d.Length; k++) if (d[k] && !MotionB[k]) { MotionB[k] = true; MotionCount++; }
        }

        // a→b 사이엔 바뀌었지만 b→이 장 사이엔 그대로인 칸(그림이 뜨는 중 등)은 움직임에서 뺌
        public int SplitSettling(Shot a, Shot b)
        {
            var late = BlockDiff(this, b, out _);
            var early = BlockDiff(a, b, out _);
            int n = 0;
            for (int k = 0; k < MotionB.Length; k++)
                if (MotionB[k] && !late[k] && early[k]) { MotionB[k] = false; n++; }
            MotionCount -= n;
            return n;
        }

        // 움직임을 둘레 한 칸씩 넓힘
        public void GrowMotion()
        {
            var g = new bool[MotionB.Length];
            int n = 0;
            for (int cy = 0; cy < BH; cy++)
                for (int cx = 0; cx < BW; cx++)
                {
                    bool m = false;
                    for (int dy = -1; dy <= 1 && !m; dy++)
                        for (int dx = -1; dx <= 1 && !m; dx++)
                        {
                            int x = cx + dx, y = cy + dy;
                            m = x >= 0 && y >= 0 && x < BW && y < BH && MotionB[y * BW + x];
                        }
                    if (m) { g[cy * BW + cx] = true; n++; }
                }
            MotionB = g; MotionCount = n;
        }
    }
}
