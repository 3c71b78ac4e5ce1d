/*
 * Two small forms. ProgressForm shows scroll-capture progress for a ScrollJob: its buttons, and
 * even its close box, only set the job's StopSave or Cancel flags; Update2 feeds it new counts;
 * and ScreenBox follows its on-screen bounds after it is shown. Toast shows one non-activating
 * notice at a time in the bottom-right of the monitor under the cursor, and closes itself after a
 * delay that pauses while the cursor is over it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MyCapture
{
    // 진행 창 — 가운데 막대 + 큰 글씨 + 두 버튼.
    internal class ProgressForm : Form
    {
        /// <summary>
        /// Shared with the capture side; this form touches only its StopSave and Cancel flags.
        /// </summary>
        private readonly ScrollJob job;
        private Label big, sub, files;
        private Panel bar;
        /// <summary>
        /// maxH starts at 1 so PaintBar never divides by zero before the first Update2; height 0
        /// draws an empty bar.
        /// </summary>
        private int pages, height, maxH = 1;
        /// <summary>
        /// Stays Rectangle.Empty until OnShown, then follows Bounds each time the form moves.
        /// </summary>
        public Rectangle ScreenBox = Rectangle.Empty;
        /// <summary>
        /// Until Done is true, FormClosing refuses every close, so whoever ends the job must set it
        /// before closing the form.
        /// </summary>
        public bool Done;

        public ProgressForm(ScrollJob j, Rectangle region)
        {
            job = j;
            Text = "자동 스크롤 캡처 — " + AppInfo.Title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            TopMost = true; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;   // 아래 버튼 좌표를 직접 쓰므로 자동 조절 끔
            BackColor = Color.White;
            Font = App.F;
            // Layout numbers are written for scale 1 and passed through px, which truncates; e.g.
            // with k = 1.5, px(400) = 600 and px(250) = 375.
            float k = UI.Scale(this);
            int px(int v) => (int)(v * k);
            ClientSize = new Size(px(400), px(250));

            var top = new Panel { BackColor = App.Olive, Left = 0, Top = 0, Width = px(400), Height = px(36) };
            top.Controls.Add(new Label { Text = "⇣ 자동 스크롤 캡처 중… 마우스를 움직이지 마세요", Font = App.FB, ForeColor = Color.White, Left = px(10), Top = px(6), AutoSize = true });
            Controls.Add(top);

            big = new Label { Text = "준비 중…", Font = App.FT, ForeColor = App.Ink, Left = px(12), Top = px(44), AutoSize = true };
            Controls.Add(big);
            sub = new Label { Text = "", Font = App.F, ForeColor = Color.FromArgb(74, 86, 79), Left = px(12), Top = px(78), AutoSize = true };
            Controls.Add(sub);

            bar = new Panel { Left = px(12), Top = px(104), Width = px(376), Height = px(16) };
            bar.Paint += PaintBar;
            Controls.Add(bar);

            files = new Label { Text = "", Font = App.FS, ForeColor = Color.FromArgb(47, 122, 69), Left = px(12), Top = px(126), Width = px(376), Height = px(40) };
            Controls.Add(files);

            var stop = UI.Btn("■ 여기서 멈추고 복사", App.Orange, Color.White, px(250), px(38), App.FB);
            stop.Left = px(12); stop.Top = px(168);
            // Sets only the flag; the job itself decides when to stop and join the pictures.
            stop.Click += (s, e) => { job.StopSave = true; big.Text = "이어 붙이는 중…"; };
            var cancel = UI.Btn("취소", Color.White, App.Ink, px(118), px(38), App.F);
            cancel.Left = px(270); cancel.Top = px(168);
            cancel.Click += (s, e) =>
            {
                // Only a Yes answer sets Cancel; No leaves the capture running untouched.
                if (MessageBox.Show(this, "지금까지 찍은 것을 버리고 끝낼까요?\n(클립보드에 복사하지 않습니다)", AppInfo.Title, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    job.Cancel = true; big.Text = "취소하는 중…";
                }
            };
            Controls.Add(stop); Controls.Add(cancel);

            Controls.Add(new Label { Text = "Esc = 멈추고 복사 · 이 창 위에 마우스를 올리면 잠시 멈춥니다", Font = App.FS, ForeColor = Color.Gray, Left = px(12), Top = px(214), AutoSize = true });

            // 위치 — 영역을 가리지 않고 작업 영역에 들어가는 첫 칸. 없으면 모니터 오른쪽 아래 모서리(다른 모니터도 본다).
            Rectangle work = Screen.FromRectangle(region).WorkingArea;
            // Width and Height include the window frame, so the placement tests use the full outer
            // size rather than ClientSize.
            int w = Width, h = Height;
            // Tried in order: right of the region, left, below, above, and finally the
            // bottom-right corner of the region's work area, each 12 px from the region.
            Point[] cand = { new Point(region.Right + 12, region.Top), new Point(region.Left - w - 12, region.Top),
                             new Point(region.Left, region.Bottom + 12), new Point(region.Left, region.Top - h - 12),
                             new Point(work.Right - w - 8, work.Bottom - h - 8) };
            // If no candidate passes, the last one is used even though it may overlap the region.
            Point at = cand[cand.Length - 1];
            foreach (var p in cand)
            {
                var r = new Rectangle(p, new Size(w, h));
                // The first spot that lies wholly inside the work area and misses the region wins;
                // e.g. a region touching the screen's right edge makes the right spot spill out,
                // so the left one is tried next.
                if (work.Contains(r) && !r.IntersectsWith(region)) { at = p; break; }
            }
            // Only reached when the chosen spot still covers the region; then each monitor's
            // bottom-right corner is tried, and if all of them overlap, the spot stays as it was.
            if (new Rectangle(at, new Size(w, h)).IntersectsWith(region))
                foreach (var s2 in Screen.AllScreens)
                {
                    var sb = s2.WorkingArea;
                    var r = new Rectangle(sb.Right - w - 8, sb.Bottom - h - 8, w, h);
                    if (!r.IntersectsWith(region)) { at = r.Location; break; }
                }
            Location = at;

            FormClosing += (s, e) =>
            {
                if (!Done)
                {
                    // 닫기 버튼으로 끝내도 복사하고 끝낸다. (사라지기만 하면 다 찍은 게 헛일)
                    if (!job.StopSave && !job.Cancel) job.StopSave = true;
                    // Cancelling keeps the window open so progress stays visible while the
                    // pictures are joined; only after Done is set can it really close.
                    e.Cancel = true;
                    big.Text = "이어 붙이는 중…";
                }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // WDA_EXCLUDEFROMCAPTURE = 17 — 이 창이 캡처에 찍히지 않게 한다.
            try { Native.SetWindowDisplayAffinity(Handle, 0x11); } catch { }
            // Read after the form is shown so Bounds holds its final position; the handler keeps
            // it current if the user drags the window.
            ScreenBox = Bounds;
            LocationChanged += (s, ev) => ScreenBox = Bounds;
        }

        /// <summary>
        /// p is the page count, ht the current height and mx the maximum; mx below 1 is clamped to
        /// 1 for the bar, while the text still shows mx as given.
        /// </summary>
        public void Update2(int p, int ht, int mx)
        {
            pages = p; height = ht; maxH = Math.Max(1, mx);
            big.Text = "화면 " + p + "번째 찍는 중";
            sub.Text = "지금 길이 " + ht.ToString("N0") + "픽셀 (최대 " + mx.ToString("N0") + ")";
            files.Text = "끝나면 긴 그림 한 장으로 클립보드에 복사합니다 (파일 저장 안 함)";
            bar.Invalidate();
        }

        private void PaintBar(object s, PaintEventArgs e)
        {
            using (var back = new SolidBrush(Color.FromArgb(228, 230, 222)))
                e.Graphics.FillRectangle(back, 0, 0, bar.Width, bar.Height);
            // The fill is capped at the full width; e.g. height 15,000 with maxH 30,000 fills half
            // the bar, and anything at or over maxH fills all of it.
            float frac = Math.Min(1f, height / (float)maxH);
            using (var b = new SolidBrush(App.Orange))
                e.Graphics.FillRectangle(b, 0, 0, bar.Width * frac, bar.Height);
        }
    }

    // 잠깐 떴다 사라지는 알림 — 모달이 아니라서 계속 작업할 수 있다.
    internal class Toast : Form
    {
        /// <summary>
        /// The one toast still open; Show closes it before making a new one.
        /// </summary>
        static Toast now;
        private readonly System.Windows.Forms.Timer t;
        // 경고 줄은 더 크고 굵게
        private static readonly Font FWarn = new Font("맑은 고딕", 10f, FontStyle.Bold);

        private Toast(string line1, string line2, string line3, Color? swatch)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(47, 59, 54);
            AutoScaleMode = AutoScaleMode.None;             // Size 를 직접 잡으므로 자동 조절 끔
            float k = UI.Scale(this);
            int px(float v) => (int)(v * k);

            // Left edge of the text: 12 px without a swatch, 56 px with one, leaving room for the
            // 34 px colour square.
            int banner = px(12);
            if (swatch != null)
            {
                Controls.Add(new Panel { Left = px(12), Top = px(12), Width = px(34), Height = px(34), BackColor = swatch.Value, BorderStyle = BorderStyle.FixedSingle });
                banner = px(56);
            }
            var l1 = new Label { Text = line1, Font = App.FB, ForeColor = Color.White, Left = banner, Top = px(8), AutoSize = true };
            var l2 = new Label { Text = line2 ?? "", Font = App.FS, ForeColor = Color.FromArgb(210, 220, 214), Left = banner, Top = px(36), AutoSize = true };
            Controls.Add(l1); Controls.Add(l2);
            Label l3 = null;
            if (!string.IsNullOrEmpty(line3))
            {
                l3 = new Label { Text = line3, Font = FWarn, ForeColor = Color.FromArgb(255, 190, 140), Left = banner, Top = px(58), AutoSize = true };
                Controls.Add(l3);
            }
            // The widest of the shown lines sets the content width.
            int tw = Math.Max(l1.PreferredWidth, l2.PreferredWidth); if (l3 != null) tw = Math.Max(tw, l3.PreferredWidth);
            // Width is banner + widest line + 16, clamped to 360–640 (scaled); e.g. k = 1, banner
            // 12, widest 500 gives 528. Height is 86 with a warning line, else 62.
            Size = new Size(Math.Min(px(640), Math.Max(px(360), banner + tw + px(16))), l3 != null ? px(86) : px(62));
            EventHandler click = (s, e) => Close();
            Click += click; l1.Click += click; l2.Click += click; if (l3 != null) l3.Click += click;

            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Bottom-right of the work area of the monitor under the cursor, 16 px from its edges.
            Location = new Point(work.Right - Width - 16, work.Bottom - Height - 16);

            // 경고 줄이 있으면 6초, 없으면 3초.
            int ms = l3 != null ? 6000 : 3000, waited = 0;
            // Each 250 ms tick counts only while the cursor is outside the toast, so a 3000 ms
            // toast needs 12 such ticks and hovering pauses it indefinitely.
            t = new System.Windows.Forms.Timer { Interval = 250 };
            t.Tick += (s, e) =>
            {
                if (Bounds.Contains(Cursor.Position)) return;      // 보고 있으면 안 사라진다
                waited += 250;
                if (waited >= ms) { t.Stop(); Close(); }
            };
            t.Start();
            // Clearing now only when it still points at this toast keeps a newer toast from being
            // forgotten when an older one closes late.
            FormClosed += (s, e) => { t.Stop(); t.Dispose(); if (now == this) now = null; };
        }

        /// <summary>
        /// Showing the toast does not take focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public static void Show(string line1, string line2) { Show(line1, line2, null, null); }
        public static void Show(string line1, string line2, string line3, Color? swatch)
        {
            // Any error while closing the old toast is ignored so the new one still appears.
            try { if (now != null && !now.IsDisposed) now.Close(); } catch { }
            now = new Toast(line1, line2, line3, swatch);
            now.Show();
        }
    }
}
