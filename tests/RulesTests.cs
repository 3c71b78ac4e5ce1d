/*
 * Checks the rules the app rests on without starting it: settings save and lookup order, colour
 * normalising, names and the palette, the one-pixel border, log rollover with the scroll tail used
 * in reports, and which exe names are recognised. The settings test writes to both the program
 * folder and AppData. KeepHere therefore restores the program-folder file, which Harness also
 * uses, and deletes the AppData copy afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace MyCapture.Tests {
    // 모든 일이 기대는 규칙: 설정 파일, 색, 테두리, 기록, 실행 파일 이름
    public class RulesTests {
        /// <summary>
        /// The first of the two places Load looks.
        /// </summary>
        static readonly string Here = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "마이캡처_설정.txt");
        /// <summary>
        /// The fallback under AppData, used when the program folder has no file.
        /// </summary>
        static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalmeLor", "MyCapture", "마이캡처_설정.txt");

        // 프로그램 폴더의 설정 파일은 시험 틀의 것이므로 시험이 끝나면 되돌린다
        static void KeepHere(Action a) {
            // null means no file existed before, so finally deletes instead of restoring.
            string kept = File.Exists(Here) ? File.ReadAllText(Here) : null;
            try { a(); }
            finally { if (kept != null) File.WriteAllText(Here, kept); else File.Delete(Here); if (File.Exists(Data)) File.Delete(Data); }
        }

        [Fact]
        public void SettingsRoundTripAndWhereTheyLive() {
            KeepHere(() => {
                // PathUsed = Here makes Save write to the program folder.
                var s = new Settings { Color = "#112233", FirstRunDone = true, HotkeySet = 2, LinksMade = true, Leftover = "/old/마이캡처_v1.9.0.exe", PathUsed = Here };
                s.Save();
                var r = Settings.Load();
                // All six fields are compared at once, so one failure shows every value.
                Assert.Equal(new object[] { "#112233", true, 2, true, "/old/마이캡처_v1.9.0.exe", Here },
                             new object[] { r.Color, r.FirstRunDone, r.HotkeySet, r.LinksMade, r.Leftover, r.PathUsed });
                // 남은 파일 표지가 없으면 그 줄을 쓰지 않는다
                r.Leftover = ""; r.Save();
                Assert.DoesNotContain("leftover", File.ReadAllText(Here));

                // 프로그램 폴더가 AppData 보다 먼저
                Directory.CreateDirectory(Path.GetDirectoryName(Data));
                File.WriteAllText(Data, "color=#AAAAAA\r\n");
                // With both files present, the program folder's file wins.
                Assert.Equal("#112233", Settings.Load().Color);
                File.Delete(Here);
                // With the program folder's file gone, Load falls back to AppData and reports that
                // path in PathUsed.
                var d = Settings.Load();
                Assert.Equal("#AAAAAA", d.Color);
                Assert.Equal(Data, d.PathUsed);

                // 못 읽는 색, 0..2 밖의 단축키 묶음은 기본값 그대로
                File.WriteAllText(Data, "color=#12345G\r\nhotkey_set=3\r\nfirst_run_done=1\r\n");
                // first_run_done=1 still applies when the other lines are rejected, so each line
                // is judged on its own.
                var bad = Settings.Load();
                Assert.Equal("#8EA9DB", bad.Color);
                Assert.Equal(0, bad.HotkeySet);
                Assert.True(bad.FirstRunDone);
            });
        }

        [Fact]
        public void ColoursNormalizeNameAndPalette() {
            // Three digits are doubled and letters raised to capitals, while spaces and a leading
            // # are trimmed.
            Assert.Equal("#FF2222", Colors.Normalize("F22"));
            Assert.Equal("#008B8B", Colors.Normalize("008b8b"));
            Assert.Equal("#FF2222", Colors.Normalize(" #ff2222 "));
            // Any capitalisation of none comes back as lower-case none; five digits, non-hex
            // letters or null give null.
            Assert.Equal("none", Colors.Normalize("None"));
            Assert.Null(Colors.Normalize("#12345"));
            Assert.Null(Colors.Normalize("GG0000"));
            Assert.Null(Colors.Normalize(null));

            Assert.Equal("빨강", Colors.NameOf("#E53A36"));
            Assert.Equal("연한 파랑", Colors.NameOf("#8EA9DB"));
            Assert.Equal("테두리 없음", Colors.NameOf("none"));

            // 팔레트 9 × 10 칸: 칸마다 다른 색이고, 골랐을 때 표시가 맞도록 Normalize 와 같은 글꼴
            string[,] p = Colors.Palette();
            Assert.Equal(9, p.GetLength(0));
            Assert.Equal(10, p.GetLength(1));
            var all = p.Cast<string>().ToList();
            // Every entry is already normalised, so saving a picked swatch cannot change how it is
            // shown.
            Assert.All(all, c => Assert.Equal(c, Colors.Normalize(c)));
            // 90 distinct values across 9 × 10 cells means no colour repeats.
            Assert.Equal(90, all.Distinct().Count());
            Assert.Equal("#000000", p[8, 0]);
        }

        [Fact]
        public void BorderIsOnePixelOfTheColourOrNone() {
            using (var src = new Bitmap(3, 2)) {
                using (var g = Graphics.FromImage(src)) g.Clear(Color.Red);
                // The border adds one pixel on each side, so 3 × 2 becomes 5 × 4 and source pixel
                // (2,1) lands on (3,2).
                using (var b = Saver.WithBorder(src, "#00FF00")) {
                    Assert.Equal(new Size(5, 4), b.Size);
                    Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), b.GetPixel(0, 3).ToArgb());
                    Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), b.GetPixel(4, 0).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), b.GetPixel(1, 1).ToArgb());
                    Assert.Equal(Color.Red.ToArgb(), b.GetPixel(3, 2).ToArgb());
                }
                // none still returns a separate bitmap of the same size, so disposing the result
                // never disposes the source.
                using (var n = Saver.WithBorder(src, "none")) {
                    Assert.NotSame(src, n);
                    Assert.Equal(src.Size, n.Size);
                    Assert.Equal(Color.Red.ToArgb(), n.GetPixel(0, 0).ToArgb());
                }
            }
        }

        [Fact]
        public void LogRollsOverAndLastScrollStartsAtTheMarker() {
            // FilePath is static and swapped for a temp file, then restored in finally.
            string kept = Log.FilePath, f = Path.GetTempFileName();
            try {
                Log.FilePath = f;
                // A file of 300001 bytes is rolled over whole into .old, and the new line starts a
                // fresh, small file.
                File.WriteAllText(f, new string('x', 300001));
                Log.W("새 기록");
                Assert.Equal(300001, new FileInfo(f + ".old").Length);
                Assert.Contains("새 기록", File.ReadAllText(f));
                Assert.True(new FileInfo(f).Length < 100);

                // 「스크롤 시작」이 없으면 끝 60줄
                File.WriteAllLines(f, Enumerable.Range(1, 100).Select(i => "줄 " + i));
                var tail = Log.LastScroll(400);
                Assert.Equal(60, tail.Count);
                Assert.Equal("줄 41", tail[0]);
                File.AppendAllText(f, "스크롤 시작(v1.8) 범위=1\r\n다음 줄\r\n");
                // Once a marker exists, only the last marker and the lines after it are returned.
                Assert.Equal(new[] { "스크롤 시작(v1.8) 범위=1", "다음 줄" }, Log.LastScroll(400));
                // With a limit of 1, a single line comes back.
                Assert.Single(Log.LastScroll(1));
            } finally { Log.FilePath = kept; File.Delete(f); File.Delete(f + ".old"); }
        }

        [Fact]
        public void OurExeNames() {
            Version v;
            // A name may have an underscore or a space before v, with two or three version parts;
            // a copy suffix, an unrelated name or null is rejected.
            Assert.True(AppInfo.IsOurName("마이캡처_v2.0.3", out v));
            Assert.Equal(new Version(2, 0, 3), v);
            Assert.True(AppInfo.IsOurName("나의 캡처 v1.9", out v));
            Assert.Equal(new Version(1, 9), v);
            Assert.False(AppInfo.IsOurName("마이캡처_v2.0.3 (1)", out v));
            Assert.False(AppInfo.IsOurName("mono-sgen", out v));
            Assert.False(AppInfo.IsOurName(null, out v));
            // True when a command line names one of our exe files.
            Assert.True(AppInfo.MentionsOurExe("\"C:\\앱\\마이캡처_v1.9.0.exe\" \"%1\""));
            Assert.False(AppInfo.MentionsOurExe("\"C:\\앱\\other.exe\" --tray"));
            Assert.False(AppInfo.MentionsOurExe(null));
        }
    }
}
