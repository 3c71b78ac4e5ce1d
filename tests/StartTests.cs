/*
 * Runs the built exe under mono from a throwaway folder, with its own HOME and its own Xvfb
 * display. The tests drive its windows through xdotool and then check the files, shortcut text and
 * Mono registry files it leaves behind. Each test writes settings or registry values first, then
 * calls Start, then waits with Until and asserts. Start keeps one app process in p. Dispose kills
 * that process, then the X server, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MyCapture.Tests {
    // 시작(1)·지우기(11)·시작 때 정리(13). 이 일들은 실행 파일 자리에 달려 있고 끝내기가 프로세스를 끝내므로,
    // 빌드한 exe 를 임시 폴더에 복사해 mono 로 띄운다 (HOME 도 임시 폴더: 레지스트리·AppData·바탕화면).
    public class StartTests : IDisposable {
        const string Exe = "마이캡처_v2.0.3.exe";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", CmdKey = @"Software\Classes\myallcap\shell\open\command";
        /// <summary>
        /// dir holds the copied binaries and any version files a test plants. home becomes the
        /// app's HOME. display is the ":N" name handed to the app.
        /// </summary>
        readonly string dir, home, display;
        readonly Process x;
        /// <summary>
        /// Only the most recently started app is held here, because Start overwrites it. A test
        /// that starts twice must call Stop in between.
        /// </summary>
        Process p;

        public StartTests() {
            // 띄운 프로그램은 자기 Xvfb 화면에: 시험 프로세스 자신의 같은 이름 창과 섞이지 않게.
            // -noreset: 마지막 창이 닫힐 때 X 서버가 다시 시작하면 곧이어 띄운 프로그램이 화면을 못 연다
            x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -noreset -screen 0 1280x800x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
            // With -displayfd 1, Xvfb writes the display number it picked to stdout. Reading that
            // line blocks until the server is ready; an output of 99 becomes ":99".
            display = ":" + x.StandardOutput.ReadLine();
            dir = Path.Combine(Path.GetTempPath(), "mc-start-" + Guid.NewGuid().ToString("N"));
            home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            string bin = AppDomain.CurrentDomain.BaseDirectory;   // xunit 은 시험 dll 을 그림자 복사한다
            // File.Copy throws when a file is missing from the build output, so the constructor
            // fails before any test body runs.
            foreach (string f in new[] { Exe, "WindowsStubs.dll", "libuser32.so" }) File.Copy(Path.Combine(bin, f), At(f));
        }

        public void Dispose() {
            Stop();
            x.Kill();
            // A failed delete is swallowed so that cleanup cannot hide the test's own result.
            try { Directory.Delete(dir, true); } catch { }
        }

        string At(string name) { return Path.Combine(dir, name); }
        string Data(string name) { return Path.Combine(home, ".config", "RalmeLor", "MyCapture", name); }
        string Desk(string name) { return Path.Combine(home, "Desktop", name + ".lnk"); }
        // Mono 는 HKCU 를 ~/.mono/registry/CurrentUser/<소문자 경로>/values.xml 에 둔다
        string Reg(string key) { return Path.Combine(home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml"); }
        /// <summary>
        /// A missing file reads as empty text, so the polling Contains checks just come out false
        /// instead of throwing.
        /// </summary>
        string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        void SetReg(string key, string name, string value) {
            Directory.CreateDirectory(Path.GetDirectoryName(Reg(key)));
            // The key's whole values.xml is rewritten with this one value. Escape turns the
            // command's quotes into &quot;, which is why the Run-key check in the housekeeping
            // test looks for that form.
            File.WriteAllText(Reg(key), "<values>\n<value name=\"" + name + "\" type=\"string\">" + SecurityElement.Escape(value) + "</value>\n</values>\n");
        }
        string Log { get { return Read(Data("마이캡처_기록.txt")); } }

        void Start(string args) {
            // The exe path is quoted because it sits in a temp folder. The arguments follow it
            // unquoted.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + At(Exe) + "\" " + args) { UseShellExecute = false, WorkingDirectory = dir };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["DISPLAY"] = display;
            p = Process.Start(psi);
        }
        void Stop() {
            // The check-then-kill can race with the app exiting on its own, and errors from that
            // are ignored.
            try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }

        void Until(Func<bool> ok, string what) {
            // The loop polls for up to 300 × 100 ms, about 30 seconds. The final ok() runs again
            // so the assertion sees the last state, and a failure prints the app log.
            for (int i = 0; i < 300 && !ok(); i++) Thread.Sleep(100);
            Assert.True(ok(), "기다렸지만 없음: " + what + "\n" + Log);
        }

        string Run(string file, string args) { return Harness.Run(file, args, display); }
        // 보이는 창 가운데 이름이 name 인 것. xdotool 은 한글 이름을 찾지 못해 이름은 xwininfo 로 읽는다.
        // (Mono 는 단추·글자마다 자기 글을 이름으로 단 X 창을 만든다)
        string Window(string name) {
            // xdotool lists visible window ids in decimal, one per line. xwininfo prints ids in
            // hex, so the next step converts them: 0x1a00003 becomes 27262979.
            HashSet<string> shown = new HashSet<string>(Run("xdotool", "search --onlyvisible --name .").Split('\n'));
            foreach (Match m in Regex.Matches(Run("xwininfo", "-root -tree"), "(0x[0-9a-f]+) \"([^\"\n]*)\"")) {
                string id = Convert.ToInt64(m.Groups[1].Value, 16).ToString();
                // When several visible windows share the title, the first one in tree order wins.
                if (m.Groups[2].Value == name && shown.Contains(id)) return id;
            }
            return null;
        }
        void Click(string name) {
            string w = null;
            Until(() => (w = Window(name)) != null, "창 " + name);
            // The pointer lands 5,5 inside the window found by title, which for a button is the
            // button itself.
            Run("xdotool", "mousemove --window " + w + " 5 5 click 1");
        }

        [Fact]
        public void Start_FirstRunDialogFirst_ThenStatusWindow() {
            Start("");
            Until(() => Window("처음 설정 — 나의 캡처 v2.0.3") != null, "처음 설정 창");
            string log = Log;
            int at = 0;
            // Each search starts at the previous hit, so steps 1 to 6 must appear in the log in
            // that order.
            for (int i = 1; i <= 6; i++) { at = log.IndexOf("단계 " + i, at); Assert.True(at >= 0, "단계 " + i + " 이 차례대로 없음\n" + log); }
            Click("확인");
            Until(() => Read(Data("마이캡처_설정.txt")).Contains("first_run_done=1"), "처음 설정 저장");
            // The app is stopped before the second Start replaces p.
            Stop();

            // 두 번째 시작: 인수 없이 = 상태 창 (영역 캡처가 아니다)
            Start("");
            Until(() => Window("▣ 영역 지정 캡처") != null, "상태 창");
            Assert.Contains("명령 --show", Log);
        }

        [Fact]
        public void Housekeeping_OlderFilesAndEntriesGoToThisExe_LinksOnFirstV2Start() {
            // The leftover copy has the same file name as the current exe but sits in a subfolder.
            string old = Path.Combine(dir, "옛", "마이캡처_v1.9.0.exe"), leftover = Path.Combine(dir, "옛", Exe);
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(leftover, "지난 판");
            File.WriteAllText(At("마이캡처_v1.9.0.exe"), "옛 판");
            // A file with a higher version number must survive, so housekeeping may remove only
            // older versions.
            File.WriteAllText(At("나의 캡처 v2.1.0.exe"), "새 판");
            // links_made=0 makes this count as the first v2 start. The leftover entry names a file
            // that should be deleted and then dropped from settings.
            File.WriteAllText(At("마이캡처_설정.txt"), "color=#22B14C\nfirst_run_done=1\nlinks_made=0\nleftover=" + leftover + "\n");
            SetReg(RunKey, "RalmeLor_MyCapture", "\"" + old + "\" --tray");
            SetReg(CmdKey, "", "\"" + old + "\" \"%1\"");

            Start("--tray");
            // 처음 v2 시작이라 바탕화면 아이콘을 만들고 고정 방법을 안내한다
            Until(() => Window("나의 캡처 v2.0.3") != null, "고정 방법 안내");
            Assert.False(File.Exists(At("마이캡처_v1.9.0.exe")), "옛 판이 남음");
            Assert.True(File.Exists(At("나의 캡처 v2.1.0.exe")), "새 판을 지움");
            Assert.False(File.Exists(leftover), "Leftover 가 남음");
            string set = Read(At("마이캡처_설정.txt"));
            Assert.Contains("links_made=1", set);
            Assert.DoesNotContain("leftover", set);
            Assert.Contains("color=#22B14C", set);
            foreach (string[] l in new[] { new[] { "나의 캡처 영역", "--area" }, new[] { "나의 캡처 스크롤", "--scroll" } }) {
                string lnk = Read(Desk(l[0]));
                Assert.Contains("TargetPath=" + At(Exe) + "\n", lnk);
                Assert.Contains("Arguments=" + l[1] + "\n", lnk);
            }
            // Registry writes can land after the guide window shows, so these are polled rather
            // than asserted once.
            Until(() => Read(Reg(RunKey)).Contains(At(Exe) + "&quot; --tray"), "자동 실행이 이 exe 로");
            Until(() => Read(Reg(CmdKey)).Contains(At(Exe)), "myallcap 연결이 이 exe 로");
        }

        [Fact]
        public void Uninstall_RemovesLinksAndEntries_KeepsSettings_MarksLeftover() {
            File.WriteAllText(At("마이캡처_설정.txt"), "color=#22B14C\nfirst_run_done=1\nlinks_made=1\n");
            string pinned = Path.Combine(home, ".config", "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
            Directory.CreateDirectory(pinned);
            // The pinned taskbar shortcut counts as one of the app's own links alongside the
            // desktop ones.
            string[] ours = { Desk("나의 캡처 영역"), Desk("나의 캡처 스크롤"), Desk("나의 캡처"), Path.Combine(pinned, "나의 캡처 스크롤.lnk") };
            foreach (string l in ours) File.WriteAllText(l, "TargetPath=" + At(Exe) + "\n");
            // This shortcut points elsewhere and must outlive the uninstall.
            File.WriteAllText(Desk("메모장"), "TargetPath=/usr/bin/memo\n");
            SetReg(RunKey, "RalmeLor_MyCapture", "\"" + At(Exe) + "\" --tray");
            SetReg(CmdKey, "", "\"" + At(Exe) + "\" \"%1\"");

            Start("--settings");
            Until(() => Window("나의 캡처 지우기") != null, "설정 창");
            // 시작 때 정리한 뒤에 놓인 옛 판 — 지우기가 치워야 한다
            File.WriteAllText(At("마이캡처_v1.9.0.exe"), "옛 판");
            Click("나의 캡처 지우기");
            // Yes answers the confirmation, and OK dismisses the message that follows.
            Click("Yes");
            Click("OK");
            // Mono 는 Environment.Exit 때 열린 설정 창의 종료자에서 오류를 내며 가끔 멈춘다 — 끝내기 기록까지만 본다
            Until(() => Log.Contains("끝내기"), "끝내기");

            foreach (string l in ours) Assert.False(File.Exists(l), "남은 아이콘 " + l);
            Assert.True(File.Exists(Desk("메모장")), "남의 아이콘을 지움");
            Assert.False(File.Exists(At("마이캡처_v1.9.0.exe")), "옛 판이 남음");
            Assert.True(File.Exists(At(Exe)));
            Assert.Contains("color=#22B14C", Read(At("마이캡처_설정.txt")));
            // The data-folder settings are written with \r\n line endings, unlike the \n used when
            // seeding.
            Assert.Contains("leftover=" + At(Exe) + "\r\n", Read(Data("마이캡처_설정.txt")));
            Until(() => !Read(Reg(RunKey)).Contains("RalmeLor_MyCapture"), "자동 실행 지움");
            // The whole myallcap key folder must be gone, not just its command value.
            Assert.False(Directory.Exists(Path.GetDirectoryName(Reg(@"Software\Classes\myallcap"))), "myallcap 이 남음");
        }

        // 끝내기: 설정 창의 [나의 캡처 끝내기] 로 프로세스가 끝난다
        [Fact]
        public void Quit_EndsTheProcess() {
            // Both flags are set so neither the first-run dialog nor link creation gets in the
            // way.
            File.WriteAllText(At("마이캡처_설정.txt"), "first_run_done=1\nlinks_made=1\n");
            Start("--settings");
            Click("나의 캡처 끝내기");
            Assert.True(p.WaitForExit(20000), "끝나지 않음\n" + Log);
            Assert.Contains("끝내기", Log);
        }
    }
}
