/*
 * Keeps one App running on its own STA thread for the whole run and lets tests run work on that
 * thread, wait for conditions, read message boxes and drive the desktop through external tools. A
 * host Form that is never shown, created on that thread before the App, supplies the handle for
 * Invoke and BeginInvoke. Start runs only once and every entry point calls it first, so whichever
 * test touches Harness first writes the settings file and starts the App.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MyCapture.Tests {
    // 프로그램(App)을 UI 스레드 하나에 띄워 두고, 시험은 그 스레드에 일을 시킨다 (Program.Main 처럼 Application.Run)
    static class Harness {
        static Form host;
        static App app;
        /// <summary>
        /// The test output folder, where the settings file is written and from which the clipboard
        /// script's path is built.
        /// </summary>
        public static string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static App App { get { Start(); return app; } }

        static void Start() {
            if (host != null) return;
            // Written before App exists, so it loads known values: a fixed colour, first run done,
            // hotkey set 0 and links already made.
            File.WriteAllText(Path.Combine(Dir, "마이캡처_설정.txt"), "color=#8EA9DB\r\nfirst_run_done=1\r\nhotkey_set=0\r\nlinks_made=1\r\n");
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() => {
                // Reading Handle creates the window handle on this thread, so Invoke works without
                // host ever being shown.
                host = new Form(); IntPtr h = host.Handle;
                app = new App(new[] { "--tray" });
                ready.Set();
                Application.Run(app);
            }) { IsBackground = true };
            // Windows Forms needs an STA thread, and IsBackground keeps this thread from holding
            // the process open.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // ready is set only after app is assigned, so Start never returns while app is still
            // null.
            ready.WaitOne();
            // 끝날 때 UI 스레드를 먼저 닫는다 (그냥 두면 Mono 가 그리는 도중에 끊어 시끄럽다)
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { host.Invoke(new Action(Application.ExitThread)); ui.Join(3000); } catch { } };
        }

        /// <summary>
        /// Invoke blocks until the UI thread has run the delegate and passes its exceptions back to
        /// the caller.
        /// </summary>
        public static void On(Action a) { Start(); host.Invoke(a); }
        public static T On<T>(Func<T> f) { Start(); return (T)host.Invoke(f); }
        // 모달 창을 띄우는 일은 기다리지 않고 시킨다
        public static void Begin(Action a) { Start(); host.BeginInvoke(a); }

        public static bool Wait(Func<bool> ok, int ms = 10000) {
            // Polls on the UI thread every 50 ms; the time is counted in steps, so the real wait
            // runs longer by the time each check takes. On timeout it returns false instead of
            // throwing, so callers wrap it in Assert.True.
            for (int t = 0; t < ms; t += 50) { if (On(ok)) return true; Thread.Sleep(50); }
            return false;
        }
        public static T Open<T>() where T : Form { return On(() => Application.OpenForms.OfType<T>().LastOrDefault()); }

        // 떠 있는 알림 창(MessageBox)의 글을 읽고 answer 단추로 닫는다
        public static string Box(DialogResult answer = DialogResult.OK) {
            Form box = null;
            // The box is found by its type name MessageBoxForm, captured from inside the
            // predicate.
            Wait(() => (box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
            return On(() => {
                // The text comes from the private field msgbox_text, so this works only where
                // message boxes are forms with that field.
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                // Setting DialogResult closes the modal box and hands answer back to the code that
                // showed it.
                box.DialogResult = answer;
                return text;
            });
        }

        // 사람처럼 마우스·키보드 (xdotool), 클립보드 읽기 (xclip) — 출력을 돌려준다
        public static string Run(string file, string args, string display = null) {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            if (display != null) psi.EnvironmentVariables["DISPLAY"] = display;
            // All output is read before WaitForExit, so a full pipe cannot stall the child.
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }
        /// <summary>
        /// The pause lets the UI thread handle the events that follow each action.
        /// </summary>
        public static void Xdo(string args) { Run("xdotool", args); Thread.Sleep(150); }
        public static string ClipText() { return Run("xclip", "-selection clipboard -o"); }
        // 클립보드의 그림 (../shared/tools/clip-image.py)
        public static System.Drawing.Bitmap ClipImage() {
            string png = Path.GetTempFileName();
            Run("python3", "\"" + Path.Combine(Dir, "../../../../../shared/tools/clip-image.py") + "\" " + png);
            // Copied before the file is deleted, since a Bitmap loaded from a file keeps the file
            // locked.
            using (var b = new System.Drawing.Bitmap(png)) { var c = new System.Drawing.Bitmap(b); File.Delete(png); return c; }
        }
    }
}
