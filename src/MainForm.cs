/*
 * Builds the tool's small status window and hands every button and link to the shared App object,
 * which does the capturing, color picking, copying and settings work. The constructor places
 * controls at fixed pixel positions inside a header strip and a bordered body panel, and DPI
 * auto-scaling enlarges them from a 96-dpi baseline. Refresh2 reads the current border color,
 * hotkey texts and hotkey error from App and rewrites the labels. The form keeps no copy of these
 * values, so Refresh2 must run after they change. When the user closes the window it is only
 * hidden, so the same instance stays alive.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MyCapture {
    // ============================================================
    //  MainForm — 시계 옆 아이콘으로 붙는 상태 창
    // ============================================================
    internal class MainForm : Form {
        /// <summary>
        /// code shows the color code, name the color name, keys the hotkey summary and warn the
        /// hotkey problem; Refresh2 fills all four, so they are empty right after construction.
        /// </summary>
        private Label code, name, keys, warn;
        /// <summary>
        /// Swatch panel whose back color previews the current border color.
        /// </summary>
        private Panel sw;
        /// <summary>
        /// Shared application object: every click handler forwards to it, and Refresh2 reads from
        /// it.
        /// </summary>
        private readonly App app;

        public MainForm(App a) {
            app = a;
            Text = "나의 캡처 v2.0.3";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Coordinates below are written for 96 dpi. At 144 dpi, for example, the 340x168
            // client area scales by 1.5 to 510x252.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(340, 168);
            BackColor = Color.FromArgb(246, 243, 235);
            Font = App.FS;
            ShowInTaskbar = true;
            // If icon extraction fails the exception is swallowed, and the window opens with the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }

            Panel head = new Panel(); head.BackColor = App.Olive; head.Left = 0; head.Top = 0; head.Width = 340; head.Height = 34;
            Label badge = new Label(); badge.Text = "M"; badge.Font = new Font("Georgia", 12f, FontStyle.Bold);
            badge.ForeColor = Color.White; badge.BackColor = App.Orange; badge.Left = 10; badge.Top = 5;
            badge.Width = 24; badge.Height = 24; badge.TextAlign = ContentAlignment.MiddleCenter;
            head.Controls.Add(badge);
            head.Controls.Add(UI.Lbl("나의 캡처 v2.0.3", new Font("맑은 고딕", 11f, FontStyle.Bold), Color.White, 40, 7, true));
            Controls.Add(head);

            Panel body = new Panel(); body.Left = 8; body.Top = 42; body.Width = 324; body.Height = 118;
            body.BackColor = Color.FromArgb(249, 248, 242); body.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(body);

            Font nf = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            Button capture = UI.Btn("▣ 영역 지정 캡처", Color.FromArgb(248, 249, 244),
                                    Color.FromArgb(18, 100, 91), 150, 28, nf);
            capture.Left = 8; capture.Top = 8;
            capture.FlatAppearance.BorderColor = Color.FromArgb(61, 152, 148);
            Button scroll = UI.Btn("⇣ 자동 스크롤 캡처", App.Olive, Color.White, 150, 28, nf);
            scroll.Left = 164; scroll.Top = 8;
            // Both capture buttons only forward to App; the form itself never captures.
            capture.Click += (s, e) => app.Area();
            scroll.Click += (s, e) => app.Scroll();
            body.Controls.Add(capture); body.Controls.Add(scroll);

            body.Controls.Add(UI.Lbl("테두리 색", nf, Color.FromArgb(24, 96, 91), 8, 46, true));
            code = UI.Lbl("", App.FS, App.Ink, 76, 45, true);
            code.Cursor = Cursors.Hand; code.BorderStyle = BorderStyle.FixedSingle; code.BackColor = Color.White;
            sw = new Panel(); sw.Left = 150; sw.Top = 45; sw.Width = 18; sw.Height = 18;
            sw.BorderStyle = BorderStyle.FixedSingle; sw.Cursor = Cursors.Hand;
            name = UI.Lbl("", App.FS, Color.FromArgb(111, 120, 115), 174, 46, true);
            // The code label and the swatch both open the picker with this form as owner. These
            // handlers do not refresh the labels themselves.
            code.Click += (s, e) => app.PickColor(this);
            sw.Click += (s, e) => app.PickColor(this);
            body.Controls.Add(code); body.Controls.Add(sw); body.Controls.Add(name);

            LinkLabel again = new LinkLabel(); again.Text = "마지막 캡처 다시 복사"; again.Left = 8; again.Top = 72; again.AutoSize = true;
            again.Font = App.FS; again.LinkColor = Color.FromArgb(82, 109, 154);
            LinkLabel setting = new LinkLabel(); setting.Text = "설정"; setting.Left = 280; setting.Top = 72; setting.AutoSize = true;
            setting.Font = App.FS; setting.LinkColor = Color.FromArgb(82, 109, 154);
            LinkLabel bug = new LinkLabel(); bug.Text = "오류 알리기"; bug.Left = 180; bug.Top = 72; bug.AutoSize = true;
            bug.Font = App.FS; bug.LinkColor = Color.FromArgb(179, 69, 44);
            again.LinkClicked += (s, e) => app.CopyLast(true);
            setting.LinkClicked += (s, e) => app.ShowSettings(false);
            bug.LinkClicked += (s, e) => app.ReportProblem();
            body.Controls.Add(again); body.Controls.Add(setting); body.Controls.Add(bug);

            new ToolTip().SetToolTip(this, "창을 닫아도 시계 옆에서 기다립니다");

            keys = UI.Lbl("", new Font("맑은 고딕", 8.5f), Color.FromArgb(147, 157, 155), 8, 96, true);
            body.Controls.Add(keys);

            warn = UI.Lbl("", new Font("맑은 고딕", 8.5f), Color.FromArgb(179, 69, 44), 8, 146, true);
            Controls.Add(warn);

            // Only a user close is cancelled and turned into Hide. Closes with any other
            // CloseReason, such as an application exit call or a Windows shutdown, go through
            // normally.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        /// <summary>
        /// The literal "none" means no border: it is shown as a word and a white swatch instead of
        /// being parsed as a color.
        /// </summary>
        public void Refresh2() {
            string current = app.S.Color;
            code.Text = (current == "none") ? "없음" : current;
            name.Text = Colors.NameOf(current);
            sw.BackColor = (current == "none") ? Color.White : Colors.Parse(current);
            keys.Text = "◈ 영역 " + app.S.AreaKeyText + "  ·  스크롤 " + app.S.ScrollKeyText;
            warn.Text = app.HotkeyProblem;
            // Only a non-empty warning sets a size, growing the client area to 190 high; an empty
            // warning leaves the current size unchanged.
            if (warn.Text.Length > 0) ClientSize = new Size(340, 190);
        }
    }
}
