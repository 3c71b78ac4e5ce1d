using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace MyCapture
{
    // 겹침 하나: 내용이 위로 Dy 만큼 올라감, Score 0~1, N = 견준 점(칸) 수
    class Fit { public int Dy; public double Score; public int N; }

    // 찍은 장들을 겹쳐 한 장으로 — 위·아래 고정 띠와 좌우 띠는 한 번, 고정 덩어리는 지우고, 동영상은 흰 칸
    class Stitcher
    {
        public int PageY, Frames;
        public int Height { get { return S.Height; } }
        readonly Strips S = new Strips();
        Shot last, prev;            // 가장 새 장, 그 앞 장
        int from;                   // last 에서 아직 안 붙인 첫 줄
        int lastDy;                 // prev → last 이동
        int ov, bv;                 // prev·last 의 위·아래 고정 띠
        List<Rectangle> floats = new List<Rectangle>();          // prev·last 의 고정 덩어리
        readonly List<Rectangle> vids = new List<Rectangle>();   // 페이지 자리의 동영상 칸
        int limit = int.MaxValue;

        // ---------------- 겹침 찾기 ----------------

        // b 의 줄 r 을 a 의 줄 r + dy 와 견주어 가장 잘 맞는 dy (top~bottom 안만)
        public static Fit Best(Shot a, Shot b, int minDy, int maxDy, int top, int bottom)
        {
            const int K = Frame.K;
            top = Math.Max(0, top); bottom = Math.Min(Math.Min(a.H, b.H), bottom);
            maxDy = Math.Min(maxDy, bottom - top - 1);
            if (maxDy < minDy) return new Fit { Dy = minDy };
            bool[] ma = CellMotion(a), mb = CellMotion(b);
            // 정보가 있는 칸만 견줌(움직이는 칸은 뺌)
            var cb = new List<int>();
            var ca = new List<int>();
            for (int i = top * K; i < bottom * K; i++)
            {
                if (b.F.Info[i] && !mb[i]) cb.Add(i);
                if (a.F.Info[i] && !ma[i]) ca.Add(i);
            }
            var rank = new double[maxDy - minDy + 1];
            int bestM = 0;
            for (int dy = minDy; dy <= maxDy; dy++)
            {
                int m = 0, n = 0, sh = dy * K, end = (bottom - dy) * K, start = (top + dy) * K;
                foreach (int i in cb)
                {
                    if (i >= end) break;
                    if (ma[i + sh]) continue;
                    n++; if (a.F.Cell[i + sh] == b.F.Cell[i]) m++;
                }
                foreach (int i in ca)
                {
                    if (i < start || mb[i - sh]) continue;
                    n++; if (b.F.Cell[i - sh] == a.F.Cell[i]) m++;
                }
                // A few cells alone must not outrank a wide overlap: 8 is added to the count.
                rank[dy - minDy] = m / (n + 8.0);
                bestM = Math.Max(bestM, m);
            }
            int step = Math.Max(1, b.W / 300);
            if (bestM < 8)
            {
                // 똑같은 칸이 거의 없음(다시 그리며 조금씩 달라지는 화면) → 모든 dy 를 점으로 듬성듬성 훑음
                int cs = Math.Max(step, b.W / 64);
                for (int dy = minDy; dy <= maxDy; dy++)
                {
                    var f = Score(a, b, dy, top, bottom, cs);
                    rank[dy - minDy] = f.Score * f.N / (f.N + 8.0);
                }
            }
            // 앞선 몇 자리만 점으로 다시 견줌
            Fit best = null;
            double br = -1;
            var used = new bool[rank.Length];
            for (int t = 0; t < 4; t++)
            {
                int k = -1;
                for (int i = 0; i < rank.Length; i++) if (!used[i] && (k < 0 || rank[i] > rank[k])) k = i;
                if (k < 0) break;
                used[k] = true;
                var f = Score(a, b, minDy + k, top, bottom, step);
                double r = f.Score * f.N / (f.N + 8.0);
                if (r > br) { br = r; best = f; }
            }
            return best;
        }

        // dy 한 자리에서 step 칸마다 점을 견줌 — 바탕이 아닌 점(왼쪽 점과 다른 점)만 셈
        public static Fit Score(Shot a, Shot b, int dy, int top, int bottom, int step)
        {
            int W = b.W, m = 0, n = 0;
            top = Math.Max(0, top); bottom = Math.Min(Math.Min(a.H, b.H), bottom);
            step = Math.Max(1, step);
            for (int r = top; r + dy < bottom; r++)
            {
                int ra = r + dy;
                if (b.F.Plain[r] && a.F.Plain[ra]) continue;
                int ob = r * W, oa = ra * W;
                for (int x = step; x < W; x += step)
                {
                    int pb = b.Px[ob + x], pa = a.Px[oa + x];
                    // 제자리 그대로인 점은 바탕이거나 고정된 것
                    if (pb == a.Px[ob + x]) continue;
                    if (pb == b.Px[ob + x - 1] && pa == a.Px[oa + x - 1]) continue;
                    if (b.Moving(x, r) || a.Moving(x, ra)) continue;
                    n++;
                    if (Near(pb, pa)) m++;
                }
            }
            return new Fit { Dy = dy, Score = n > 0 ? (double)m / n : 0, N = n };
        }

        // 제자리에서 달라진 점 수(움직이는 칸 빼고)와 처음 달라진 줄(없으면 int.MaxValue)
        public static int Changed(Shot a, Shot b, int top, int bottom, out int firstChange)
        {
            firstChange = int.MaxValue;
            int n = 0, W = b.W;
            top = Math.Max(0, top); bottom = Math.Min(Math.Min(a.H, b.H), bottom);
            for (int y = top; y < bottom; y++)
            {
                if (a.F.Sig[y] == b.F.Sig[y]) continue;
                for (int x = 0, o = y * W; x < W; x++)
                    if (a.Px[o + x] != b.Px[o + x] && !a.Moving(x, y) && !b.Moving(x, y))
                    {
                        n++;
                        if (firstChange == int.MaxValue) firstChange = y;
                    }
            }
            return n;
        }

        static bool Near(int p, int q)
        {
            int d = Math.Abs((p >> 16 & 255) - (q >> 16 & 255)) + Math.Abs((p >> 8 & 255) - (q >> 8 & 255)) + Math.Abs((p & 255) - (q & 255));
            return d <= 48;
        }

        // 줄 × 칸 가운데 움직이는 8×8 칸에 걸친 것
        static bool[] CellMotion(Shot s)
        {
            const int K = Frame.K;
            var m = new bool[s.H * K];
            if (s.MotionCount == 0) return m;
            for (int y = 0; y < s.H; y++)
                for (int c = 0; c < K; c++)
                {
                    int x0 = (int)((long)s.W * c / K), x1 = (int)((long)s.W * (c + 1) / K);
                    for (int bx = x0 >> 3; bx <= (x1 - 1) >> 3 && x1 > x0; bx++)
                        if (s.MotionB[(y >> 3) * s.BW + bx]) { m[y * K + c] = true; break; }
                }
            return m;
        }

        // ---------------- 이어 붙이기 ----------------
        // 한 장씩 늦게 붙인다: last 의 줄은 다음 장이 오면(또는 Last) 붙이므로, 고정 덩어리 밑의 내용을
        // 다음 장에서 가져올 수 있다.

        public void First(Shot s) { last = s; from = 0; PageY = 0; Frames = 1; }

        // s 는 last 보다 dy 만큼 내려간 화면. last 의 남은 줄을 위·아래 고정 띠 앞까지 붙인다.
        public void Next(Shot s, int dy, out int ov, out int bv)
        {
            Fixed(last, s, dy);
            int c = last.H - this.bv;
            // 다음 장으로 채우지 못하는(이동이 덩어리보다 짧은) 덩어리는 그 위에서 끊고 다음 장에 맡김
            foreach (var f in floats)
                if (f.Bottom > from && f.Top < c && !Clear(f, -dy) && f.Top - dy >= this.ov) c = f.Top;
            c = Math.Max(c, from);
            Put(last, from, c, s, -dy);
            prev = last; last = s; lastDy = dy;
            from = Math.Max(0, c - dy);
            PageY += dy; Frames++;
            ov = this.ov; bv = this.bv;
        }

        // 마지막 장의 남은 줄과 아래 띠
        public void Last()
        {
            if (prev == null || from >= last.H) return;
            Put(last, from, last.H, prev, lastDy);
            from = last.H;
        }

        public void TrimTo(int maxH) { limit = maxH; }

        public Bitmap Compose(out int vid)
        {
            Bitmap page = S.Compose();
            int h = Math.Min(page.Height, limit);
            vid = 0;
            using (var g = Graphics.FromImage(page))
                foreach (var v in vids) if (v.Y < h) { g.FillRectangle(Brushes.White, v); vid++; }
            if (h < page.Height)
            {
                var t = page.Clone(new Rectangle(0, 0, page.Width, h), PixelFormat.Format32bppRgb);
                page.Dispose();
                page = t;
            }
            return page;
        }

        // 덩어리 f 를 dy 만큼 옮긴 자리가 내용 영역 안이고 다른 덩어리와 안 겹치나
        bool Clear(Rectangle f, int dy)
        {
            f.Offset(0, dy);
            if (f.Top < ov || f.Bottom > last.H - bv) return false;
            foreach (var g in floats) if (g.IntersectsWith(f)) return false;
            return true;
        }

        // s 의 줄 y~c 를 붙임. 고정 덩어리 자리는 r 에서(s 의 줄 + rdy = r 의 줄) 채움
        void Put(Shot s, int y, int c, Shot r, int rdy)
        {
            if (c <= y) return;
            int at = S.Height;
            // 동영상 칸은 페이지 자리로 적어 두었다가 Compose 에서 흰 칸으로
            for (int by = y >> 3; by <= (c - 1) >> 3; by++)
                for (int bx = 0; bx < s.BW; bx++)
                    if (s.MotionB[by * s.BW + bx])
                    {
                        int y0 = Math.Max(by * 8, y), y1 = Math.Min(by * 8 + 8, c);
                        vids.Add(new Rectangle(bx * 8, at + y0 - y, Math.Min(8, s.W - bx * 8), y1 - y0));
                    }
            using (var whole = s.Image())
            // 첫 조각의 원본(Strips.First)은 아래 띠를 뺀 것: 좌우 띠 지우기가 마지막 장의 아래 띠에는 닿지 않게
            using (var img = S.First != null ? null : whole.Clone(new Rectangle(0, 0, s.W, Math.Max(c, s.H - bv)), PixelFormat.Format32bppRgb))
            {
                var src = img ?? whole;
                if (floats.Count == 0) { S.Add(src, y, c - y); return; }
                // r 은 내용 영역(ov~H-bv)만, 그 덩어리와 동영상은 흰색으로: 거기엔 보여 줄 내용이 없다
                using (var rf = Ref(r)) S.AddClean(src, y, c - y, rf, rdy - ov, floats, S.BandL, S.BandR);
            }
        }

        Bitmap Ref(Shot r)
        {
            using (var img = r.Image())
            {
                var b = img.Clone(new Rectangle(0, ov, r.W, Math.Max(1, r.H - bv - ov)), PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(b))
                {
                    foreach (var f in floats) g.FillRectangle(Brushes.White, f.X, f.Y - ov, f.Width, f.Height);
                    for (int k = 0; k < r.MotionB.Length; k++)
                        if (r.MotionB[k]) g.FillRectangle(Brushes.White, k % r.BW * 8, k / r.BW * 8 - ov, 8, 8);
                }
                return b;
            }
        }

        // a→b(내용이 dy 올라감)에서 고정된 것을 찾음: 위·아래 띠(ov, bv), 좌우 띠(Strips.BandL/R), 고정 덩어리
        void Fixed(Shot a, Shot b, int dy)
        {
            int H = b.H, W = b.W, BW = b.BW;
            // 앞서 찾은 덩어리 줄은 띠로 치지 않음(덩어리 둘레가 바탕뿐이면 그 줄은 제자리 그대로다)
            ov = 0; while (ov < H && SameRow(a, b, ov) && !OnFloat(ov)) ov++;
            bv = 0; while (bv < H - ov && SameRow(a, b, H - 1 - bv) && !OnFloat(H - 1 - bv)) bv++;
            floats = new List<Rectangle>();
            int z0 = ov, z1 = H - bv, by0 = (z0 + 7) >> 3, by1 = z1 >> 3, rows = by1 - by0;
            if (rows <= 0) return;
            // same: 제자리 그대로인 칸, fix: 그중 한 색이 아니고 dy 옮긴 자리와는 다른 칸 = 고정된 것
            var same = new bool[BW * rows];
            var fix = new bool[BW * rows];
            for (int by = by0; by < by1; by++)
                for (int bx = 0; bx < BW; bx++)
                {
                    int k = (by - by0) * BW + bx, x0 = bx * 8, x1 = Math.Min(W, x0 + 8), y0 = by * 8;
                    if (a.MotionB[by * BW + bx] || b.MotionB[by * BW + bx]) continue;
                    same[k] = Eq(a, y0, b, y0, x0, x1);
                    if (!same[k] || Flat(b, y0, x0, x1)) continue;
                    if (y0 + 8 + dy <= z1) fix[k] = !Eq(a, y0 + dy, b, y0, x0, x1);
                    else if (y0 - dy >= z0) fix[k] = !Eq(b, y0 - dy, a, y0, x0, x1);
                }
            int nl = Side(same, fix, rows, BW, 0, 1), nr = Side(same, fix, rows, BW, BW - 1, -1);
            int xl = Math.Min(W, nl * 8), xr = nr > 0 ? (BW - nr) * 8 : W;
            S.BandL = Math.Max(S.BandL, xl);
            S.BandR = Math.Max(S.BandR, W - xr);
            // 띠 밖의 고정 칸을 덩어리로 묶음(두 칸 떨어진 것까지 한 덩어리), 둘레 한 칸 넓혀 가장자리까지 덮음
            var seen = new bool[fix.Length];
            var q = new Queue<int>();
            for (int k0 = 0; k0 < fix.Length; k0++)
            {
                if (!fix[k0] || seen[k0] || k0 % BW < nl || k0 % BW >= BW - nr) continue;
                int lx = BW, hx = -1, ly = rows, hy = -1;
                seen[k0] = true; q.Enqueue(k0);
                while (q.Count > 0)
                {
                    int k = q.Dequeue(), cx = k % BW, cy = k / BW;
                    lx = Math.Min(lx, cx); hx = Math.Max(hx, cx); ly = Math.Min(ly, cy); hy = Math.Max(hy, cy);
                    for (int y = Math.Max(0, cy - 2); y <= Math.Min(rows - 1, cy + 2); y++)
                        for (int x = Math.Max(nl, cx - 2); x <= Math.Min(BW - 1 - nr, cx + 2); x++)
                            if (fix[y * BW + x] && !seen[y * BW + x]) { seen[y * BW + x] = true; q.Enqueue(y * BW + x); }
                }
                int fx0 = Math.Max(xl, (lx - 1) * 8), fx1 = Math.Min(xr, (hx + 2) * 8);
                int fy0 = Math.Max(z0, (by0 + ly - 1) * 8), fy1 = Math.Min(z1, (by0 + hy + 2) * 8);
                // 그 안에서 고정된 점(제자리 그대로, dy 옮긴 자리와는 다름)만 감싸도록 좁힘: 둘레 칸의 내용은 남긴다
                int tx0 = fx1, tx1 = fx0, ty0 = fy1, ty1 = fy0;
                for (int y = fy0; y < fy1; y++)
                    for (int x = fx0; x < fx1; x++)
                    {
                        int o = y * W + x, p = b.Px[o];
                        if (p != a.Px[o] || a.Moving(x, y) || b.Moving(x, y)) continue;
                        if (y + dy < z1 ? p == a.Px[o + dy * W] : y - dy < z0 || p == b.Px[o - dy * W]) continue;
                        tx0 = Math.Min(tx0, x); tx1 = Math.Max(tx1, x + 1); ty0 = Math.Min(ty0, y); ty1 = Math.Max(ty1, y + 1);
                    }
                if (tx1 > tx0)
                    floats.Add(Rectangle.FromLTRB(Math.Max(fx0, tx0 - 1), Math.Max(fy0, ty0 - 1), Math.Min(fx1, tx1 + 1), Math.Min(fy1, ty1 + 1)));
            }
            // 앞서 붙인 장에 이 덩어리가 들어갔을 수 있음: 그 장들은 Compose 때 a 와 같은 점을 지움
            if (floats.Count > 0 && S.OverlayRef == null)
            { S.Floats = floats; S.OverlayRef = a.Image(); S.FloatsUntil = S.Parts.Count; }
        }

        // 가장자리부터 제자리 그대로인 칸 줄이 이어지는 동안, 고정 칸이 영역 높이의 1/3 넘게 퍼져 있으면 띠.
        // 띠 너비(칸 수)는 가장 먼 고정 칸까지.
        static int Side(bool[] same, bool[] fix, int rows, int BW, int x0, int dir)
        {
            int far = 0, ly = rows, hy = -1;
            for (int i = 0, x = x0; i < BW; i++, x += dir)
            {
                bool all = true;
                for (int y = 0; y < rows && all; y++) all = same[y * BW + x];
                if (!all) break;
                for (int y = 0; y < rows; y++)
                    if (fix[y * BW + x]) { far = i + 1; ly = Math.Min(ly, y); hy = Math.Max(hy, y); }
            }
            return far > 0 && (hy - ly + 1) * 3 >= rows ? far : 0;
        }

        bool OnFloat(int y)
        {
            foreach (var f in floats) if (y >= f.Top && y < f.Bottom) return true;
            return false;
        }

        // 움직이는 칸 말고는 제자리 그대로인 줄
        static bool SameRow(Shot a, Shot b, int y)
        {
            if (a.F.Sig[y] == b.F.Sig[y]) return true;
            for (int x = 0, o = y * b.W; x < b.W; x++)
                if (a.Px[o + x] != b.Px[o + x] && !a.Moving(x, y) && !b.Moving(x, y)) return false;
            return true;
        }

        // p 의 줄 py~py+8 과 q 의 줄 qy~qy+8 이 x0~x1 에서 같은가
        static bool Eq(Shot p, int py, Shot q, int qy, int x0, int x1)
        {
            for (int i = 0; i < 8; i++)
            {
                int op = (py + i) * p.W, oq = (qy + i) * q.W;
                for (int x = x0; x < x1; x++) if (p.Px[op + x] != q.Px[oq + x]) return false;
            }
            return true;
        }

        static bool Flat(Shot s, int y0, int x0, int x1)
        {
            int c = s.Px[y0 * s.W + x0];
            for (int y = y0; y < y0 + 8; y++)
                for (int x = x0; x < x1; x++) if (s.Px[y * s.W + x] != c) return false;
            return true;
        }
    }
}
