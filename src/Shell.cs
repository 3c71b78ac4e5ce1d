using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;

namespace MyCapture {
    // 바탕화면·시작 메뉴 아이콘, 점프 목록, 휴지통, 데이터 폴더
    internal static class Shell {
        const string AreaLink = "나의 캡처 영역", ScrollLink = "나의 캡처 스크롤";

        [DllImport("shell32.dll")] static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);

        // 작업 표시줄이 고정한 아이콘·점프 목록을 이 프로그램과 묶게 한다. 안 되면 그만.
        public static void SetProcessId(string id) {
            try { SetCurrentProcessExplicitAppUserModelID(id); } catch { }
        }

        // 휴지통으로 (되살릴 수 있게). 없거나 못 옮기면 false
        public static bool ToRecycleBin(string path) {
            try {
                if (File.Exists(path)) FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else return false;
                return true;
            } catch (Exception e) { Log.W("휴지통으로 못 옮김 " + path + " " + e.Message); return false; }
        }

        // %AppData%\RalmeLor\MyCapture
        public static string DataDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalmeLor", "MyCapture");
        }

        static string Desktop() { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        static string Programs() { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
        static string Pinned() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        }

        // 바탕화면 아이콘 두 개 (영역 --area / 스크롤 --scroll). force 면 둘 다 새로 쓰고,
        // 아니면 있는데 다른 실행 파일을 가리키는 것만 고친다. 새로 쓴 개수를 돌려준다.
        public static int EnsureShortcuts(string exe, bool force) {
            int made = 0;
            dynamic ws = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            foreach (string[] l in new[] { new[] { AreaLink, "--area" }, new[] { ScrollLink, "--scroll" } }) {
                string path = Path.Combine(Desktop(), l[0] + ".lnk");
                dynamic sc = ws.CreateShortcut(path);
                // Without force a missing link stays missing: the user may have deleted it.
                if (!force && (!File.Exists(path) || string.Equals((string)sc.TargetPath, exe, StringComparison.OrdinalIgnoreCase))) continue;
                sc.TargetPath = exe;
                sc.Arguments = l[1];
                sc.IconLocation = exe + ",0";
                sc.Save();
                made++;
            }
            return made;
        }

        public static bool DesktopLinksExist() {
            return File.Exists(Path.Combine(Desktop(), AreaLink + ".lnk")) && File.Exists(Path.Combine(Desktop(), ScrollLink + ".lnk"));
        }

        // 바탕화면·시작 메뉴·작업 표시줄 고정에 있는 「나의 캡처…」 아이콘
        public static List<string> OurLinks() {
            List<string> found = new List<string>();
            foreach (string dir in new[] { Desktop(), Programs(), Pinned() })
                if (Directory.Exists(dir)) found.AddRange(Directory.GetFiles(dir, AppInfo.Name + "*.lnk"));
            return found;
        }

        // 옛 판이 만든 시작 메뉴 폴더
        public static string OldLinkDir() { return Path.Combine(Programs(), AppInfo.Name); }

        // 「나의 캡처」 아이콘: 바탕화면(true) / 시작 메뉴(false)
        public static string IconPath(bool desk) { return Path.Combine(desk ? Desktop() : Programs(), AppInfo.Name + ".lnk"); }

        // 고정한 아이콘의 오른쪽 마우스 메뉴. WPF 가 없으면(Windows 가 아니면) 기록만 남긴다.
        public static void SetJumpLists(string exe) {
            try { ApplyJumpList(exe); } catch (Exception e) { Log.W("점프 목록 못 만듦 " + e.Message); }
        }
        public static void DeleteJumpLists() {
            try { ApplyJumpList(null); } catch (Exception e) { Log.W("점프 목록 못 지움 " + e.Message); }
        }

        // PresentationFramework loads only when this method is compiled, so a missing WPF throws
        // at the call, inside the caller's try. exe null applies an empty list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ApplyJumpList(string exe) {
            System.Windows.Shell.JumpList jl = new System.Windows.Shell.JumpList();
            if (exe != null)
                foreach (string[] t in new[] { new[] { "설정", "--settings" }, new[] { "마지막 캡처 다시 복사", "--copylast" }, new[] { "나의 캡처 창 열기", "--main" } })
                    jl.JumpItems.Add(new System.Windows.Shell.JumpTask { Title = t[0], Arguments = t[1], ApplicationPath = exe, IconResourcePath = exe });
            jl.Apply();
        }
    }
}
