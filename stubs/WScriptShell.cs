// Windows 대역: WScript.Shell (Windows Script Host 의 COM 개체, 바로가기 .lnk 만들기)
// Mono 의 Interaction.CreateObject("WScript.Shell") 이 ProgId 로 이 클래스를 만든다.
// 바로가기는 .lnk 대신 "이름=값" 줄로 쓴 글 파일이다.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IWshRuntimeLibrary {
    [ProgId("WScript.Shell")]
    public class WshShell {
        public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
    }

    // 파일이 있으면 그 내용을 읽어 두고, Save 가 다시 쓴다
    public class WshShortcut {
        readonly string path;
        public string TargetPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string IconLocation { get; set; } = "";

        public WshShortcut(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                int i = line.IndexOf('=');
                if (i < 0) continue;
                string k = line.Substring(0, i), v = line.Substring(i + 1);
                if (k == "TargetPath") TargetPath = v;
                else if (k == "Arguments") Arguments = v;
                else if (k == "IconLocation") IconLocation = v;
            }
        }

        public void Save() {
            File.WriteAllText(path, "TargetPath=" + TargetPath + "\nArguments=" + Arguments + "\nIconLocation=" + IconLocation + "\n", new UTF8Encoding(false));
        }
    }
}
