/*
 * Collects horizontal bands cut from successive captures and stacks them into one tall image. Add
 * and AddClean copy rows y..y+h of a capture as a part, remember y in Src and keep the first
 * capture whole in First. AddClean also passes the part to Floating.Clean when a previous capture
 * and float rectangles are given. Compose draws the parts top to bottom on white, and before
 * drawing each part after the first it calls Blank, which whitens edge-band and float pixels that
 * match First or OverlayRef on the same source row. Clear disposes every held bitmap.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System;
using System.Drawing;

namespace MyCapture
{
    // 가로 줄 묶음 — 이어 붙여 한 장으로 만듦
    class Strips
    {
        public Bitmap First;
        public int Height;   // 전체 높이
        public int Width;
        public readonly List<Bitmap> Parts = new List<Bitmap>();
        readonly List<int> Src = new List<int>();  // 각 줄의 원본 y 위치
        public List<Rectangle> Floats = new List<Rectangle>();
        public int BandL, BandR;  // 좌우 가장자리 띠 너비(px)
        public Bitmap OverlayRef; // 이전 캡처(고정 덩어리 비교용)
        public int FloatsUntil;   // 이 색인보다 앞 줄까지만 고정 덩어리를 지운다

        /// <summary>
        /// Ignores h&lt;=0. Width follows the last src and sizes Compose's canvas, so parts are
        /// expected to share one width.
        /// </summary>
        public void Add(Bitmap src, int y, int h)
        {
            if (h <= 0)
            {
                return;
            }
            if (First == null)
            {
                // First는 영역 그대로 둠(이음새 검사용)
                First = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppRgb);
            }
            Bitmap part = src.Clone(new Rectangle(0, y, src.Width, h), PixelFormat.Format32bppRgb);
            Parts.Add(part);
            Src.Add(y);
            Height += h;
            Width = src.Width;
        }

        // 겹치는 시각적 이음새를 제거하며 줄 추가
        // prev: 이전 캡처(고정 덩어리 원본), dy: src가 prev보다 아래에 있는 거리,
        // floats: 이 캡처의 고정 덩어리들(src 좌표), whiteL/R: 이 줄의 뻥 뚫린 좌우 너비
        public void AddClean(Bitmap src, int y, int h, Bitmap prev, int dy,
            List<Rectangle> floats, int whiteL = 0, int whiteR = 0)
        {
            if (h <= 0)
            {
                return;
            }
            if (First == null)
            {
                First = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppRgb);
            }
            Bitmap part = src.Clone(new Rectangle(0, y, src.Width, h), PixelFormat.Format32bppRgb);
            // Cleaning runs only with a previous capture and at least one float rectangle;
            // otherwise the part is stored exactly as Add stores it.
            if (prev != null && floats != null && floats.Count > 0)
            {
                Floating.Clean(part, y, prev, src, dy, floats, whiteL, whiteR);
            }
            Parts.Add(part);
            Src.Add(y);
            Height += h;
            Width = src.Width;
        }

        // 좌우 띠와 고정 덩어리 자리에서 First나 OverlayRef와 같은 픽셀을 흰색으로 지움
        void Blank(Bitmap part, int srcY, int partIndex)
        {
            // With nothing to compare against, or with no bands and no floats, the part is left
            // untouched.
            if (First == null || (BandL <= 0 && BandR <= 0 && Floats.Count == 0))
            {
                return;
            }
            int pw = part.Width;
            int ph = part.Height;
            int fh = First.Height;
            // OverlayRef is locked only over rows it shares with First, and a row of it is read
            // only when sy is below OverlayRef.Height.
            BitmapData dov = OverlayRef != null
                ? OverlayRef.LockBits(new Rectangle(0, 0, pw, Math.Min(fh, OverlayRef.Height)),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb)
                : null;
            int[] ro = new int[pw];
            BitmapData dp = part.LockBits(new Rectangle(0, 0, pw, ph),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
            BitmapData df = First.LockBits(new Rectangle(0, 0, pw, fh),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                int[] rp = new int[pw];
                int[] rf = new int[pw];
                for (int y = 0; y < ph; y++)
                {
                    // Part row y came from source row srcY+y, so it is compared with that same row
                    // of First; rows outside First are skipped.
                    int sy = srcY + y;
                    if (sy < 0 || sy >= fh)
                    {
                        continue;
                    }
                    Marshal.Copy(IntPtr.Add(dp.Scan0, y * dp.Stride), rp, 0, pw);
                    Marshal.Copy(IntPtr.Add(df.Scan0, sy * df.Stride), rf, 0, pw);
                    bool changed = false;
                    bool inOverlay = dov != null && sy < OverlayRef.Height;
                    if (inOverlay)
                    {
                        Marshal.Copy(IntPtr.Add(dov.Scan0, sy * dov.Stride), ro, 0, pw);
                    }
                    // In the edge bands, a pixel equal in RGB to First or to OverlayRef on that
                    // row becomes white; e.g. BandL=12 tests columns 0 to 11.
                    for (int x = 0; x < Math.Min(pw, BandL); x++)
                    {
                        if (((rp[x] ^ rf[x]) & 0xFFFFFF) == 0 ||
                            (inOverlay && ((rp[x] ^ ro[x]) & 0xFFFFFF) == 0))
                        {
                            rp[x] = unchecked((int)0xFFFFFFFF);  // 흰색으로 지움
                            changed = true;
                        }
                    }
                    for (int x = Math.Max(0, pw - BandR); x < pw; x++)
                    {
                        if (((rp[x] ^ rf[x]) & 0xFFFFFF) == 0 ||
                            (inOverlay && ((rp[x] ^ ro[x]) & 0xFFFFFF) == 0))
                        {
                            rp[x] = unchecked((int)0xFFFFFFFF);
                            changed = true;
                        }
                    }
                    // Float rectangles are compared only with OverlayRef and only for parts whose
                    // index is below FloatsUntil; their rows are in source coordinates.
                    if (inOverlay && partIndex < FloatsUntil)
                    {
                        foreach (Rectangle f in Floats)
                        {
                            if (sy < f.Top || sy >= f.Bottom)
                            {
                                continue;
                            }
                            for (int x = Math.Max(0, f.Left); x < Math.Min(pw, f.Right); x++)
                            {
                                if (((rp[x] ^ ro[x]) & 0xFFFFFF) == 0)
                                {
                                    rp[x] = unchecked((int)0xFFFFFFFF);  // 흰색으로 지움
                                    changed = true;
                                }
                            }
                        }
                    }
                    // Unchanged rows are not copied back.
                    if (changed)
                    {
                        Marshal.Copy(rp, 0, IntPtr.Add(dp.Scan0, y * dp.Stride), pw);
                    }
                }
            }
            finally
            {
                part.UnlockBits(dp);
                First.UnlockBits(df);
                if (dov != null)
                {
                    OverlayRef.UnlockBits(dov);
                }
            }
        }
        // 전체 합친 그림
        public Bitmap Compose()
        {
            // Max(1, ...) means an empty Strips yields a 1x1 white image instead of a zero-size
            // bitmap.
            Bitmap r = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppRgb);
            using (Graphics g = Graphics.FromImage(r))
            {
                g.Clear(Color.White);
                // 둘째 줄부터는 그리기 전에 겹친 픽셀을 지움
                int y = 0;
                for (int i = 0; i < Parts.Count; i++)
                {
                    Bitmap part = Parts[i];
                    // Part 0 is drawn as captured; Blank edits later parts in place inside Parts.
                    if (i > 0)
                    {
                        Blank(part, Src[i], i);
                    }
                    g.DrawImageUnscaled(part, 0, y);
                    y += part.Height;
                }
            }
            return r;
        }

        public void Clear()
        {
            // Disposes every part, First and OverlayRef, including an OverlayRef set by a caller;
            // Width, bands, Floats and FloatsUntil keep their values.
            foreach (Bitmap b in Parts)
            {
                b.Dispose();
            }
            Parts.Clear();
            Src.Clear();
            Height = 0;
            if (First != null)
            {
                First.Dispose(); First = null;
            }
            if (OverlayRef != null)
            {
                OverlayRef.Dispose(); OverlayRef = null;
            }
        }

    }
}
