/*
 * Settings reads key=value lines from the first candidate file that can be read, and Save writes
 * them back, trying the path last used first. Colors builds an HSL palette, finds the nearest
 * named colour and parses and normalizes hex text. Saver adds a one-pixel border and picks an
 * output file name that does not overwrite. Log appends timestamped lines under a lock, rolls the
 * file over past a size limit and reads back the most recent scroll section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace MyCapture
{
    // 나의 캡처 설정 — 읽을 때는 프로그램 폴더, 그다음 %AppData%\RalmeLor\MyCapture 에서 찾는다.
    // 쓸 때는 읽어 온 곳, 그다음 AppData, 마지막에 프로그램 폴더.
    internal class Settings
    {
        /// <summary>
        /// Holds "#RRGGBB" in upper case or "none", as produced by Colors.Normalize.
        /// </summary>
        public string Color = "#8EA9DB";
        public bool   FirstRunDone = false;
        public int    HotkeySet = 0;               // 무조건 Ctrl+Shift 가 붙는다. 키만 고른다.
        public static readonly string[] HotkeyNames = { "Ctrl+Shift+F7 / Ctrl+Shift+F8", "Ctrl+Shift+F9 / Ctrl+Shift+F10", "Ctrl+Shift+F11 / Ctrl+Shift+F12" };
        /// <summary>
        /// Each pair lines up by index with HotkeyNames; HotkeySet picks the row, and Load only
        /// accepts 0 to 2, so the index stays in range.
        /// </summary>
        public static readonly uint[][] HotkeyVk = { new uint[] { 0x76, 0x77 }, new uint[] { 0x78, 0x79 }, new uint[] { 0x7A, 0x7B } };
        public bool   LinksMade = false;
        public string PathUsed = "";               // 실제로 읽거나 저장한 설정 파일 경로
        /// <summary>
        /// Kept as text exactly as read; Save writes the line only when it is not empty.
        /// </summary>
        public string Leftover = "";

        // "영역 / 스크롤" 두 키의 표시 문구
        public string AreaKeyText   { get { return HotkeyNames[HotkeySet].Split('/')[0].Trim(); } }
        /// <summary>
        /// Both properties split the display name at '/'; e.g. HotkeySet 1 gives "Ctrl+Shift+F9"
        /// and "Ctrl+Shift+F10".
        /// </summary>
        public string ScrollKeyText { get { return HotkeyNames[HotkeySet].Split('/')[1].Trim(); } }

        private static string[] Candidates()
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalmeLor", "MyCapture");
            // Index 0 is the program folder and index 1 the AppData folder; Load and Save both
            // depend on this order.
            return new[] { Path.Combine(here, "마이캡처_설정.txt"), Path.Combine(fallback, "마이캡처_설정.txt") };
        }

        public static Settings Load()
        {
            var s = new Settings();
            foreach (string p in Candidates())
            {
                try
                {
                    if (!File.Exists(p)) continue;
                    // Lines without '=' and unknown keys are skipped; splitting at the first '='
                    // lets a value contain further '=' signs.
                    foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i < 0) continue;
                        string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                        // A colour that fails Normalize leaves the default in place.
                        if (k == "color") { var n = Colors.Normalize(v); if (n != null) s.Color = n; }
                        else if (k == "first_run_done") s.FirstRunDone = (v == "1");
                        else if (k == "links_made") s.LinksMade = (v == "1");
                        else if (k == "leftover") s.Leftover = v;
                        else if (k == "hotkey_set") { int hv; if (int.TryParse(v, out hv) && hv >= 0 && hv <= 2) s.HotkeySet = hv; }
                    }
                    // The first file read successfully wins and later candidates are never read; a
                    // read error moves on to the next file.
                    s.PathUsed = p;
                    return s;
                }
                catch { continue; }
            }
            return s;   // 파일이 없으면 처음 켠 것 — 여기서 쓰지 않는다.
        }

        public void Save()
        {
            // Only the keys Load understands are written, so a round trip keeps each known value.
            string text = "# 나의 캡처 설정 (직접 고치지 않아도 됩니다)\r\n"
                + "color=" + Color + "\r\n"
                + "first_run_done=" + (FirstRunDone ? "1" : "0") + "\r\n"
                + "hotkey_set=" + HotkeySet + "\r\n"
                + "links_made=" + (LinksMade ? "1" : "0") + "\r\n"
                + (string.IsNullOrEmpty(Leftover) ? "" : "leftover=" + Leftover + "\r\n");
            var tryPaths = new System.Collections.Generic.List<string>();
            // A path that was read or saved before comes first, so the file stays where it was
            // found.
            if (!string.IsNullOrEmpty(PathUsed)) tryPaths.Add(PathUsed);   // 원래 있던 쪽에 되돌려 쓴다
            var c = Candidates();
            tryPaths.Add(c[1]); tryPaths.Add(c[0]);                        // 그 다음은 AppData, 마지막에 폴더
            foreach (string p in tryPaths)
            {
                try
                {
                    // The folder is created before writing; the file is UTF-8 without a BOM. The
                    // first path that succeeds becomes PathUsed, and if all fail nothing is saved
                    // and no error is raised.
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllText(p, text, new UTF8Encoding(false));
                    PathUsed = p;
                    return;
                }
                catch { }
            }
        }
    }

    // 색 — 팔레트와 가장 가까운 이름
    internal static class Colors
    {
        /// <summary>
        /// -1 marks the gray column, which has no hue.
        /// </summary>
        static readonly int[] Hues = { -1, 0, 25, 48, 120, 170, 200, 225, 270, 320 };  // 빨강 주황 노랑 연두 초록 청록 하늘 파랑 보라 핑크
        static readonly int[] Lights = { 94, 86, 76, 66, 56, 46, 36, 26, 16 };         // 아주연한 … 진함

        public static string[,] Palette()
        {
            var p = new string[Lights.Length, Hues.Length];
            for (int r = 0; r < Lights.Length; r++)
                for (int c = 0; c < Hues.Length; c++)
                {
                    int h = Hues[c], l = Lights[r];
                    // The gray column maps lightness l to (l - 16) * 1.28, e.g. 94 gives 99.84 and
                    // 16 gives 0. Hue 48 uses saturation 95, every other hue 80.
                    p[r, c] = (h < 0) ? Hsl(0, 0, Math.Max(0, (l - 16) * 1.28))
                                      : Hsl(h, h == 48 ? 95 : 80, l);
                }
            return p;
        }

        /// <summary>
        /// Converts HSL (h in degrees, s and l in percent) to "#RRGGBB"; f(0), f(8), f(4) give R,
        /// G, B. For example, Hsl(0, 80, 56): a = 0.352, R = round(255 * 0.912) = 233, G = B =
        /// round(255 * 0.208) = 53, so "#E93535".
        /// </summary>
        static string Hsl(double h, double s, double l)
        {
            s /= 100; l /= 100;
            double a = s * Math.Min(l, 1 - l);
            Func<double, int> f = n =>
            {
                double k = (n + h / 30) % 12;
                return (int)Math.Round(255 * (l - a * Math.Max(-1, Math.Min(k - 3, Math.Min(9 - k, 1)))));
            };
            return string.Format("#{0:X2}{1:X2}{2:X2}", f(0), f(8), f(4));
        }

        // (이름, 색)
        static readonly string[][] Names = {
            new[]{"흰색","#FFFFFF"},new[]{"아주 연한 회색","#EEEEEE"},new[]{"연한 회색","#D0D0D0"},new[]{"회색","#A0A0A0"},new[]{"진한 회색","#5A5A5A"},new[]{"검정","#000000"},
            new[]{"빨강","#E53935"},new[]{"진한 빨강","#A01818"},new[]{"연한 빨강","#F4A6A6"},new[]{"분홍","#F06FAA"},new[]{"연한 분홍","#F8D3E4"},new[]{"자주","#A0186E"},
            new[]{"주황","#ED7D31"},new[]{"연한 주황","#F8C8A4"},new[]{"살구색","#FBE2D5"},new[]{"갈색","#8B4513"},new[]{"진한 갈색","#4E2A12"},
            new[]{"노랑","#FFD400"},new[]{"연한 노랑","#FFF2B3"},new[]{"겨자색","#C9A400"},new[]{"황토색","#8C6D00"},new[]{"올리브","#697A60"},
            new[]{"연두","#92D050"},new[]{"연한 연두","#D7F2C2"},
            new[]{"초록","#22B14C"},new[]{"진한 초록","#0B5D1E"},
            new[]{"청록","#1ABC9C"},new[]{"연한 청록","#C9F3EA"},new[]{"진한 청록","#0E6655"},
            new[]{"하늘색","#5DADE2"},new[]{"연한 하늘색","#D6EEF8"},
            new[]{"파랑","#2E64D8"},new[]{"연한 파랑","#8EA9DB"},new[]{"아주 연한 파랑","#DCE5F7"},new[]{"남색","#12267A"},
            new[]{"보라","#8E44AD"},new[]{"연한 보라","#D9C2EC"},new[]{"진한 보라","#4A1A6B"},
        };

        // 가장 가까운 이름
        public static string NameOf(string hex)
        {
            // "none" is handled first because Parse cannot read it.
            if (hex == "none") return "테두리 없음";
            var c = Parse(hex);
            string best = ""; double bestD = double.MaxValue;
            foreach (var nm in Names)
            {
                var o = Parse(nm[1]);
                double rmean = (c.R + o.R) / 2.0;
                int dr = c.R - o.R, dg = c.G - o.G, db = c.B - o.B;
                // Weighted squared RGB distance: red weighs more as the mean red grows and blue
                // weighs less, with green fixed at 4. No square root is needed just to rank, and
                // on a tie the earlier name is kept.
                double d = (2 + rmean / 256) * dr * dr + 4 * dg * dg + (2 + (255 - rmean) / 256) * db * db;
                if (d < bestD) { bestD = d; best = nm[0]; }
            }
            return best;
        }

        public static System.Drawing.Color Parse(string hex)
        {
            // Skips the first character and reads six hex digits; e.g. "#112233" gives R 17, G 34,
            // B 51. Three-digit forms must go through Normalize first.
            int v = Convert.ToInt32(hex.Substring(1), 16);
            return System.Drawing.Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
        }
        public static string Hex(System.Drawing.Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }

        // "008B8B" "#ff2222" "F22" "none" 을 받는다. 못 알아들으면 null.
        public static string Normalize(string v)
        {
            if (v == null) return null;
            v = v.Trim().ToUpperInvariant();
            if (v == "NONE") return "none";
            if (v.StartsWith("#")) v = v.Substring(1);
            // Short form is doubled digit by digit, e.g. "F22" becomes "FF2222".
            if (v.Length == 3) v = "" + v[0] + v[0] + v[1] + v[1] + v[2] + v[2];
            if (v.Length != 6) return null;
            foreach (char ch in v) if (!Uri.IsHexDigit(ch)) return null;
            return "#" + v;
        }
    }

    internal static class Saver
    {
        // 색을 1px 외곽선으로 두른다. "none" 이면 그대로 복사한다.
        public static Bitmap WithBorder(Bitmap src, string color)
        {
            // Even "none" returns a new bitmap, so the caller always owns and disposes the result.
            if (color == "none") return new Bitmap(src);
            // Two pixels larger in each direction; clearing it to the border colour and drawing
            // the source at (1, 1) leaves only a one-pixel ring of that colour.
            var b = new Bitmap(src.Width + 2, src.Height + 2, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Colors.Parse(color));
                g.DrawImageUnscaled(src, 1, 1);
            }
            return b;
        }

        // "마이캡처_20260805_134200.png" — 이미 있으면 덮어쓰지 않고 뒤에 번호를 붙인다
        public static string OutDirOverride = null;  // 테스트가 임시 폴더로 갈 수 있게 (평소에는 다운로드 폴더)

        public static string NewPath(string stamp, string suffix)
        {
            // A failure to create the folder is ignored here; it surfaces when the file is
            // written.
            string dir = OutDirOverride ?? Native.DownloadsFolder();
            try { Directory.CreateDirectory(dir); } catch { }
            string baseName = "마이캡처_" + stamp + suffix;
            string p = Path.Combine(dir, baseName + ".png");
            int n = 2;
            // Numbering starts at 2, e.g. a second file in the same second gets "(2)" before
            // ".png".
            while (File.Exists(p)) { p = Path.Combine(dir, baseName + "(" + n + ").png"); n++; }
            return p;
        }

        public static string Stamp() { return DateTime.Now.ToString("yyyyMMdd_HHmmss"); }
    }

    // 기록 파일 — 300KB 를 넘으면 .old 로 넘긴다
    internal static class Log
    {
        /// <summary>
        /// Serializes writes and reads within this process.
        /// </summary>
        static readonly object L = new object();
        /// <summary>
        /// Chosen once, when the type is first used.
        /// </summary>
        public static string FilePath = PickPath();

        private static string PickPath()
        {
            string here = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "마이캡처_기록.txt");
            try
            {
                // 폴더에 기록 파일이 이미 있고 쓸 수 있을 때만 폴더에 쓴다 — 아니면 AppData 로 간다
                if (!System.IO.File.Exists(here)) throw new System.IO.IOException("v2.0.1: 새 폴더에는 기록을 AppData 에");
                // Opening for append tests that the file can be written without changing it.
                using (new System.IO.FileStream(here, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite)) { }
                return here;
            }
            catch
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalmeLor", "MyCapture");
                // If even the AppData folder cannot be made, the program-folder path is used
                // anyway.
                try { System.IO.Directory.CreateDirectory(dir); return System.IO.Path.Combine(dir, "마이캡처_기록.txt"); }
                catch { return here; }   // 쓸 곳이 없으면 그냥 시도만 한다
            }
        }

        // 마지막 "스크롤 시작" 부터의 기록 (없으면 끝 60줄), 최대 max 줄
        public static System.Collections.Generic.List<string> LastScroll(int max)
        {
            var lines = new System.Collections.Generic.List<string>();
            lock (L)
                try
                {
                    var all = System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8);
                    int start = -1;
                    for (int i = all.Length - 1; i >= 0; i--) if (all[i].Contains("스크롤 시작")) { start = i; break; }
                    if (start < 0) start = Math.Max(0, all.Length - 60);
                    for (int i = start; i < all.Length && lines.Count < max; i++) lines.Add(all[i]);
                }
                catch (Exception ex) { lines.Add("(기록을 읽지 못함: " + ex.Message + ")"); }
            return lines;
        }

        public static void W(string s)
        {
            lock (L)
                try
                {
                    // 300KB 를 넘으면 전에 쓰던 파일을 .old 로 넘긴다
                    var fi = new System.IO.FileInfo(FilePath);
                    // The size is checked before appending, so the file can grow a little past
                    // 300,000 bytes; any older .old file is deleted before the rename.
                    if (fi.Exists && fi.Length > 300000) { System.IO.File.Delete(FilePath + ".old"); System.IO.File.Move(FilePath, FilePath + ".old"); }
                    System.IO.File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + "\r\n", System.Text.Encoding.UTF8);
                }
                catch { }   // 기록 실패가 캡처를 막으면 안 된다
        }
    }
}
