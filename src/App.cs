/*
 * Runs a capture tool that lives in the notification area, with area capture, colour picking, text
 * reading and automatic scroll capture. The constructor first recycles an executable left from an
 * earlier uninstall and repairs registry entries. It then builds the main window, the hidden
 * receiver window that gets hotkeys and forwarded commands, the tray menu, the hotkeys and the
 * shortcuts, and finally queues the start-up command with BeginInvoke. Area, Scroll and Eyedrop
 * all hide the main window, grab the whole virtual screen and show a SelectForm over that picture.
 * The shared busy flag stops captures from overlapping, and Last keeps the newest image so it can
 * be copied again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace MyCapture {
    /// <summary>
    /// Application context that owns the tray icon, the main window and the receiver window, and
    /// every capture action the tray menu, hotkeys and command-line arguments can start.
    /// </summary>
    internal class App : ApplicationContext {
        /// <summary>
        /// Shared fonts and colours that other forms read as static fields, so all windows use the
        /// same look.
        /// </summary>
        public static readonly Font F = new Font("맑은 고딕", 11);
        public static readonly Font FB = new Font("맑은 고딕", 12, FontStyle.Bold);
        public static readonly Font FS = new Font("맑은 고딕", 9.5f);
        public static readonly Font FT = new Font("맑은 고딕", 16, FontStyle.Bold);
        public static readonly Color Olive = Color.FromArgb(0x69, 0x7a, 0x60);
        public static readonly Color Orange = Color.FromArgb(0xd9, 0x68, 0x2b);
        public static readonly Color Paper = Color.FromArgb(0xf9, 0xf8, 0xf2);
        public static readonly Color Ink = Color.FromArgb(0x19, 0x30, 0x2a);

        /// <summary>
        /// Settings loaded once at start-up; methods below change fields and call Save straight
        /// away, so each change reaches disk immediately.
        /// </summary>
        public Settings S;
        /// <summary>
        /// Hidden window whose Handle owns the hotkey registrations and which raises the Hotkey and
        /// Command callbacks.
        /// </summary>
        Receiver rx;
        NotifyIcon tray;
        public MainForm Main;
        /// <summary>
        /// Set by Area and Scroll while a capture runs, so a second hotkey press or menu click
        /// during a capture returns at once.
        /// </summary>
        bool busy;
        /// <summary>
        /// Both registry paths are under HKEY_CURRENT_USER, so no administrator rights are needed
        /// to write them.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "RalmeLor_MyCapture";
        const string ProtocolKey = @"Software\Classes\myallcap";
        /// <summary>
        /// Full path of the running executable; registry values and sibling files are compared
        /// against it without regard to case.
        /// </summary>
        string exe;

        /// <summary>
        /// Empty when both hotkeys registered; otherwise the text shown in the balloon and by the
        /// main window.
        /// </summary>
        public string HotkeyProblem = "";
        /// <summary>
        /// Owned by App: Remember disposes the previous bitmap whenever a new one replaces it.
        /// </summary>
        public Bitmap Last;            // 마지막 캡처 (다시 복사용)
        public string LastInfo = "";   // 마지막 캡처 설명
        public string LastJob = "";    // 마지막 캡처가 이어 붙이기로 끝난 이유·장수 (오류 알리기용)

        /// <summary>
        /// Start-up order matters: settings must be loaded before links are repaired, and Main's
        /// handle must exist before any BeginInvoke call below.
        /// </summary>
        public App(string[] args) {
            exe = Application.ExecutablePath;
            S = Settings.Load();

            // 방금 업데이트했다면 옛 판을 휴지통으로 보낸다. (이 파일은 창이 뜬 뒤 실행 중이 아니게 되어야 하므로 시작 때)
            try {
                // Uninstall stores the running executable's path in Leftover. On a later start
                // from a different path, that file is recycled and the mark is cleared. If the
                // same file is started again, the mark stays.
                if (!string.IsNullOrEmpty(S.Leftover) && !string.Equals(S.Leftover, exe, StringComparison.OrdinalIgnoreCase)) {
                    if (File.Exists(S.Leftover)) Shell.ToRecycleBin(S.Leftover);
                    S.Leftover = ""; S.Save();
                }
            } catch { }
            FixLinks();              // 옛 판이 남긴 연결·자동 실행을 새 판으로 고친다
            CleanOlderSiblings();    // 같은 폴더의 옛 판 실행 파일을 처음부터 같이 정리한다

            Log.W("시작 나의 캡처 v2.0.3 DPI=" + Native.DpiMode + " 인수=" + string.Join(" ", args));
            Log.W("단계 1 창 만들기"); Main = new MainForm(this);
            // Reading Handle forces the window handle to be created even though the form is not
            // shown yet, which BeginInvoke needs.
            Log.W("단계 2 창 손잡이"); IntPtr h = Main.Handle;
            Log.W("단계 3 받는 창");
            rx = new Receiver();
            // Ids 1 and 2 match the registrations in RegisterKeys; Scroll temporarily swaps this
            // handler to catch id 3 (Esc).
            rx.Hotkey = (id) => Main.BeginInvoke(new Action(() => {
                if (id == 1) Area(); else if (id == 2) Scroll();
            }));
            // Command strings are queued onto the main window's message loop and treated exactly
            // like start-up arguments.
            rx.Command = (s) => Main.BeginInvoke(new Action(() => Handle(s)));

            Log.W("단계 4 시계 옆 아이콘");
            tray = new NotifyIcon { Text = "나의 캡처 v2.0.3 (시계 옆에서 대기 중)", Visible = true };
            // Falls back to the generic system application icon if the executable's icon cannot be
            // read.
            try { tray.Icon = Icon.ExtractAssociatedIcon(exe); } catch { tray.Icon = SystemIcons.Application; }
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Font = F;
            cm.Items.Add("▣ 영역 캡처 (색 추출·텍스트 복사)", null, (s, e) => Area());
            cm.Items.Add("⇣ 스크롤 캡처", null, (s, e) => Scroll());
            cm.Items.Add("테두리 색 선택", null, (s, e) => PickColor(null));
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("나의 캡처 창 열기", null, (s, e) => ShowMain());
            cm.Items.Add("마지막 캡처 다시 복사", null, (s, e) => CopyLast(true));
            cm.Items.Add("오류 알리기 (기록 글자 복사)", null, (s, e) => ReportProblem());
            cm.Items.Add("나의 캡처 지우기", null, (s, e) => Uninstall(null));
            cm.Items.Add("⚙ 설정 (테두리 색·단축키·지우기)", null, (s, e) => ShowSettings(false));
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("나의 캡처 끝내기", null, (s, e) => Quit());
            tray.ContextMenuStrip = cm;
            // Left click opens the main window; right click shows the context menu built above.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };

            Log.W("단계 5 단축키");
            RegisterKeys();

            // LinksMade is only set once desktop shortcuts are found, so if creating them fails,
            // the first-time path is tried again on the next start.
            bool firstV2 = !S.LinksMade;
            try {
                int made = Shell.EnsureShortcuts(exe, firstV2); Shell.SetJumpLists(exe);
                if (firstV2 && Shell.DesktopLinksExist()) { S.LinksMade = true; S.Save(); }
                Log.W("바로가기 " + made + "개 새로 만듦");
            }
            catch (Exception ex) { Log.W("바로가기 오류 " + ex.Message); }

            Log.W("단계 6 준비 끝");
            string first = string.Join(" ", args);
            // On the very first run the settings dialog comes first, and only an immediate-capture
            // argument is carried out after it. On later runs an empty argument list means
            // "--show", and the pin guide is skipped when the user asked for an immediate capture.
            if (!S.FirstRunDone) {
                Main.BeginInvoke(new Action(() => {
                    ShowSettings(true);
                    if (firstV2 && Shell.DesktopLinksExist()) PinGuide(false);
                    if (IsAction(first)) Handle(first);
                }));
            } else {
                Main.BeginInvoke(new Action(() => {
                    if (firstV2 && !IsAction(first)) PinGuide(false);
                    Handle(first.Length == 0 ? "--show" : first);
                }));
            }
        }

        // ---------------- 단축키 ----------------
        public void RegisterKeys() {
            // Both ids are released first, so registering again after a settings change does not
            // fail against this program's own earlier registration.
            Native.UnregisterHotKey(rx.Handle, 1);
            Native.UnregisterHotKey(rx.Handle, 2);
            // HotkeySet picks a pair of virtual-key codes: index 0 for area capture, index 1 for
            // scroll capture.
            uint[] vks = Settings.HotkeyVk[S.HotkeySet];
            uint mods = 0x4006;   // MOD_NOREPEAT | MOD_SHIFT | MOD_CONTROL
            List<string> failed = new List<string>();
            if (!Native.RegisterHotKey(rx.Handle, 1, mods, vks[0])) failed.Add(S.AreaKeyText);
            if (!Native.RegisterHotKey(rx.Handle, 2, mods, vks[1])) failed.Add(S.ScrollKeyText);
            // Each failing key is listed separately; for example, if only the scroll key is taken,
            // the message names only ScrollKeyText.
            if (failed.Count == 0) HotkeyProblem = "";
            else HotkeyProblem = string.Join(", ", failed) + " 단축키를 다른 프로그램이 쓰고 있습니다. [설정]에서 다른 단축키를 선택하세요.";
            if (failed.Count > 0) { Log.W("단축키 실패 " + string.Join(",", failed)); tray.ShowBalloonTip(6000, "나의 캡처 v2.0.3", HotkeyProblem, ToolTipIcon.Warning); }
            // Lets the main window show the new key texts or the current HotkeyProblem.
            if (Main != null) Main.Refresh2();
        }

        /// <summary>
        /// Dispatches a command-line argument or a forwarded URL. URL commands run after 350 ms;
        /// "--area", "--scroll" and unknown arguments run after 180 ms; "--tray" does nothing and
        /// leaves the program waiting in the tray.
        /// </summary>
        void Handle(string cmd) {
            Log.W("명령 " + cmd);
            // Whitespace is trimmed before the quotes, because the registered command passes the
            // URL wrapped in quotes.
            string c = (cmd ?? "").Trim().Trim('"');
            if (c.StartsWith(AppInfo.Scheme + ":", StringComparison.OrdinalIgnoreCase)) {
                string rest = c.Substring(AppInfo.Scheme.Length + 1).TrimStart('/');
                string kind = rest.Split('/', '?')[0].ToLowerInvariant();
                // DRAMERIX 붙임판에서 색까지 골라 주면 (myallcap://area?color=c8ffcd) 바로 그 색으로 캡처한다.
                int css = rest.IndexOf("color=", StringComparison.OrdinalIgnoreCase);
                // The value runs from just after "color=" up to the next '&'. It is URL-unescaped
                // and normalised, and it is stored only when Normalize accepts it and it differs
                // from the current colour.
                if (css >= 0) {
                    string raw = rest.Substring(css + 6);
                    int amp = raw.IndexOf('&'); if (amp >= 0) raw = raw.Substring(0, amp);
                    string val = Colors.Normalize(Uri.UnescapeDataString(raw));
                    if (val != null && val != S.Color) { S.Color = val; S.Save(); Main.Refresh2(); }
                }
                // A WinForms timer ticks on the UI thread; it stops and disposes itself on the
                // first tick, so it fires once. An unknown kind falls back to area capture.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 350 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose();
                    if (kind == "scroll") Scroll(); else if (kind == "color") PickColor(null); else if (kind == "area") Area(); else if (kind == "main") ShowMain(); else Area(); };
                t.Start();
            } else if (c == "--tray") { }
            else if (c == "--area") Later(() => Area());
            else if (c == "--scroll") Later(() => Scroll());
            else if (c == "--settings") ShowSettings(false);
            else if (c == "--copylast") CopyLast(true);
            else if (c == "--main" || c == "--show") ShowMain();
            else { Later(() => Area()); }   // 모르는 인수 = 캡처
        }
        // 바로 캡처하라는 명령(--area·--scroll)인가
        static bool IsAction(string c) { c = (c ?? "").Trim(); return c == "--area" || c == "--scroll"; }
        /// <summary>
        /// Same one-shot timer pattern with a 180 ms delay before the action runs.
        /// </summary>
        void Later(Action a) { System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 180 }; t.Tick += (s, e) => { t.Stop(); t.Dispose(); a(); }; t.Start(); }

        // 바탕화면 바로가기 아이콘 두 개를 작업 표시줄에 고정하라고 안내한다.
        public void PinGuide(bool always) {
            string msg =
                "나의 캡처 아이콘 두 개를 바탕화면에 만들었습니다.\n\n" +
                "  ▣ 나의 캡처 영역 : 클릭하면 바로 영역을 선택합니다 (색 추출·텍스트 복사도 여기서)\n" +
                "  ⇣ 나의 캡처 스크롤 : 클릭하면 바로 스크롤 캡처를 시작합니다\n\n" +
                "작업 표시줄에 고정하는 방법 (아이콘마다 한 번씩)\n" +
                "  1. 바탕화면의 [나의 캡처 영역] 아이콘을 오른쪽 마우스로 클릭합니다.\n" +
                "  2. [추가 옵션 표시]가 보이면 클릭합니다.\n" +
                "  3. [작업 표시줄에 고정]을 클릭합니다.\n" +
                "  4. [나의 캡처 스크롤] 아이콘도 1~3처럼 합니다.\n\n" +
                "고정한 아이콘을 오른쪽 마우스로 클릭하면 [설정]이 있습니다.\n" +
                "단축키 " + S.AreaKeyText + " · " + S.ScrollKeyText + " 도 그대로 됩니다.";
            MessageBox.Show(msg, "나의 캡처 v2.0.3", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- 창 ----------------
        public void ShowMain() {
            // Restores a minimised window and brings it to the front before refreshing its
            // contents.
            Main.Show(); Main.WindowState = FormWindowState.Normal; Main.Activate(); Main.Refresh2();
        }

        /// <summary>
        /// The virtual screen spans all monitors and can start at negative coordinates; pixel (0,0)
        /// of the bitmap is screen point (vs.X, vs.Y).
        /// </summary>
        Bitmap GrabAll(out Rectangle vs) {
            vs = Native.VirtualScreen();
            return Native.Grab(vs);
        }

        // ---------------- 영역 캡처 ----------------
        public void Area() {
            // Re-entry guard; the finally block below clears busy on every path once the try is
            // entered, including cancel and early returns.
            if (busy) return;
            busy = true;
            bool wasVisible = Main.Visible;
            if (wasVisible) Main.Hide();
            try {
                // Waits longer when the main window was just hidden so it is gone from the screen
                // before the grab, and DoEvents lets the desktop repaint.
                Thread.Sleep(wasVisible ? 220 : 60);
                Application.DoEvents();
                Rectangle vs;
                using (Bitmap shot = GrabAll(out vs)) {
                    using (SelectForm sf = new SelectForm(shot, vs, SelectForm.Mode.Area)) {
                        if (sf.ShowDialog() != DialogResult.OK) return;
                        // 색 추출은 사각형이 필요 없는 도구라 여기서 끝낸다.
                        if (sf.Picked == SelectForm.Tool.Color) { CopyColor(sf.PickedColor); return; }
                        Rectangle r = sf.Result;
                        // Converts screen coordinates to bitmap coordinates: with vs.X = -1920 and
                        // r.X = -1800, crop.X becomes 120.
                        Rectangle crop = new Rectangle(r.X - vs.X, r.Y - vs.Y, r.Width, r.Height);
                        if (sf.Picked == SelectForm.Tool.Text) {
                            using (Bitmap part = shot.Clone(crop, PixelFormat.Format32bppRgb)) CopyText(part);
                            return;
                        }
                        using (Bitmap part = shot.Clone(crop, PixelFormat.Format32bppRgb)) {
                            // The bordered image is not disposed here, because Remember hands it
                            // to Last, which owns it from then on.
                            Bitmap img = Saver.WithBorder(part, S.Color);   // 고른 색으로 테두리를 둘러 바로 클립보드에 넣는다
                            Remember(img, "영역 " + r.Width + " × " + r.Height);
                            bool copied = CopyImage(img);
                            Log.W("영역 복사 " + (copied ? "성공" : "실패") + " " + r.Width + "x" + r.Height + " 위치 " + r.X + "," + r.Y);
                            if (copied) Toast.Show("✔ 클립보드에 복사했습니다  (" + r.Width + " × " + r.Height + ")", "붙여넣을 곳에서 Ctrl+V");
                            else MessageBox.Show("클립보드에 복사하지 못했습니다. 시계 옆 나의 캡처 아이콘 → [마지막 캡처 다시 복사]를 클릭해 보세요.", "나의 캡처 v2.0.3");
                        }
                    }
                }
            } catch (Exception e) { Log.W("영역 오류 " + e); MessageBox.Show("캡처하지 못했습니다: " + e.Message, "나의 캡처 v2.0.3"); }
            finally { busy = false; if (wasVisible) ShowMain(); }
        }

        // 색 번호·글자를 클립보드에 넣는다. 클립보드가 잠겨 있으면 몇 번 다시 해 본다.
        static bool CopyString(string t) {
            // Up to six attempts with a 100 ms pause after each failure; each SetDataObject call
            // also retries three times 120 ms apart, and copy=true keeps the text after the
            // program exits.
            for (int i = 0; i < 6; i++) {
                try {
                    DataObject d = new DataObject(DataFormats.UnicodeText, t);
                    System.Windows.Forms.Clipboard.SetDataObject(d, true, 3, 120); return true;
                } catch { Thread.Sleep(100); }
            }
            return false;
        }

        /// <summary>
        /// Copies the hex text; the toast also shows the colour's name and a swatch in that colour.
        /// </summary>
        void CopyColor(Color c) {
            string hex = Colors.Hex(c);
            string name = Colors.NameOf(hex);
            bool ok = CopyString(hex);
            Log.W("색 추출 " + hex + " " + (ok ? "복사함" : "복사 실패"));
            if (ok) Toast.Show("✔ 색 번호를 복사했습니다  " + hex, name + " · 붙여넣을 곳에서 Ctrl+V", null, c);
            else MessageBox.Show("색 번호를 복사하지 못했습니다. 다시 해 보세요.", "나의 캡처 v2.0.3");
        }

        void CopyText(Bitmap crop) {
            // Reading runs on the UI thread after the "reading" toast is shown; Read returns a
            // result whose Error is null on success.
            if (!OcrText.Available) { MessageBox.Show("이 판에는 글자 읽기가 들어 있지 않습니다.", "나의 캡처 v2.0.3"); return; }
            Toast.Show("글자 읽는 중…", "잠시만 기다려 주세요");
            OcrText.Result r = OcrText.Read(crop);
            // 한국어 글자 읽기가 설치되어 있지 않다.
            if (r.Error == "NOLANG") {
                MessageBox.Show(
                    "윈도우에 한국어 글자 읽기(광학 문자 인식)가 설치되어 있지 않습니다.\n\n" +
                    "설치 방법\n" +
                    "  1. 시작 → 설정 → 시간 및 언어 → 언어 및 지역\n" +
                    "  2. 한국어 오른쪽 [···] → [언어 옵션]\n" +
                    "  3. 「광학 문자 인식」 [다운로드]\n\n" +
                    "설치가 끝나면 다시 [📝 텍스트 복사]를 해 보세요.",
                    "나의 캡처 v2.0.3", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return; }
            if (r.Error != null) { MessageBox.Show("글자를 읽지 못했습니다: " + r.Error, "나의 캡처 v2.0.3"); return; }
            // JoinLines is the choice made in the selection window; when true the lines are joined
            // into one.
            bool join = SelectForm.JoinLines;
            string txt = OcrText.Join(r, join);
            Log.W("텍스트 복사 " + r.Lines.Count + "줄 " + txt.Length + "글자 언어=" + r.Lang + " 한줄로=" + join);
            if (txt.Length == 0) { Toast.Show("글자를 찾지 못했습니다", "글자가 있는 곳을 조금 넓게 선택해 보세요"); return; }
            if (!CopyString(txt)) { MessageBox.Show("글자를 복사하지 못했습니다. 다시 해 보세요.", "나의 캡처 v2.0.3"); return; }
            // Builds a one-line preview: line breaks become a marker, and text longer than 34
            // characters is cut to 34 plus an ellipsis.
            string shown = txt.Replace("\r\n", " ⏎ ");
            if (shown.Length > 34) shown = shown.Substring(0, 34) + "…";
            string info = "✔ 글자를 복사했습니다  (" + (join ? "한 줄로 · " : r.Lines.Count + "줄 · ") + txt.Length + "글자)";
            Toast.Show(info, "「" + shown + "」 · Ctrl+V");
        }

        // 몇 번 다시 해 보고, 그래도 안 되면 다른 방식으로 한 번 더 넣는다.
        public static bool CopyImage(Image img) {
            // Each attempt offers both the Bitmap format and a PNG stream, so a pasting program
            // can read whichever format it supports. Four attempts are made 150 ms apart, then
            // Clipboard.SetImage is tried once as a last resort.
            for (int i = 0; i < 4; i++) {
                try {
                    DataObject data = new DataObject();
                    data.SetData(DataFormats.Bitmap, true, img);
                    MemoryStream ms = new MemoryStream();
                    img.Save(ms, ImageFormat.Png);
                    data.SetData("PNG", false, ms);
                    Clipboard.SetDataObject(data, true, 3, 150);
                    return true;
                } catch (Exception e) { Log.W("복사 다시 시도 " + e.Message); Thread.Sleep(150); }
            }
            try { Clipboard.SetImage(img); return true; } catch { }
            return false;
        }

        // ---------------- 오류 알리기 ----------------
        public void ReportProblem() {
            // Builds a plain-text report of Windows version, scaling, DPI mode, monitor count, the
            // last capture's description and job summary, and up to 400 lines of the last scroll
            // log.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[나의 캡처 오류 알림] 나의 캡처 v2.0.3 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("※ 이 글에는 캡처 그림·개인 파일이 들어 있지 않습니다. 어떤 사이트에서 무엇이 틀렸는지 한 줄 적어 보내 주세요.");
            sb.AppendLine("Windows: " + Native.WindowsName() + " · 화면 배율 " + Native.ScalePercent() + "% · DPI " + Native.DpiMode + " · 모니터 " + Screen.AllScreens.Length + "대");
            sb.AppendLine("마지막 캡처: " + (LastInfo ?? "") + " · " + LastJob);
            sb.AppendLine("--- 마지막 스크롤 캡처 기록 ---");
            foreach (string line in Log.LastScroll(400)) sb.AppendLine(line);
            bool ok = false;
            // Replaces whatever is on the clipboard, which is why the message below tells the user
            // how to get the image back.
            for (int i = 0; i < 5 && !ok; i++) { try { Clipboard.SetText(sb.ToString()); ok = true; } catch { Thread.Sleep(80); } }
            Log.W("오류 알리기 " + (ok ? "복사함" : "복사 실패"));
            if (ok) MessageBox.Show("오류 기록(글자)을 복사했습니다.\n\n메일·카톡 등에 Ctrl+V 로 붙여 넣어 DRAMERIX 운영자에게 보내 주세요.\n캡처 그림은 들어가지 않습니다.\n\n※ 클립보드의 캡처 그림 대신 이 글이 들어갔습니다.\n   그림이 다시 필요하면 [마지막 캡처 다시 복사]를 누르세요.", "나의 캡처 v2.0.3", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show("복사하지 못했습니다. 잠시 뒤 다시 클릭해 주세요.", "나의 캡처 v2.0.3");
        }

        /// <summary>
        /// Disposes the old image unless it is the very object being stored, so passing Last again
        /// does not dispose the image being kept.
        /// </summary>
        public void Remember(Bitmap img, string info) {
            if (Last != null && !ReferenceEquals(Last, img)) Last.Dispose();
            Last = img; LastInfo = info;
        }

        /// <summary>
        /// With tell false the copy happens silently and only the return of CopyImage is ignored.
        /// </summary>
        public void CopyLast(bool tell) {
            if (Last == null) { MessageBox.Show("아직 캡처한 것이 없습니다. (나의 캡처를 끄면 기억도 지워집니다)", "나의 캡처 v2.0.3"); return; }
            bool ok = CopyImage(Last);
            if (tell) {
                if (ok) Toast.Show("✔ 마지막 캡처를 다시 복사했습니다", LastInfo + " · Ctrl+V");
                else MessageBox.Show("클립보드에 복사하지 못했습니다.", "나의 캡처 v2.0.3");
            }
        }

        // ---------------- 자동 스크롤 캡처 ----------------
        public void Scroll() {
            if (busy) return;
            busy = true;
            bool wasVisible = Main.Visible;
            if (wasVisible) Main.Hide();
            Rectangle region;
            try {
                Thread.Sleep(wasVisible ? 220 : 60);
                Application.DoEvents();
                Rectangle vs;
                using (Bitmap shot = GrabAll(out vs))
                using (SelectForm sf = new SelectForm(shot, vs, SelectForm.Mode.Scroll)) {
                    if (sf.ShowDialog() != DialogResult.OK) { busy = false; if (wasVisible) ShowMain(); return; }
                    region = sf.Result;
                }
            } catch (Exception e) { busy = false; Log.W("스크롤 고르기 오류 " + e); MessageBox.Show("범위를 고르지 못했습니다: " + e.Message, "나의 캡처 v2.0.3"); return; }

            // Regions smaller than 60 pixels in either direction are rejected before any job
            // starts.
            if (region.Height < 60 || region.Width < 60) { busy = false; MessageBox.Show("범위가 너무 작습니다. 가로·세로 60픽셀 이상으로 골라 주세요.", "나의 캡처 v2.0.3"); if (wasVisible) ShowMain(); return; }

            ScrollJob job = new ScrollJob(region, S.Color);
            ProgressForm pf = new ProgressForm(job, region);
            // Gives the job the progress window's screen rectangle while the job runs.
            job.PauseArea = () => pf.ScreenBox;
            // Progress arrives on the worker thread and is marshalled to the form; exceptions from
            // BeginInvoke, such as when the form is already closed, are ignored.
            job.OnProgress = (p, h, m, z) => { try { pf.BeginInvoke(new Action(() => pf.Update2(p, h, m))); } catch { } };
            // Esc 를 누르면 찍은 데까지 저장하고 멈춘다
            bool escRegistered = Native.RegisterHotKey(rx.Handle, 3, 0x4000, 0x1B);   // MOD_NOREPEAT, VK_ESCAPE
            // The area and scroll hotkeys are ignored while the job runs, because the handler is
            // replaced; the saved handler is restored after the job.
            Action<int> oldHotkey = rx.Hotkey;
            rx.Hotkey = (id) => { if (id == 3) job.StopSave = true; };
            bool diag = Diag.On;
            string diagDir = null;
            // In diagnostic mode a Recorder captures screen positions first. If any were recorded
            // and the user did not cancel, the job is run against a Replay of that folder, with
            // recording delays scaled to zero and the mouse unused.
            Thread th = new Thread(delegate () {
                if (diag) {
                    Recorder rec = new Recorder(region);
                    rec.StopIf = () => job.StopSave || job.Cancel;
                    rec.OnProgress = (n) => job.OnProgress(n, 0, 1, 0);
                    rec.Run();
                    diagDir = rec.Dir;
                    if (!job.Cancel && rec.Positions > 0) {
                        Replay rp = new Replay(rec.Dir);
                        job.StopSave = false;        // 집전기의 「문서 끝」이 이어받기에 새지 않게 돌린다
                        job.GrabFn = rp.Grab; job.WheelFn = rp.Wheel; job.UseMouse = false; job.SleepScale = 0;
                        job.ExtendBottom = rp.RR.Bottom;   // 녹화 때 넓힌 창 아래 끝까지
                        job.Notice = "진단 모드: 화면 " + rec.Positions + "곳을 _진단 폴더에 저장했습니다.";
                        job.Run();
                    }
                } else job.Run();
                // The worker marks Done before closing the progress form from the UI thread, which
                // ends ShowDialog below.
                try { pf.BeginInvoke(new Action(() => { pf.Done = true; pf.Close(); })); } catch { }
            }) { IsBackground = true };
            // The thread starts only after the form is shown, so its handle exists for the
            // BeginInvoke calls from the worker.
            pf.Shown += (s, e) => th.Start();
            pf.ShowDialog();
            // Waits at most five seconds; the thread is a background thread, so it cannot keep the
            // process alive.
            th.Join(5000);
            pf.Dispose();
            if (escRegistered) Native.UnregisterHotKey(rx.Handle, 3);
            rx.Hotkey = oldHotkey;
            busy = false;
            bool copied = false, existed = false;
            // Ownership of the result moves to Last, and job.Result is cleared so the image has a
            // single owner.
            if (job.Result != null && !job.Cancel) {
                existed = true;
                Remember(job.Result, "화면 " + job.Pages + "번을 이어 붙인 긴 그림 1장 (" + job.Result.Width + " × " + job.Result.Height + ")");
                job.Result = null;
                copied = CopyImage(Last);
                Log.W("스크롤 복사 " + (copied ? "성공" : "실패"));
            }
            // This summary is what ReportProblem includes as the last job's pages, warnings,
            // timeouts and end reason.
            LastJob = "장수=" + job.Pages + " 경고=" + job.Warnings + " 기다림시간다됨=" + job.WaitTimeouts + " 나타나는칸=" + job.Settled + " 이유=" + job.EndReason + (job.Error != null ? " 오류=" + job.Error : "");
            // Four outcomes: cancelled with nothing copied; copied, with a warning line if any
            // seams may be off; an image was made but copying failed; or no image, shown with the
            // error and the end reason.
            if (job.Cancel) Toast.Show("자동 스크롤 캡처를 취소했습니다", "클립보드에 복사하지 않았습니다");
            else if (copied) {
                string warn = job.Warnings > 0 ? "⚠ " + job.Warnings + "곳이 어긋났을 수 있습니다 — 붙여 넣은 뒤 살펴보세요" : null;
                Toast.Show("✔ 클립보드에 복사했습니다 (그림 1장 · " + Last.Width + " × " + Last.Height + ")", "붙여넣을 곳에서 Ctrl+V" + (job.VideoFrames > 0 ? " · 동영상은 흰 칸" : ""), job.Notice ?? warn, null);
            }
            else if (existed) MessageBox.Show("클립보드에 복사하지 못했습니다.\n시계 옆 나의 캡처 아이콘 → [마지막 캡처 다시 복사]를 클릭해 보세요.", "나의 캡처 v2.0.3");
            else MessageBox.Show("스크롤 캡처를 하지 못했습니다." +
                (job.Error != null ? "\n\n오류: " + job.Error : "") + (!string.IsNullOrEmpty(job.EndReason) ? "\n끝난 이유: " + job.EndReason : "") + "\n\n자주 그러면 시계 옆 나의 캡처 아이콘 → [오류 알리기]를 클릭해 주세요.", "나의 캡처 v2.0.3");
            if (wasVisible) ShowMain();
        }

        /// <summary>
        /// The palette dialog changes settings through this App, so the main window is refreshed
        /// after it closes.
        /// </summary>
        public void PickColor(Form owner) {
            using (PaletteForm pf = new PaletteForm(this)) { pf.ShowDialog(owner); }
            Main.Refresh2();
        }

        // 화면 어디든 클릭한 곳의 색을 돌려 준다. 고르는 동안 창들은 투명하게 숨긴다.
        public Color? Eyedrop(Form hideMe) {
            double o1 = hideMe != null ? hideMe.Opacity : 1;
            double o2 = Main.Opacity;
            if (hideMe != null) hideMe.Opacity = 0;
            if (Main.Visible) Main.Opacity = 0;
            try {
                Application.DoEvents();
                Thread.Sleep(220);
                Application.DoEvents();
                Rectangle vs;
                using (Bitmap shot = GrabAll(out vs)) {
                    using (SelectForm sf = new SelectForm(shot, vs, SelectForm.Mode.Eyedrop)) {
                        if (sf.ShowDialog() == DialogResult.OK) return sf.PickedColor;
                    }
                }
            } finally {
                if (hideMe != null) { hideMe.Opacity = o1; hideMe.Activate(); }
                Main.Opacity = o2;
            }
            return null;
        }

        // 파일이 있으면 그 파일을 골라 둔 채 폴더를 열고, 없으면 다운로드 폴더를 연다
        public static void OpenDownloads(string select) {
            try {
                if (select != null && File.Exists(select)) Process.Start("explorer.exe", "/select,\"" + select + "\"");
                else Process.Start("explorer.exe", "\"" + Native.DownloadsFolder() + "\"");
            } catch (Exception e) { MessageBox.Show(e.Message, "나의 캡처 v2.0.3"); }
        }

        // ---------------- DRAMERIX 버튼 연결 ----------------
        public bool IsLinked() {
            // Counts as linked only if the open command contains this executable's path; a command
            // pointing at another copy returns false.
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command")) {
                    string v = (k == null) ? null : k.GetValue("") as string;
                    return v != null && v.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch { return false; }
        }
        /// <summary>
        /// Writes the URL-protocol keys under the user's Classes tree; the command passes the URL
        /// as a quoted %1, which arrives later as an argument for Handle. Turning it off deletes
        /// the whole tree without throwing if it is missing.
        /// </summary>
        public void SetLinked(bool on) {
            try {
                if (!on) { Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false); return; }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProtocolKey)) {
                    k.SetValue("", "URL:나의 캡처");
                    k.SetValue("URL Protocol", "");
                    using (RegistryKey ic = k.CreateSubKey("DefaultIcon")) { ic.SetValue("", "\"" + exe + "\",0"); }
                    using (RegistryKey cmd = k.CreateSubKey(@"shell\open\command")) { cmd.SetValue("", "\"" + exe + "\" \"%1\""); }
                }
                Log.W("DRAMERIX 버튼 연결 등록 " + exe);
            } catch (Exception e) { Log.W("연결 등록 실패 " + e.Message); MessageBox.Show("DRAMERIX 버튼 연결을 하지 못했습니다: " + e.Message, "나의 캡처 v2.0.3"); }
        }
        // 옛 판이 남긴 연결·자동 실행을 이 판으로 고친다
        void FixLinks() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProtocolKey, true)) {
                    string v = (k == null) ? null : k.GetValue("") as string;
                    if (v != null && v != "URL:나의 캡처") { k.SetValue("", "URL:나의 캡처"); Log.W("연결 이름 → URL:나의 캡처"); }
                }
                string cv = null, sv = null;
                using (RegistryKey k2 = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command")) { cv = (k2 == null) ? null : k2.GetValue("") as string; }
                if (AppInfo.MentionsOurExe(cv) && !IsLinked()) { Log.W("옛 판 연결 → 새 판으로 " + cv); SetLinked(true); }
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey)) { sv = (rk == null) ? null : rk.GetValue(RunName) as string; }
                if (AppInfo.MentionsOurExe(sv) && !IsAutoStart()) { Log.W("옛 판 자동 실행 → 새 판으로 " + sv); SetAutoStart(true); }
            } catch (Exception e) { Log.W("연결 고치기 실패 " + e.Message); }
        }

        // ---------------- Windows 시작 시 자동 실행 ----------------
        public bool IsAutoStart() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) {
                    string v = (k == null) ? null : k.GetValue(RunName) as string;
                    return v != null && v.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch { return false; }
        }
        /// <summary>
        /// The Run entry starts the program with "--tray", which Handle treats as "do nothing", so
        /// the program starts quietly in the tray.
        /// </summary>
        public void SetAutoStart(bool on) {
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    if (on) k.SetValue(RunName, "\"" + exe + "\" --tray");
                    else if (k.GetValue(RunName) != null) k.DeleteValue(RunName, false);
                }
                Log.W("자동 실행 " + on);
            } catch (Exception e) { Log.W("자동 실행 설정 실패 " + e.Message); MessageBox.Show("자동 실행 설정을 하지 못했습니다: " + e.Message, "나의 캡처 v2.0.3"); }
        }

        /// <summary>
        /// The dialog is owned by the main window when that is visible, so it stays on top of it.
        /// </summary>
        public void ShowSettings(bool first) {
            using (SettingsForm dlg = new SettingsForm(this, first)) {
                if (Main.Visible) dlg.ShowDialog(Main); else dlg.ShowDialog();
            }
            Main.Refresh2();
        }

        // ---------------- 지우기 (설치를 되돌린다. 설정 파일은 남긴다) ----------------
        public void Uninstall(Form owner) {
            string msg =
                "나의 캡처를 이 컴퓨터에서 지울까요?\n\n" +
                "지우는 것 (휴지통으로 옮김 · 휴지통에서 되살릴 수 있음)\n" +
                "  1. 나의 캡처 실행 파일 (옛 판 포함)\n" +
                "  2. 바탕화면·시작 메뉴·작업 표시줄의 나의 캡처 아이콘\n" +
                "  3. 컴퓨터를 켤 때 자동 실행\n" +
                "  4. DRAMERIX 캡처 단추 연결\n\n" +
                "남기는 것: 테두리 색·단축키 설정\n\n" +
                "다시 쓰려면 마이ALL에서 [나의 캡처 받기]로 새로 받아 설치하세요.";
            if (MessageBox.Show(owner, msg, "나의 캡처 v2.0.3 — 지우기", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Log.W("지우기 시작 " + exe);
            List<string> done = new List<string>(), failed = new List<string>();

            // Hotkeys are released first so another program can take them once this process ends.
            try { Native.UnregisterHotKey(rx.Handle, 1); Native.UnregisterHotKey(rx.Handle, 2); } catch { }

            // 1) 돌고 있는 다른 판을 끈다 (실행 파일을 지우려면 잠겨 있으면 안 된다)
            try {
                // Ends other running processes whose names AppInfo recognises, waiting up to three
                // seconds each so their executables are no longer locked.
                int me = Process.GetCurrentProcess().Id;
                foreach (Process pr in Process.GetProcesses()) {
                    try {
                        if (pr.Id == me) continue;
                        Version v; if (!AppInfo.IsOurName(pr.ProcessName, out v)) continue;
                        pr.Kill(); pr.WaitForExit(3000);
                    } catch { }
                }
            } catch { }

            // 2) Windows가 도는 것들을 끈다
            try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true)) { if (rk != null && rk.GetValue(RunName) != null) rk.DeleteValue(RunName, false); } done.Add("자동 실행 끔"); }
            catch (Exception e) { failed.Add("자동 실행: " + e.Message); }
            try { Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false); done.Add("DRAMERIX 연결 끔"); }
            catch (Exception e) { failed.Add("DRAMERIX 연결: " + e.Message); }

            // 3) 눈에 보이는 곳을 치운다 (휴지통으로 — 되살릴 수 있다)
            foreach (string l in Shell.OurLinks()) { if (Shell.ToRecycleBin(l)) done.Add("아이콘 " + Path.GetFileNameWithoutExtension(l)); else failed.Add("아이콘 " + l); }
            if (Directory.Exists(Shell.OldLinkDir())) Shell.ToRecycleBin(Shell.OldLinkDir());
            Shell.DeleteJumpLists();
            foreach (bool desk in new bool[] { true, false }) Shell.ToRecycleBin(Shell.IconPath(desk));

            // 4) 설정은 남긴다 (테두리 색·단축키)
            try { S.FirstRunDone = false; S.LinksMade = false; string prev = S.PathUsed; S.PathUsed = Path.Combine(Shell.DataDir(), "마이캡처_설정.txt"); S.Save(); if (!string.IsNullOrEmpty(prev) && File.Exists(prev) && !string.Equals(prev, S.PathUsed, StringComparison.OrdinalIgnoreCase)) { S.PathUsed = prev; S.Save(); } done.Add("설정 남김 (테두리 색 " + S.Color + ")"); }
            catch (Exception e) { failed.Add("설정: " + e.Message); }

            // 5) 같은 폴더의 옛 판 실행 파일을 치운다
            try {
                // Unlike CleanOlderSiblings, this recycles every recognised executable in the
                // folder whatever its version, except the running one.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe), "*.exe")) {
                    if (IsOurFile(f) && !string.Equals(f, exe, StringComparison.OrdinalIgnoreCase) && Shell.ToRecycleBin(f)) done.Add("옛 판 " + Path.GetFileName(f));
                }
            } catch { }

            Log.W("지우기 끝 · 됨: " + string.Join(" / ", done) + (failed.Count > 0 ? " · 안 됨: " + string.Join(" / ", failed) : ""));

            // 실행 중인 자기 자신은 지울 수 없으므로, 다음 실행 때 치우라는 표지를 달아 둔다
            try { S.Leftover = exe; S.PathUsed = Path.Combine(Shell.DataDir(), "마이캡처_설정.txt"); S.Save(); } catch { }
            MessageBox.Show(owner, "나의 캡처를 지웠습니다." + (failed.Count > 0 ? "\n\n지우지 못한 것:\n  " + string.Join("\n  ", failed) : "") +
                "\n\n마지막 한 가지: [확인]을 클릭하면 나의 캡처 폴더가 열리고 「" + Path.GetFileNameWithoutExtension(exe) + "」 파일이 골라져 있습니다.\n키보드 Delete 키를 누르면 휴지통으로 갑니다.\n\n작업 표시줄에 아이콘이 남아 있으면 오른쪽 마우스 → [작업 표시줄에서 제거]를 클릭하세요.\n다시 쓰려면 마이ALL에서 [나의 캡처 받기]로 새로 받아 설치하세요.",
                "나의 캡처 v2.0.3", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Opens Explorer with the running executable selected, so the user can delete the one
            // file this process cannot recycle.
            try { Process.Start("explorer.exe", "/select,\"" + exe + "\""); } catch (Exception e) { Log.W("폴더 열기 실패 " + e.Message); }
            Quit();
        }

        // 같은 폴더에 남은, 이 판보다 옛 판 실행 파일을 휴지통으로 보낸다.
        void CleanOlderSiblings() {
            try {
                Version cur = new Version(AppInfo.Version);
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe), "*.exe")) {
                    if (string.Equals(f, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    Version v;
                    if (!AppInfo.IsOurName(Path.GetFileNameWithoutExtension(f), out v)) continue;
                    if (v >= cur) continue;
                    if (Shell.ToRecycleBin(f)) Log.W("옛 판 실행 파일 휴지통으로 " + f);
                }
            } catch (Exception e) { Log.W("옛 판 정리 실패 " + e.Message); }
        }
        static bool IsOurFile(string f) {
            Version v;
            return AppInfo.IsOurName(Path.GetFileNameWithoutExtension(f), out v);
        }

        /// <summary>
        /// The tray icon is hidden and disposed before exit so it does not linger in the
        /// notification area; Environment.Exit then ends the process, including any background
        /// threads.
        /// </summary>
        public void Quit() {
            tray.Visible = false; tray.Dispose();
            Log.W("끝내기");
            ExitThread();
            Environment.Exit(0);
        }
    }
}
