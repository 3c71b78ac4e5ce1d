/*
 * Tests ScrollJob and its helpers against a simulated window instead of the screen. Win draws a
 * long page through a fixed view, with a header, a footer, a left band that does not scroll, a
 * floating button and a video patch that changes on every grab. Its Grab and Wheel become
 * ScrollJob's GrabFn and WheelFn. Check rebuilds the expected stitched image straight from the
 * page and compares it pixel by pixel. Further tests cover wheels that ignore partial notches, a
 * page that cannot move, a replay of recorded frames, and the Shot and Stitcher rules on small
 * images.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Xunit;

namespace MyCapture.Tests {
    public class ScrollTests {
        // 번호 붙은 한글 줄(줄 사이는 빈 줄)을 휠로 내리는 창: 위 머리글, 아래 도구줄, 왼쪽 고정 띠,
        // 오른쪽 아래 "맨 위로" 단추(고정), 글 속의 동영상(찍을 때마다 바뀜)
        class Win {
            /// <summary>
            /// Body = 260 - 30 - 24 = 206 rows of page show at a time, between the header and the
            /// footer.
            /// </summary>
            public const int W = 320, H = 260, Top = 30, Foot = 24, Band = 32, Body = H - Top - Foot;
            public readonly Bitmap Page;
            /// <summary>
            /// In page coordinates; Grab shifts it by Top - S into the window.
            /// </summary>
            public Rectangle Video = new Rectangle(100, 420, 96, 56);   // 페이지 자리
            /// <summary>
            /// S is the scroll offset in page pixels; a wheel quarter moves Quarter = 10 pixels, so
            /// q = -4 scrolls down 40. Grabs counts the captures.
            /// </summary>
            public int S, Quarter = 10, Grabs;
            public bool WholeOnly, Stuck;
            /// <summary>
            /// A fixed seed makes the video noise the same between runs but different on each grab.
            /// </summary>
            readonly Random rnd = new Random(7);
            static readonly Font F = new Font("NanumGothic", 13, GraphicsUnit.Pixel);
            public Win(int lines) {
                // The page is 22 pixels per line plus 60: 60 lines give 1380, 40 give 940.
                Page = new Bitmap(W, lines * 22 + 60, PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(Page)) {
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    for (int i = 1; i <= lines; i++)
                        g.DrawString(i.ToString("000") + " 가나다라 마바사아 자차카타 파하 " + i, F, Brushes.Black, Band + 4, (i - 1) * 22 + 4);
                }
            }
            /// <summary>
            /// Draws the header at the top and the footer at row foot: Grab puts the footer at the
            /// window bottom, Check puts it below the whole page.
            /// </summary>
            public static void Chrome(Graphics g, int foot) {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.FillRectangle(Brushes.DarkSlateBlue, 0, 0, W, Top);
                g.DrawString("나의 문서 — 머리글", F, Brushes.White, 6, 7);
                g.FillRectangle(Brushes.Gainsboro, 0, foot, W, Foot);
                g.DrawString("도구줄 ◀ ▶ 100%", F, Brushes.Black, 6, foot + 4);
            }
            public Bitmap Grab(Rectangle r) {
                Grabs++;
                var b = new Bitmap(W, H, PixelFormat.Format32bppRgb);
                // Copies page rows S to S + Body into the body area.
                using (var view = Page.Clone(new Rectangle(0, S, W, Body), PixelFormat.Format32bppRgb))
                using (var g = Graphics.FromImage(b)) {
                    g.DrawImageUnscaled(view, 0, Top);
                    // The clip stops video blocks that are partly scrolled out from painting over
                    // the header or the footer.
                    g.SetClip(new Rectangle(0, Top, W, Body));
                    for (int y = Video.Y; y < Video.Bottom; y += 4)
                        for (int x = Video.X; x < Video.Right; x += 4)
                            using (var br = new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))))
                                g.FillRectangle(br, x, y - S + Top, 4, 4);
                    g.ResetClip();
                    // The fixed parts go on after the page: chrome, the left band with its labels
                    // and the up button, all of which stay put while the page scrolls.
                    Chrome(g, H - Foot);
                    g.FillRectangle(Brushes.Lavender, 0, Top, Band, Body);
                    for (int y = Top + 8; y < H - Foot - 16; y += 30) g.DrawString("메뉴", F, Brushes.Purple, 4, y);
                    g.FillRectangle(Brushes.SteelBlue, W - 78, H - Foot - 40, 64, 26);
                    g.DrawString("▲ 위로", F, Brushes.White, W - 70, H - Foot - 36);
                }
                return b;
            }
            public void Wheel(int q) {
                if (Stuck || WholeOnly && q % 4 != 0) return;
                // Clamps S to 0..Page.Height - Body: with 40 lines the limit is 734, so q = -4
                // from S 720 stops at 734.
                S = Math.Max(0, Math.Min(Page.Height - Body, S - q * Quarter));
            }
        }

        static ScrollJob Run(Win w) {
            // With UseMouse off and SleepScale 0, the job uses only the supplied functions and
            // never waits; the range is the whole window.
            var j = new ScrollJob(new Rectangle(0, 0, Win.W, Win.H), "#E0452B") { GrabFn = w.Grab, WheelFn = w.Wheel, UseMouse = false, SleepScale = 0 };
            j.Run();
            return j;
        }

        /// <summary>
        /// Reads each row using Stride and masks off the top byte, so pixels compare as 0xRRGGBB.
        /// </summary>
        static int[] Px(Bitmap b) {
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            var p = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++) System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, p, y * b.Width, b.Width);
            b.UnlockBits(d);
            for (int i = 0; i < p.Length; i++) p[i] &= 0xFFFFFF;
            return p;
        }

        // 결과 = 테두리 + 머리글 한 번 + 글 전체 + 도구줄 한 번; 단추는 없고 동영상은 흰 칸, 왼쪽 띠는 첫 화면에만
        static void Check(Win w, ScrollJob j) {
            // On failure, the message carries EndReason and Error.
            Assert.True(j.Result != null, j.EndReason + " " + j.Error);
            // Header once, the whole page, footer once: 60 lines give 30 + 1380 + 24 = 1434 rows,
            // plus 2 for the border.
            int ph = w.Page.Height, W = Win.W, H = Win.Top + ph + Win.Foot;
            Assert.Equal(new Size(W + 2, H + 2), j.Result.Size);
            var exp = new Bitmap(W, H, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(exp)) { g.DrawImageUnscaled(w.Page, 0, Win.Top); Win.Chrome(g, Win.Top + ph); }
            int[] e = Px(exp), r = Px(j.Result);
            // The first and last pixels are border corners.
            Assert.Equal(0xE0452B, r[0]);
            Assert.Equal(0xE0452B, r[r.Length - 1]);
            Rectangle v = w.Video, near = v;
            // The video is moved down by the header into result rows; near widens it by 16 on each
            // side as a margin that is not compared.
            v.Offset(0, Win.Top); near.Offset(0, Win.Top); near.Inflate(16, 16);
            int bad = 0, firstBad = -1;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++) {
                    // Skips the border: row y + 1, column x + 1, in rows W + 2 wide.
                    int got = r[(y + 1) * (W + 2) + x + 1], want = e[y * W + x];
                    // 왼쪽 띠: 첫 화면 안은 아래에서 따로, 그 아래로는 흰색
                    if (x < Win.Band && y >= Win.Top && y < H - Win.Foot) { if (y < Win.H) continue; want = 0xFFFFFF; }
                    // Video pixels must be white in the result, and the margin around them is
                    // skipped.
                    if (v.Contains(x, y)) want = 0xFFFFFF; else if (near.Contains(x, y)) continue;
                    // bad++ == 0 records only the row of the first mismatch.
                    if (got != want && bad++ == 0) firstBad = y;
                }
            Assert.True(bad == 0, bad + " px differ, first row " + firstBad);
            // A fresh grab shows the band as any frame does; the top half of the first screen must
            // match it exactly.
            using (var band = w.Grab(Rectangle.Empty))
                for (int y = Win.Top; y < Win.H / 2; y++)
                    for (int x = 0; x < Win.Band; x++)
                        Assert.Equal(band.GetPixel(x, y).ToArgb() & 0xFFFFFF, r[(y + 1) * (W + 2) + x + 1]);
        }

        [Fact] public void ScrollCapture() {
            var w = new Win(60);
            var j = Run(w);
            Check(w, j);
            // The normal ending at the page bottom; VideoFrames > 0 shows the changing patch was
            // noticed.
            Assert.Equal("화면 끝", j.EndReason);
            Assert.True(j.VideoFrames > 0);
        }

        [Fact] public void QuarterNotchesIgnored() {
            // With only whole notches honoured, the result must still be the full page.
            var w = new Win(40) { WholeOnly = true };
            Check(w, Run(w));
        }

        [Fact] public void PageThatCannotMove() {
            var w = new Win(40) { Stuck = true };
            var j = Run(w);
            // With no movement, no image is made and the reason says the page would not go down.
            Assert.Null(j.Result);
            Assert.StartsWith("화면이 내려가지 않음", j.EndReason);
        }

        // 진단 모드: 녹화 폴더(정보.txt 의 범위·찍은범위, qNNNNa.png)를 App 처럼 Replay 로 ScrollJob 에 넣으면
        // 범위 아래 찍은범위 끝(창 아래 끝)까지 — 도구줄까지 — 이어 붙인다
        [Fact] public void DiagnosticReplay() {
            // No video, so the recorded frames are repeatable.
            var w = new Win(40) { Video = Rectangle.Empty };
            string dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "진단_" + Guid.NewGuid().ToString("N"))).FullName;
            try {
                // The selected range is the window minus its 40 bottom rows; the captured range is
                // the whole window, and ExtendBottom = RR.Bottom stretches the stitching to take
                // in the footer.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "정보.txt"), "범위=0,0," + Win.W + "," + (Win.H - 40) + "\n찍은범위=0,0," + Win.W + "," + Win.H + "\n");
                // One frame per whole notch, q = 0, 4, 8 and so on, each wheeled from the top and
                // named q0000a.png, q0004a.png and so on, until the page bottom is reached.
                for (int q = 0; ; q += 4) {
                    w.S = 0; w.Wheel(-q);
                    using (var b = w.Grab(Rectangle.Empty)) b.Save(System.IO.Path.Combine(dir, "q" + q.ToString("0000") + "a.png"), ImageFormat.Png);
                    if (w.S == w.Page.Height - Win.Body) break;
                }
                var rp = new Replay(dir);
                var j = new ScrollJob(rp.R, "#E0452B") { GrabFn = rp.Grab, WheelFn = rp.Wheel, UseMouse = false, SleepScale = 0, ExtendBottom = rp.RR.Bottom };
                j.Run();
                Check(w, j);
            } finally { System.IO.Directory.Delete(dir, true); }
        }

        /// <summary>
        /// The bitmap is disposed once the Shot is built.
        /// </summary>
        static Shot Of(Bitmap b) { using (b) return Shot.Of(b); }
        /// <summary>
        /// A 64 × 64 white image with a 3 × 3 black square in each given 8-pixel cell; Blocks(5,5)
        /// fills pixels 42..44 on both axes.
        /// </summary>
        static Bitmap Blocks(params int[] xy) {
            var b = new Bitmap(64, 64, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); for (int i = 0; i < xy.Length; i += 2) g.FillRectangle(Brushes.Black, xy[i] * 8 + 2, xy[i + 1] * 8 + 2, 3, 3); }
            return b;
        }

        // Grab3 의 움직임 규칙, 멈춤 판단(Changed), 똑같은 칸이 없을 때의 겹침 찾기
        [Fact] public void Rules() {
            // 칸 (1,1)은 a→b 에서만 바뀜(그림이 뜨는 중), 칸 (5,5)는 늘 바뀜(동영상)
            Shot a = Of(Blocks(5, 5)), b = Of(Blocks(1, 1)), c = Of(Blocks(1, 1, 5, 5));
            // a and b differ in two cells, (1,1) and (5,5).
            Shot.BlockDiff(a, b, out int n);
            Assert.Equal(2, n);
            c.AddMotion(b); c.AddMotion(a);
            Assert.Equal(2, c.MotionCount);
            // Motion from both neighbours marks both cells; splitting with a and b returns 1,
            // keeping (5,5), which changed in both pairs, and dropping (1,1), which changed only
            // once. Cells are indexed y * 8 + x.
            Assert.Equal(1, c.SplitSettling(a, b));
            Assert.True(c.MotionB[5 * 8 + 5] && !c.MotionB[1 * 8 + 1] && c.MotionCount == 1);
            c.GrowMotion();
            // Growing spreads the one moving cell to its 8 neighbours, a 3 × 3 patch of 9 cells.
            Assert.Equal(9, c.MotionCount);
            // 움직이는 칸만 바뀌면 안 내려간 것: 0점, 처음 바뀐 줄 없음(300 아래로 읽히면 안 됨)
            Shot d = Of(Blocks(1, 1));
            d.AddMotion(c); d.GrowMotion();
            // d differs from c only in cell (5,5), which is in motion, so the score is 0.
            Assert.Equal(0, Stitcher.Changed(c, d, 0, 64, out int first));
            Assert.True(first >= 300);
            Assert.Equal(9, Stitcher.Changed(Of(Blocks(1, 1, 2, 2)), c, 0, 64, out first));
            // Against c, Blocks(1,1,2,2) also differs at cell (2,2), outside the motion, giving a
            // score of 9 and first row 18, the top of that square.
            Assert.Equal(18, first);
            // 다시 그린 글자가 조금씩 달라 똑같은 칸이 없어도 점으로 겹침을 찾음
            var w = new Win(12);
            using (var top = w.Page.Clone(new Rectangle(0, 0, Win.W, 200), PixelFormat.Format32bppRgb))
            using (var low = w.Page.Clone(new Rectangle(0, 37, Win.W, 200), PixelFormat.Format32bppRgb)) {
                for (int y = 0; y < 200; y++) for (int x = 0; x < Win.W; x++) {
                    var p = low.GetPixel(x, y);
                    if (p.R < 250) low.SetPixel(x, y, Color.FromArgb(p.R + 3, p.G, p.B));
                }
                // low starts 37 rows lower with red raised by 3 on every non-white pixel, so no
                // block matches exactly; Best must still find offset 37 with a score above 0.9
                // from at least 10 points.
                var f = Stitcher.Best(Shot.Of(top), Shot.Of(low), 2, 150, 0, 200);
                Assert.Equal(37, f.Dy);
                Assert.True(f.Score > 0.9 && f.N >= 10, f.Score + " " + f.N);
            }
        }
    }
}
