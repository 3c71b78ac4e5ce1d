/*
 * Drives the one running App that Harness holds, the way a user would: it clicks in its forms with
 * xdotool and feeds window messages straight into its Receiver. Each test then checks the settings
 * file, the registry, the clipboard and the controls shown. All UI work goes through Harness.On,
 * which waits for the result, or through Begin where a modal form would otherwise block the test.
 * The tests share one App and one settings file, so each test first sets the state it relies on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MyCapture.Tests {
    // 실행 중인 프로그램(App)에서 사람이 하듯: 테두리 색, 설정, 링크, 다시 복사, 오류 알리기, 받는 창
    public class AppTests {
        /// <summary>
        /// The first access starts the shared App.
        /// </summary>
        static App A { get { return Harness.App; } }
        /// <summary>
        /// Reads whichever file Settings reports in PathUsed.
        /// </summary>
        static string SettingsText { get { return File.ReadAllText(A.S.PathUsed); } }

        /// <summary>
        /// Depth-first, root first; returns the first control the predicate accepts, or null. It
        /// must run on the UI thread.
        /// </summary>
        static Control Find(Control root, Func<Control, bool> ok) {
            if (ok(root)) return root;
            foreach (Control c in root.Controls) { var f = Find(c, ok); if (f != null) return f; }
            return null;
        }
        static void Click(Form f, Func<Control, bool> which) {
            // The centre point is worked out on the UI thread, then the real pointer is moved
            // there and clicked, so the click goes through normal hit testing.
            Point p = Harness.On(() => { var c = Find(f, which); return c.PointToScreen(new Point(c.Width / 2, c.Height / 2)); });
            Harness.Xdo("mousemove " + p.X + " " + p.Y + " click 1");
        }

        // 받는 창(Receiver)에 Windows 가 보내는 메시지를 그대로 넣는다
        static void Send(int msg, IntPtr wParam, string text) {
            // Reads the App's private field rx by reflection, so this depends on that field
            // keeping its name.
            var rx = (Receiver)typeof(App).GetField("rx", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(A);
            // Builds a UTF-16 copy of the text and a COPYDATASTRUCT in unmanaged memory, as a
            // sending process would; a null text is sent as an empty string.
            IntPtr s = Marshal.StringToHGlobalUni(text ?? ""), cds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.COPYDATASTRUCT)));
            // cbData counts the terminating null: a 3-character text gives (3 + 1) * 2 = 8 bytes.
            Marshal.StructureToPtr(new Native.COPYDATASTRUCT { dwData = new IntPtr(1), cbData = ((text ?? "").Length + 1) * 2, lpData = s }, cds, false);
            Harness.On(() => {
                Message m = Message.Create(rx.Handle, msg, wParam, cds);
                // WndProc is invoked directly on the UI thread and finishes before On returns, so
                // the buffers are still alive while it reads them.
                typeof(Receiver).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rx, new object[] { m });
            });
            // Freed only after the synchronous call has returned.
            Marshal.FreeHGlobal(cds); Marshal.FreeHGlobal(s);
        }

        [Fact]
        public void PaletteChoiceIsSavedAndShown() {
            // Shows the main form first, so PickColor has an owner and the colour label can be
            // found later.
            Harness.On(() => A.ShowMain());
            // Begin, because the palette form is modal and On would wait until it closed.
            Harness.Begin(() => A.PickColor(A.Main));
            Assert.True(Harness.Wait(() => Harness.Open<PaletteForm>() != null));
            var pf = Harness.Open<PaletteForm>();
            // Row 6, column 4 of the palette; each swatch Panel carries its colour string in Tag.
            string want = Colors.Palette()[6, 4];
            Click(pf, c => c is Panel && (string)c.Tag == want);
            Click(pf, c => c is Button && c.Text == "저장");
            Assert.True(Harness.Wait(() => Harness.Open<PaletteForm>() == null));
            Assert.Equal(want, A.S.Color);
            Assert.Contains("color=" + want, SettingsText);
            Assert.NotNull(Harness.On(() => Find(A.Main, c => c is Label && c.Text == want)));
        }

        [Fact]
        public void LinkFromAPageSavesItsColourThenActs() {
            // Starts from another colour with the main form hidden, so both the colour change and
            // the showing can be seen.
            Harness.On(() => { A.S.Color = "#8EA9DB"; A.S.Save(); A.Main.Hide(); });
            // 두 번째 실행이 WM_COPYDATA 로 넘긴 인수
            Send(0x4A, IntPtr.Zero, "\"myallcap://main?color=c8ffcd&from=page\"");
            Assert.True(Harness.Wait(() => A.Main.Visible));
            Assert.Equal("#C8FFCD", A.S.Color);
            Assert.Contains("color=#C8FFCD", SettingsText);
            Assert.NotNull(Harness.On(() => Find(A.Main, c => c is Label && c.Text == "#C8FFCD")));
            // 못 읽는 색은 두고 명령만 한다
            Send(0x4A, IntPtr.Zero, "myallcap://main?color=zz");
            // The condition is never true, so this simply waits 600 ms for the link to be handled
            // before the colour is checked.
            Harness.Wait(() => false, 600);
            Assert.Equal("#C8FFCD", A.S.Color);
        }

        [Fact]
        public void SettingsTurnLinkAutostartAndHotkeysOnAndOff() {
            // Runs the dialog twice, everything on and then everything off, so the test leaves
            // autostart, the link handler and the hotkeys off.
            foreach (bool on in new[] { true, false }) {
                Harness.Begin(() => A.ShowSettings(false));
                Assert.True(Harness.Wait(() => Harness.Open<SettingsForm>() != null));
                var sf = Harness.Open<SettingsForm>();
                Harness.On(() => {
                    // Every checkbox gets the same value, and the first combo box's index chooses
                    // hotkey set 0 or 1, which is saved as hotkey_set.
                    foreach (CheckBox cb in sf.Controls.OfType<CheckBox>()) cb.Checked = on;
                    sf.Controls.OfType<ComboBox>().First().SelectedIndex = on ? 1 : 0;
                    sf.Controls.OfType<Button>().First(b => b.Text == "확인").PerformClick();
                });
                Assert.True(Harness.Wait(() => Harness.Open<SettingsForm>() == null));
                // Read straight from the current user's registry; ?. gives null when the key is
                // absent.
                string run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("RalmeLor_MyCapture") as string;
                string cmd = Registry.CurrentUser.OpenSubKey(@"Software\Classes\myallcap\shell\open\command")?.GetValue("") as string;
                Assert.Equal(on, A.IsAutoStart());
                Assert.Equal(on, A.IsLinked());
                // When off, the values must be gone, not just emptied; when on, autostart launches
                // the exe with --tray.
                Assert.Equal(on ? "\"" + Application.ExecutablePath + "\" --tray" : null, run);
                Assert.Equal(on ? "\"" + Application.ExecutablePath + "\" \"%1\"" : null, cmd);
                Assert.Contains("hotkey_set=" + (on ? 1 : 0), SettingsText);
                // The area button shows the active hotkey: Ctrl+Shift+F9 for set 1 and
                // Ctrl+Shift+F7 for set 0.
                Assert.Contains(on ? "Ctrl+Shift+F9" : "Ctrl+Shift+F7", Harness.On(() => Find(A.Main, c => c.Text.StartsWith("◈ 영역")).Text));
            }
        }

        // 단축키: Windows 가 받는 창에 보내는 WM_HOTKEY — 1 은 영역 캡처(단추 줄이 있는 고르기 창), 2 는 스크롤 범위 고르기
        [Fact]
        public void HotkeysOpenAreaAndScrollSelection() {
            foreach (int id in new[] { 1, 2 }) {
                // 0x0312 is the message number; wParam carries the hotkey id, and a null text
                // still sends an empty COPYDATASTRUCT as lParam.
                Send(0x0312, new IntPtr(id), null);
                Assert.True(Harness.Wait(() => Application.OpenForms.OfType<SelectForm>().Any(f => f.Visible)));
                // Controls[0] is the bar, the only control SelectForm adds to itself: three tool
                // buttons in area mode, none in scroll mode.
                Assert.Equal(id == 1 ? 3 : 0, Harness.On(() => Harness.Open<SelectForm>().Controls[0].Controls.OfType<Button>().Count()));
                // Gives the overlay time to be shown and focused before Escape is sent as a real
                // key.
                System.Threading.Thread.Sleep(300);
                Harness.Xdo("key Escape");
                Assert.True(Harness.Wait(() => !Application.OpenForms.OfType<SelectForm>().Any()));
            }
        }

        [Fact]
        public void CopyLastAgain() {
            Harness.On(() => A.Last = null);
            // With Last null, CopyLast shows a modal message, hence Begin; Box reads its text and
            // closes it.
            Harness.Begin(() => A.CopyLast(true));
            Assert.Contains("아직 캡처한 것이 없습니다", Harness.Box());
            var img = new Bitmap(4, 3);
            using (var g = Graphics.FromImage(img)) g.Clear(Color.FromArgb(12, 34, 56));
            // Remember and CopyLast run in one UI call, so the clipboard holds the 4 × 3 image
            // before it is read.
            Harness.On(() => { A.Remember(img, "영역 4 × 3"); A.CopyLast(true); });
            using (var got = Harness.ClipImage()) {
                // The same size and the fill colour at (2,1) show the remembered image is copied
                // as it is.
                Assert.Equal(img.Size, got.Size);
                Assert.Equal(Color.FromArgb(12, 34, 56).ToArgb(), got.GetPixel(2, 1).ToArgb());
            }
        }

        [Fact]
        public void ReportCarriesTheLastScrollLog() {
            // Two scroll-start markers: the report must take the log only from the last one, so
            // the earlier range line must be absent.
            Log.W("스크롤 시작(v1.8) 범위=이전");
            Log.W("스크롤 시작(v1.8) 범위={X=1,Y=2,Width=300,Height=400}");
            Log.W("스크롤 끝 장수=3");
            Harness.Begin(() => A.ReportProblem());
            Assert.Contains("오류 기록(글자)을 복사했습니다", Harness.Box());
            string t = Harness.ClipText();
            // The report opens with a fixed header naming the app and its version, and it also
            // includes the DPI mode from Native.
            Assert.StartsWith("[나의 캡처 오류 알림] 나의 캡처 v2.0.3", t);
            Assert.Contains("DPI " + Native.DpiMode, t);
            Assert.Contains("범위={X=1,Y=2,Width=300,Height=400}", t);
            Assert.Contains("스크롤 끝 장수=3", t);
            Assert.DoesNotContain("범위=이전", t);
        }
    }
}
