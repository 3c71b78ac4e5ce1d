/*
 * Keeps one running instance per session: Main ends running processes that match our name with an
 * older version, then claims a named mutex. A later launch finds the first instance's hidden
 * Receiver window by its title, sends it its command line as a WM_COPYDATA message, and exits. The
 * mutex owner installs error handlers, builds App and runs the message loop. Receiver passes
 * hotkey ids and command strings to its Hotkey and Command delegates.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Globalization;

namespace MyCapture
{
    static class Program
    {
        /// <summary>
        /// Kills processes that AppInfo.IsOurName accepts with a lower version, e.g. 1.4 while we
        /// run 1.5; equal or newer versions are left to the mutex check. Errors are logged per
        /// process or swallowed, so this returns true.
        /// </summary>
        static bool TakeOver()
        {
            try
            {
                Version mine = new Version(AppInfo.Version);
                int mypid = Process.GetCurrentProcess().Id;
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.Id == mypid) continue;
                        Version v;
                        if (!AppInfo.IsOurName(p.ProcessName, out v)) continue;
                        if (v < mine)   // 옛 세대만 종료
                        {
                            Log.W("옛 버전 끄기 " + p.ProcessName);
                            p.Kill();
                            // Waits up to three seconds for the old process to exit before looking
                            // at the next one.
                            p.WaitForExit(3000);
                        }
                    }
                    catch (Exception e) { Log.W("옛 버전 확인 오류 " + e.Message); }
                }
            }
            catch { }
            return true;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Native.MakeDpiAware();
            Shell.SetProcessId("RalmeLor.MyCapture");
            if (!TakeOver()) return;
            bool created;
            // The mutex is created owned, and created comes back false when another process in
            // this session already holds the name.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Local\\RalmeLor_MyCapture_v1", out created))
            {
                if (!created)
                {
                    IntPtr prev = Native.FindWindow(null, AppInfo.ReceiverTitle);
                    if (prev != IntPtr.Zero)
                    {
                        // 이미 실행 중이면 → 실행 중인 본체에 명령을 보낸다
                        uint pid;
                        // Allows the running instance to bring its own window to the front when it
                        // handles the command.
                        try { Native.GetWindowThreadProcessId(prev, out pid); Native.AllowSetForegroundWindow((int)pid); } catch { }
                        string cmdline = args.Length > 0 ? string.Join(" ", args) : "--show";
                        IntPtr p = Marshal.StringToHGlobalUni(cmdline);
                        // cbData counts UTF-16 bytes including the terminating null: "--show" has
                        // 6 chars, so (6+1)*2 = 14.
                        Native.COPYDATASTRUCT cds = new Native.COPYDATASTRUCT
                        { dwData = new IntPtr(1), cbData = (cmdline.Length + 1) * 2, lpData = p };
                        // SendMessage returns only after the receiver has handled the message, so
                        // the buffer is freed only after it was read.
                        Native.SendMessage(prev, 0x4A, IntPtr.Zero, ref cds);
                        Marshal.FreeHGlobal(p);
                    }
                    return;
                }

                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { Log.W("처리 못한 오류 " + e.ExceptionObject); { try { System.Windows.Forms.MessageBox.Show("나의 캡처 오류(기록 파일에 자세히 남김):\n" + e.ExceptionObject, "나의 캡처 v2.0.3"); } catch {} } };
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += delegate (object s, System.Threading.ThreadExceptionEventArgs e) { Log.W("오류 " + e.Exception); MessageBox.Show("나의 캡처 오류: " + e.Exception.Message, "나의 캡처 v2.0.3"); };
                App app;
                // If App's constructor throws, the error is shown and Main returns before the
                // message loop starts.
                try { app = new App(args); }
                catch (Exception ex)
                {
                    Log.W("시작 오류 " + ex);
                    MessageBox.Show("나의 캡처를 시작하지 못했습니다.\n\n" + ex.GetType().Name + ": " + ex.Message + "\n\n(자세한 내용: 마이캡처_기록.txt)", "나의 캡처 v2.0.3");
                    return;
                }
                Application.Run(app);
            }
        }
    }

    // 이미 실행 중인 본체가 이 창으로 명령(--show 등)과 단축키를 받는다
    class Receiver : NativeWindow
    {
        public Action<int> Hotkey;
        public Action<string> Command;
        public Receiver()
        {
            CreateHandle(new CreateParams { Caption = AppInfo.ReceiverTitle });
        }

        protected override void WndProc(ref Message m)
        {
            // For a hotkey message, WParam holds the id the hotkey was registered with.
            if (m.Msg == 0x0312 && Hotkey != null) { Hotkey(m.WParam.ToInt32()); return; }
            if (m.Msg == 0x004A && Command != null)
            {
                // The sender is still blocked in SendMessage here, so its buffer is valid;
                // returning 1 marks the message handled.
                Native.COPYDATASTRUCT cds = (Native.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Native.COPYDATASTRUCT));
                string cmd = Marshal.PtrToStringUni(cds.lpData);
                Command(cmd);
                m.Result = new IntPtr(1);
                return;
            }
            base.WndProc(ref m);
        }
    }
}
