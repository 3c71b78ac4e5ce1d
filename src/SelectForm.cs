/*
 * Shows a frozen image of the whole virtual desktop and lets the user either drag a rectangle or
 * click a pixel on it, handing the choice back through DialogResult and the public fields. The
 * constructor covers vs with a borderless form and builds a button bar centred on the primary
 * monitor. ShowTool keeps the button highlight, the hint text and the bar width in step with the
 * current tool. The mouse handlers share start, dragging and sel: MouseDown arms a drag, MouseMove
 * redraws the live selection, and MouseUp either samples a colour or turns sel into screen
 * coordinates in Result. Releasing the right button or pressing Esc cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MyCapture {
    // ============================================================
    //  고르기 창 — 멈춘 화면 위에서 영역·색·스크롤 범위를 고른다
    // ============================================================
    internal class SelectForm : Form {
        /// <summary>
        /// Area shows the three-tool bar; Scroll and Eyedrop show only the hint, and Eyedrop makes
        /// every left click pick a colour.
        /// </summary>
        public enum Mode { Area, Scroll, Eyedrop }
        /// <summary>
        /// The constructor and ShowTool cast button indexes 0..2 to Tool, so this order must match
        /// the names array.
        /// </summary>
        public enum Tool { Area, Color, Text }
        // 텍스트 복사의 [한 줄로]. static 이라 다음 캡처에도 그대로 남는다
        public static bool JoinLines;
        /// <summary>
        /// Set only by a non-empty drag, shifted by vs into screen coordinates; a colour pick
        /// leaves it as it was.
        /// </summary>
        public Rectangle Result;       // 고른 사각형 (화면 좌표)
        /// <summary>
        /// Copied from tool on either kind of OK, so in Eyedrop mode it keeps the default Area.
        /// </summary>
        public Tool Picked;
        public Color PickedColor;      // 멈춘 화면에서 클릭한 곳의 색

        /// <summary>
        /// Black at alpha 120, laid over everything outside the selection; static, so every
        /// instance shares it.
        /// </summary>
        static readonly SolidBrush Dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
        /// <summary>
        /// Because Bounds = vs, form, shot and sel coordinates coincide: pixel (0,0) is the virtual
        /// desktop's top-left.
        /// </summary>
        private readonly Bitmap shot;
        /// <summary>
        /// Subtracting vs.X/Y turns screen positions into form positions, and adding them turns sel
        /// back into screen positions.
        /// </summary>
        private readonly Rectangle vs;
        private readonly Mode mode;
        private Tool tool = Tool.Area;
        /// <summary>
        /// Filled only in Area mode; in other modes the entries stay null, which is why ShowTool's
        /// loop also tests mode.
        /// </summary>
        private readonly Button[] tools = new Button[3];
        private Panel bar;
        private Label hint;
        private Point start;
        private bool dragging;
        private Rectangle sel;         // 창 좌표 (= shot 좌표)

        public SelectForm(Bitmap shot, Rectangle vs, Mode mode) {
            this.shot = shot; this.vs = vs; this.mode = mode;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;   // 창이 곧 화면이므로 자동 조절 끔
            // The virtual desktop may start at negative coordinates when a monitor lies left of or
            // above the primary one.
            Bounds = vs;
            TopMost = true; ShowInTaskbar = false;
            DoubleBuffered = true; KeyPreview = true;
            Cursor = Cursors.Cross;
            float k = UI.Scale(this);
            // px scales design sizes by the DPI factor and truncates: for k = 1.5, px(44) is 66
            // and px(5) is 7.
            int px(int v) => (int)(v * k);

            // 위쪽 단추 줄 — 주 모니터 위 가운데
            bar = new Panel { BackColor = App.Paper, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Default, Height = px(44), Top = Screen.PrimaryScreen.Bounds.Y - vs.Y + px(8) };
            // x is the running left edge of the bar contents: the buttons with 6-unit gaps, then
            // the checkbox, then the hint.
            int x = px(8);
            if (mode == Mode.Area) {
                string[] names = { "영역 캡처", "색 추출", "텍스트 복사" };
                for (int i = 0; i < 3; i++) {
                    // Copying i into t gives each handler its own tool; a lambda that captured i
                    // itself would see 3 once the loop ends.
                    Tool t = (Tool)i;
                    Button b = UI.Btn(names[i], Color.White, App.Ink, px(100), px(30), App.FS);
                    b.Left = x; b.Top = px(6); x += b.Width + px(6);
                    b.Click += (s, e) => { tool = t; ShowTool(); };
                    tools[i] = b; bar.Controls.Add(b);
                }
                // Starts from the static value so the last choice shows again, and writes back on
                // each change without waiting for OK.
                CheckBox one = new CheckBox { Text = "한 줄로", Checked = JoinLines, Font = App.FS, ForeColor = App.Ink, Left = x, Top = px(11), AutoSize = true };
                one.CheckedChanged += (s, e) => JoinLines = one.Checked;
                bar.Controls.Add(one);
                // The hint goes a fixed 84 units past the checkbox's left edge instead of after
                // its measured width.
                x += px(84);
            }
            // Outside Area mode x is still px(8), so the hint is the only thing on the bar.
            hint = UI.Lbl("", App.FS, App.Ink, x, px(13), true);
            bar.Controls.Add(hint);
            Controls.Add(bar);
            // Called here so the bar has its width and place before the first paint.
            ShowTool();
        }

        // 클릭 한 번으로 색을 고르는가 (아니면 드래그로 사각형)
        bool Clicks { get { return mode == Mode.Eyedrop || tool == Tool.Color; } }

        void ShowTool() {
            for (int i = 0; i < 3 && mode == Mode.Area; i++) {
                bool on = (Tool)i == tool;
                tools[i].BackColor = on ? App.Olive : Color.White;
                tools[i].ForeColor = on ? Color.White : App.Ink;
            }
            // Order of precedence: Scroll mode, then any click-to-pick state, then Text, otherwise
            // Area.
            hint.Text = (mode == Mode.Scroll ? "스크롤할 범위를 드래그하세요" : Clicks ? "색을 고를 곳을 클릭하세요"
                        : tool == Tool.Text ? "글자가 있는 곳을 드래그하세요" : "캡처할 곳을 드래그하세요") + " · Esc 취소";
            // Right margin equals hint.Top to match the top inset: a hint at x 8, top 13, with
            // preferred width 200 gives a bar 221 wide.
            bar.Width = hint.Left + hint.PreferredWidth + hint.Top;
            Rectangle pri = Screen.PrimaryScreen.Bounds;
            // Centres the bar on the primary monitor in form coordinates: a primary at X 0, vs.X
            // of -1920, a monitor 1920 wide and a bar 400 wide give 1920 + 760 = 2680.
            bar.Left = pri.X - vs.X + (pri.Width - bar.Width) / 2;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle all = new Rectangle(0, 0, shot.Width, shot.Height);
            g.DrawImage(shot, all, all, GraphicsUnit.Pixel);
            // 색을 고를 때는 본래 색이 보이게 어둡게 하지 않는다
            if (Clicks) return;
            // The region minus sel keeps the selection at full brightness; when sel is empty
            // nothing is excluded and the whole screen is dimmed.
            using (Region dark = new Region(all)) { dark.Exclude(sel); g.FillRegion(Dim, dark); }
            if (sel.Width == 0 || sel.Height == 0) return;
            // The outline lies one pixel outside sel on every side, so none of the selected pixels
            // is covered.
            using (Pen p = new Pen(App.Orange)) g.DrawRectangle(p, sel.X - 1, sel.Y - 1, sel.Width + 1, sel.Height + 1);
            // 크기는 사각형 바로 위에 (자리가 없으면 안쪽에)
            string size = sel.Width + " × " + sel.Height;
            SizeF sz = g.MeasureString(size, App.FS);
            // With sel.Y 10 and a label 16 high, 10 - 16 - 3 is negative, so the label moves
            // inside to y 13.
            float ty = sel.Y - sz.Height - 3 >= 0 ? sel.Y - sz.Height - 3 : sel.Y + 3;
            using (SolidBrush b = new SolidBrush(App.Ink)) g.FillRectangle(b, sel.X, ty, sz.Width, sz.Height);
            g.DrawString(size, App.FS, Brushes.White, sel.X, ty);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // In click-to-pick states no drag ever starts; the pick happens on release.
            if (e.Button != MouseButtons.Left || Clicks) return;
            start = e.Location; dragging = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!dragging) return;
            sel = Span(e.Location);
            Invalidate();
        }

        /// <summary>
        /// Turns start and p into a rectangle with non-negative size whichever way the drag went;
        /// from x 150 to 350 the width is 200.
        /// </summary>
        Rectangle Span(Point p) { return Rectangle.FromLTRB(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Max(start.X, p.X), Math.Max(start.Y, p.Y)); }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // 오른쪽 클릭은 취소. 누를 때가 아니라 뗄 때 닫는다 (떼는 것이 아래 창에 가서 메뉴를 띄우지 않게)
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; return; }
            if (e.Button != MouseButtons.Left) return;
            // Form coordinates equal shot coordinates, so the pixel under the pointer is read
            // directly.
            if (Clicks) { PickedColor = shot.GetPixel(e.X, e.Y); Picked = tool; DialogResult = DialogResult.OK; return; }
            // A release with no armed drag, such as one that followed a press elsewhere, is
            // ignored.
            if (!dragging) return;
            dragging = false;
            sel = Span(e.Location);
            // 너비나 높이가 0 이면 고른 것이 없다 — 다시 드래그한다
            if (sel.Width == 0 || sel.Height == 0) { sel = Rectangle.Empty; Invalidate(); return; }
            // Back to screen coordinates: with vs at (-1920, 0), a sel at (2020, 100) becomes a
            // Result at (100, 100).
            Result = new Rectangle(sel.X + vs.X, sel.Y + vs.Y, sel.Width, sel.Height);
            Picked = tool;
            DialogResult = DialogResult.OK;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // KeyPreview lets the form see Esc even while a bar button has focus.
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }
    }
}
