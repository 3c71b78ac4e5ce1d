/*
 * Lets the user choose a border color from a 9x10 grid, an eyedropper, a typed code or a "no
 * border" button. The candidate is held in pending until Save writes it to the settings. Every
 * input path sets pending and then calls Show2, which updates the preview, the code box and the
 * name label. Show2 also invalidates each cell, so the Paint handlers redraw the selection frame
 * around the matching cell. Closing the window any way other than Save leaves the stored color
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace MyCapture {
    // ============================================================
    //  색 팔레트 — 테두리 색 고르기 창
    // ============================================================
    internal class PaletteForm : Form {
        private readonly App app;
        /// <summary>
        /// Candidate color: either a code string or the literal "none". It starts from the saved
        /// setting and is written back only by the Save button.
        /// </summary>
        private string pending;
        private Panel big;
        private TextBox hex;
        private Label nm;
        /// <summary>
        /// Holds every grid panel so Show2 can invalidate them all when pending changes.
        /// </summary>
        private readonly List<Panel> cells = new List<Panel>();

        public PaletteForm(App a) {
            app = a;
            pending = a.S.Color;
            Text = "테두리 색 — 나의 캡처 v2.0.3";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(268, 252);
            BackColor = Color.White;
            Font = App.FS; TopMost = true; ShowInTaskbar = false;

            Controls.Add(UI.Lbl("테두리 색", App.FB, App.Ink, 8, 6, true));
            Button eye = UI.Btn("스포이트", Color.FromArgb(238, 240, 251), Color.Black, 82, 26, App.FS);
            eye.Left = 100; eye.Top = 4;
            eye.Click += (s, e) => {
                Color? c = app.Eyedrop(this);
                // When Eyedrop returns null nothing changes. A picked color is turned into a code
                // string, shown, and put on the clipboard at once.
                if (c != null) { pending = Colors.Hex(c.Value); Show2(true); TryCopy(pending); }
            };
            Controls.Add(eye);

            string[,] grid = Colors.Palette();
            ToolTip tip = new ToolTip();
            // Each cell sits at x = 8 + c*23 and y = 36 + r*17. The last one, at r=8 and c=9,
            // spans x 215–236 and y 172–187, just above the preview row at 194.
            for (int r = 0; r < 9; r++)
                for (int c = 0; c < 10; c++) {
                    string hexC = grid[r, c];
                    Panel cell = new Panel();
                    cell.Left = 8 + c * 23; cell.Top = 36 + r * 17;
                    cell.Width = 21; cell.Height = 15;
                    cell.BackColor = Colors.Parse(hexC);
                    cell.Cursor = Cursors.Hand;
                    cell.Tag = hexC;
                    cell.Paint += delegate(object s, PaintEventArgs e) {
                        Panel p = (Panel)s;
                        // Cells are matched to pending by exact string equality on their Tag. The
                        // match gets a 3-pixel blue frame inset by one pixel; every other cell
                        // gets a 1-pixel silver outline.
                        if ((string)p.Tag == pending) {
                            using (Pen pen = new Pen(Color.FromArgb(43, 94, 167), 3)) {
                                e.Graphics.DrawRectangle(pen, 1, 1, p.Width - 3, p.Height - 3);
                            }
                        } else {
                            e.Graphics.DrawRectangle(Pens.Silver, 0, 0, p.Width - 1, p.Height - 1);
                        }
                    };
                    cell.Click += delegate(object s, EventArgs e) {
                        Panel p = (Panel)s;
                        // The cell's Tag string becomes pending, and Show2(true) rewrites the code
                        // box to match.
                        pending = (string)p.Tag; Show2(true);
                    };
                    tip.SetToolTip(cell, hexC + " · " + Colors.NameOf(hexC));
                    cells.Add(cell); Controls.Add(cell);
                }
            big = new Panel(); big.Left = 8; big.Top = 194; big.Width = 22; big.Height = 22;
            big.BorderStyle = BorderStyle.FixedSingle;
            hex = new TextBox(); hex.Left = 36; hex.Top = 194; hex.Width = 76;
            hex.Font = App.FS; hex.MaxLength = 7;
            nm = UI.Lbl("", App.FS, Color.DimGray, 118, 197, true);
            hex.TextChanged += delegate(object s, EventArgs e) {
                string p = Colors.Normalize(hex.Text);
                // Typed text is used only while the box has focus, so Show2's own writes to
                // hex.Text, which also raise TextChanged, do not feed back. Show2(false) keeps the
                // text as typed. A null (unparsed) result or "none" is ignored here.
                if (p != null && p != "none" && hex.Focused) { pending = p; Show2(false); }
            };
            Controls.Add(big); Controls.Add(hex); Controls.Add(nm);
            {
                Button none = UI.Btn("테두리 없음", Color.White, Color.Black, 90, 26, App.FS);
                none.Left = 8; none.Top = 222;
                none.Click += delegate(object s, EventArgs e) { pending = "none"; Show2(true); };
                Button copy = UI.Btn("코드 복사", Color.White, Color.Black, 84, 26, App.FS);
                copy.Left = 102; copy.Top = 222;
                copy.Click += delegate(object s, EventArgs e) { if (pending != "none") TryCopy(pending); };
                Button keep = UI.Btn("저장", App.Olive, Color.White, 70, 26, App.FS);
                keep.Left = 190; keep.Top = 222;
                keep.Click += delegate(object s, EventArgs e) {
                    string p = Colors.Normalize(hex.Text);
                    // Save re-reads the box only while it still has focus, as when Enter triggers
                    // the AcceptButton from inside the box. A mouse click moves focus to the
                    // button, so pending is used as it stands.
                    if (p != null && hex.Focused) pending = p;
                    app.S.Color = pending; app.S.Save();
                    Log.W("테두리 색 " + pending);
                    Close();
                };
                Controls.Add(none); Controls.Add(copy); Controls.Add(keep);
                AcceptButton = keep;
                // Fills the preview and the code box from the saved color before the window first
                // appears.
                Show2(true);
            }
        }

        /// <summary>
        /// Clipboard.SetText can throw while another process holds the clipboard. The copy is tried
        /// up to four times, sleeping 100 ms on the UI thread after each failure, and after the
        /// fourth failure the method gives up without reporting it.
        /// </summary>
        private static void TryCopy(string t) {
            for (int i = 0; i < 4; i++) {
                try { Clipboard.SetText(t); break; }
                catch { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// setText false leaves the user's typing untouched while the preview and the name follow
        /// pending.
        /// </summary>
        private void Show2(bool setText = true) {
            big.BackColor = (pending == "none") ? Color.White : Colors.Parse(pending);
            if (setText) hex.Text = (pending == "none") ? "없음" : pending;
            nm.Text = Colors.NameOf(pending);
            foreach (Panel p in cells) p.Invalidate();
        }
    }
}
