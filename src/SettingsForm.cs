/*
 * Builds the settings dialog used both on first run and later. On first run it changes the title,
 * pre-checks both options, and hides the uninstall link and the quit button. The link, autostart
 * and hotkey choices are applied only by OK. OK passes App just the options that differ from their
 * current state, stores the hotkey set, marks the first run done and saves. It re-registers
 * hotkeys when the set changed or on first run. The border color row instead calls App.PickColor
 * right away and re-reads the setting afterward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MyCapture {
    // ============================================================
    //  설정 창 — 처음 실행이거나 [설정]으로 엽니다
    // ============================================================
    internal class SettingsForm : Form {
        public SettingsForm(App app, bool first) {
            Text = (first ? "처음 설정 — " : "설정 — ") + "나의 캡처 v2.0.3";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(470, 420);
            BackColor = App.Paper;
            Font = App.F;
            TopMost = true;
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }

            Label head = UI.Lbl(first ? "처음 실행입니다. 확인 후 [확인]을 클릭하세요." : "나의 캡처 설정",
                                App.FB, App.Ink, 14, 12, true);
            Controls.Add(head);

            CheckBox link = new CheckBox();
            link.Text = "마이ALL 첫 화면 캡처 버튼과 연결하기 (권장)"; link.Left = 16; link.Top = 46;
            // On first run both boxes start checked whatever the current state; otherwise they
            // mirror App's current link and autostart state.
            link.Width = 440; link.Checked = first || app.IsLinked(); link.Font = App.F;
            CheckBox auto = new CheckBox();
            auto.Text = "컴퓨터를 켤 때 자동으로 실행 (단축키를 늘 쓰려면 권장)"; auto.Left = 16; auto.Top = 74;
            auto.Width = 440; auto.Checked = first || app.IsAutoStart(); auto.Font = App.F;
            Controls.Add(link); Controls.Add(auto);

            Controls.Add(UI.Lbl("단축키 (영역 / 자동 스크롤)", App.F, App.Ink, 16, 108, true));
            ComboBox combo = new ComboBox();
            combo.Left = 16; combo.Top = 132; combo.Width = 330;
            combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.Font = App.F;
            combo.Items.AddRange(Settings.HotkeyNames);
            // HotkeySet must be a valid index into HotkeyNames, or this assignment throws
            // ArgumentOutOfRangeException.
            combo.SelectedIndex = app.S.HotkeySet;
            Controls.Add(combo);

            Font bf = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            // This form creates bf, so it disposes bf with itself; the App fonts are shared and
            // are left alone.
            Disposed += (s, e) => bf.Dispose();
            Controls.Add(UI.Lbl("테두리 색", bf, App.Ink, 16, 176, true));
            Label code = UI.Lbl("", App.FS, App.Ink, 96, 176, true);
            code.BorderStyle = BorderStyle.FixedSingle; code.BackColor = Color.White;
            code.Cursor = Cursors.Hand;
            Panel sw = new Panel(); sw.Left = 172; sw.Top = 176; sw.Width = 20; sw.Height = 20;
            sw.BorderStyle = BorderStyle.FixedSingle; sw.Cursor = Cursors.Hand;
            Label nm = UI.Lbl("", App.FS, Color.FromArgb(60, 70, 66), 198, 178, true);
            Button pick = UI.Btn("색 바꾸기", Color.FromArgb(234, 241, 252),
                                 Color.FromArgb(31, 79, 168), 84, 28, App.FS);
            pick.Left = 300; pick.Top = 172;
            pick.FlatAppearance.BorderColor = Color.FromArgb(143, 169, 214);
            // Reads the color from the settings on every call rather than caching it, so a call
            // after PickColor shows whatever the picker stored.
            Action show = delegate() {
                string cur = app.S.Color;
                code.Text = (cur == "none") ? "없음" : cur;
                sw.BackColor = (cur == "none") ? Color.White : Colors.Parse(cur);
                nm.Text = Colors.NameOf(cur);
            };
            // The button, the code label and the swatch share this one handler; show runs as soon
            // as PickColor returns.
            EventHandler eh = delegate(object s, EventArgs e) { app.PickColor(this); show(); };
            pick.Click += eh; code.Click += eh; sw.Click += eh;
            Controls.Add(code); Controls.Add(sw); Controls.Add(nm); Controls.Add(pick);
            show();

            LinkLabel again = new LinkLabel(); again.Text = "마지막 캡처 다시 복사"; again.Left = 16; again.Top = 214;
            again.AutoSize = true; again.Font = App.FS; again.LinkColor = Color.FromArgb(36, 87, 183);
            LinkLabel bug = new LinkLabel(); bug.Text = "오류 알리기"; bug.Left = 176; bug.Top = 214;
            bug.AutoSize = true; bug.Font = App.FS; bug.LinkColor = Color.FromArgb(179, 69, 44);
            LinkLabel pin = new LinkLabel(); pin.Text = "작업 표시줄 고정 방법"; pin.Left = 270; pin.Top = 214;
            pin.AutoSize = true; pin.Font = App.FS; pin.LinkColor = Color.FromArgb(36, 87, 183);
            again.LinkClicked += (s, e) => app.CopyLast(true);
            bug.LinkClicked += (s, e) => app.ReportProblem();
            // Recreates the shortcuts, logs the count that EnsureShortcuts returns, then shows the
            // pinning guide.
            pin.LinkClicked += (s, e) => { int w = Shell.EnsureShortcuts(System.Windows.Forms.Application.ExecutablePath, true);
                                             Log.W("고정 방법 · 바로가기 " + w + "개 다시 만듦"); app.PinGuide(true); };
            Controls.Add(again); Controls.Add(bug); Controls.Add(pin);
            LinkLabel gone = new LinkLabel(); gone.Text = "나의 캡처 지우기"; gone.Left = 16; gone.Top = 338;
            gone.AutoSize = true; gone.Font = App.FS; gone.LinkColor = Color.FromArgb(192, 57, 43);
            gone.LinkClicked += (s, e) => app.Uninstall(this);
            Controls.Add(gone);
            // 처음 설정 중에는 삭제 버튼을 숨깁니다
            gone.Visible = !first;
            Controls.Add(UI.Lbl("캡처는 파일로 저장하지 않고 클립보드에만 복사됩니다 (붙여넣기: Ctrl+V).\n" +
                    "영역 캡처 위쪽 단추 줄: [영역 캡처] [색 추출] [텍스트 복사].\n자동 스크롤은 긴 그림 한 장으로 복사합니다.\n" +
                    "멈추려면 Esc 또는 진행 창의 [여기서 멈추고 복사].",
                App.FS, Color.FromArgb(60, 70, 66), 16, 246, true));

            Button ok = UI.Btn("확인", App.Olive, Color.White, 110, 36, App.FB);
            ok.Left = 230; ok.Top = 370;
            Button kill = UI.Btn("나의 캡처 끝내기", Color.White, Color.FromArgb(179, 69, 44), 130, 36, App.FS);
            kill.Left = 16; kill.Top = 370; kill.Visible = !first;
            Button cancel = UI.Btn("닫기", Color.White, App.Ink, 100, 36, App.F);
            cancel.Left = 350; cancel.Top = 370;
            ok.Click += delegate(object s, EventArgs e) {
                // Only changed options reach App, so unchanged ones trigger no work.
                if (link.Checked != app.IsLinked()) app.SetLinked(link.Checked);
                if (auto.Checked != app.IsAutoStart()) app.SetAutoStart(auto.Checked);
                // redo must be computed before HotkeySet is overwritten on the next line; in the
                // other order it would always be false.
                bool redo = (combo.SelectedIndex != app.S.HotkeySet);
                app.S.HotkeySet = combo.SelectedIndex;
                app.S.FirstRunDone = true; app.S.Save();
                // On first run the keys are registered even when the set is unchanged.
                if (redo || first) app.RegisterKeys();
                Close();
            };
            cancel.Click += delegate(object s, EventArgs e) {
                // On first run FirstRunDone is still set and saved, even though the other choices
                // are dropped.
                if (first) { app.S.FirstRunDone = true; app.S.Save(); }
                Close();
            };
            // The dialog hides before App.Quit runs.
            kill.Click += delegate(object s, EventArgs e) { Hide(); app.Quit(); };
            Controls.Add(ok); Controls.Add(cancel); Controls.Add(kill);
            AcceptButton = ok;
        }
    }
}
