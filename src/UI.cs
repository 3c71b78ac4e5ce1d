/*
 * Static helpers shared by the forms: a DPI scale factor, plus factories for flat buttons and
 * transparent labels with consistent defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MyCapture {
    // ---------- UI 헬퍼 ----------
    internal static class UI {
        // 모니터(DPI)에 맞는 크기 비율 (최소 1)
        public static float Scale(Control c) {
            // The factor is DpiX / 96: 144 dpi gives 1.5, and 96 or lower gives 1. Any failure
            // while creating the Graphics also yields 1.
            try {
                using (Graphics g = c.CreateGraphics()) {
                    return Math.Max(1.0f, g.DpiX / 96.0f);
                }
            } catch {
                return 1.0f;
            }
        }
        public static Button Btn(string text, Color back, Color fore, int w, int h, Font f = null) {
            Button b = new Button();
            b.Text = text; b.Width = w; b.Height = h;
            b.BackColor = back; b.ForeColor = fore;
            b.FlatStyle = FlatStyle.Flat;
            // The border is the back color darkened by 0.1, so the frame follows the fill unless a
            // caller overrides it, as MainForm and SettingsForm do.
            b.FlatAppearance.BorderColor = ControlPaint.Dark(back, 0.1f);
            b.FlatAppearance.BorderSize = 1;
            // A null font falls back to App.F.
            b.Font = f ?? App.F;
            b.Cursor = Cursors.Hand;
            // Turning off visual-style coloring makes the given BackColor actually paint.
            b.UseVisualStyleBackColor = false;
            return b;
        }
        public static Label Lbl(string text, Font f, Color c, int x, int y, bool auto = true) {
            Label l = new Label();
            l.Text = text; l.Font = f; l.ForeColor = c;
            l.Left = x; l.Top = y; l.AutoSize = auto;
            // A transparent background lets the parent's color show through, such as the olive
            // header in MainForm.
            l.BackColor = Color.Transparent;
            return l;
        }
    }
}
