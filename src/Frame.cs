/*
 * Builds a fingerprint of a bitmap in one pass: each row is read as 32-bit pixels, and every
 * pixel's RGB value is folded into a row hash and into the hash of its column cell. The frame hash
 * chains the row hashes in order, and each row and cell is also flagged as single-coloured or as
 * carrying information. Frame objects are only filled by Of.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MyCapture
{
    // 프레임 지문 — 줄마다 FNV-1a 해시, 줄을 가로 K 칸으로 나눈 칸 해시,
    // 한 색뿐인 줄과 정보가 있는 칸(한 색이 아니고 바로 위 칸과 다름)을 표시한다.
    internal class Frame
    {
        /// <summary>
        /// Cell and Info hold K entries per row, indexed y * K + c.
        /// </summary>
        public const int K = 16;
        public int W;
        public int H;
        public long[] Sig;      // 줄 해시
        public bool[] Plain;    // 한 색뿐인 줄
        public long Whole;      // 프레임 전체 해시
        public long[] Cell;     // 줄 × 칸 해시
        public bool[] Info;     // 정보가 있는 칸

        private const long FnvOffset = 1469598103934665603L;
        private const long FnvPrime = 1099511628211L;

        public static Frame Of(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            var f = new Frame { W = w, H = h, Sig = new long[h], Plain = new bool[h], Cell = new long[h * K], Info = new bool[h * K] };
            var edge = new int[K + 1];
            // Cell boundaries use integer division; e.g. w = 100 gives edges 0, 6, 12, 18 … 100,
            // so cells differ by at most one pixel, and when w < 16 some cells are empty.
            for (int c = 0; c <= K; c++) edge[c] = (int)((long)w * c / K);

            // Locking in Format32bppRgb gives one int per pixel whatever the source format; the
            // finally block always unlocks.
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                var row = new int[w];
                long whole = FnvOffset;
                for (int y = 0; y < h; y++)
                {
                    // Rows are found through Stride because a row in memory can be longer than w
                    // pixels.
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, w);
                    long sig = FnvOffset;
                    // The mask keeps only the RGB bits, so the unused top byte never affects a
                    // hash or a comparison.
                    int first = row[0] & 0xFFFFFF;
                    bool plain = true;
                    for (int c = 0; c < K; c++)
                    {
                        int from = edge[c], to = edge[c + 1];
                        long cell = FnvOffset;
                        bool flat = true;
                        // A cell's first pixel is the reference for flatness; an empty cell gets 0
                        // and is never marked as having information.
                        int lead = from < to ? row[from] & 0xFFFFFF : 0;
                        for (int x = from; x < to; x++)
                        {
                            int px = row[x] & 0xFFFFFF;
                            if (px != first) plain = false;
                            if (px != lead) flat = false;
                            sig = (sig ^ px) * FnvPrime;
                            cell = (cell ^ px) * FnvPrime;
                        }
                        int idx = y * K + c;
                        f.Cell[idx] = cell;
                        // A cell carries information only if it is non-empty, not one colour, and
                        // its hash differs from the cell directly above; on row 0 there is no cell
                        // above, so any non-flat cell counts.
                        f.Info[idx] = !flat && to > from && (y == 0 || f.Cell[idx - K] != cell);
                    }
                    f.Sig[y] = sig;
                    f.Plain[y] = plain;
                    // Chaining row hashes in order means the same rows in a different order give a
                    // different frame hash.
                    whole = (whole ^ sig) * FnvPrime;
                }
                f.Whole = whole;
            }
            finally { bmp.UnlockBits(data); }
            return f;
        }
    }
}
