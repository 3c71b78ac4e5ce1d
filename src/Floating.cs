using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MyCapture
{
    // 고정 덩어리(맨 위로 단추, 상담 말풍선 등) 지우기
    static class Floating
    {
        /// <summary>
        /// part is cut from src at row y. Each block of floats (src coordinates) in it takes what
        /// prev shows at the same page place, prev row = src row + dy; white where prev has no such
        /// row and in the left whiteL and right whiteR columns.
        /// </summary>
        public static void Clean(Bitmap part, int y, Bitmap prev, Bitmap src, int dy, List<Rectangle> floats, int whiteL, int whiteR)
        {
            int w = part.Width, h = part.Height;
            var dp = part.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
            var dr = prev.LockBits(new Rectangle(0, 0, prev.Width, prev.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                int[] rp = new int[w], rr = new int[prev.Width];
                foreach (Rectangle f in floats)
                {
                    int x0 = Math.Max(0, f.Left), x1 = Math.Min(w, f.Right);
                    for (int sy = Math.Max(f.Top, y); sy < Math.Min(f.Bottom, y + h); sy++)
                    {
                        IntPtr row = IntPtr.Add(dp.Scan0, (sy - y) * dp.Stride);
                        Marshal.Copy(row, rp, 0, w);
                        int py = sy + dy;
                        bool has = py >= 0 && py < prev.Height;
                        if (has) Marshal.Copy(IntPtr.Add(dr.Scan0, py * dr.Stride), rr, 0, prev.Width);
                        for (int x = x0; x < x1; x++)
                            rp[x] = has && x >= whiteL && x < w - whiteR && x < prev.Width ? rr[x] : unchecked((int)0xFFFFFFFF);
                        Marshal.Copy(rp, 0, row, w);
                    }
                }
            }
            finally { part.UnlockBits(dp); prev.UnlockBits(dr); }
        }
    }
}
