/*
 * Runs the area, colour and text tools end to end, over a test window drawn at a known place on
 * the screen. App.Area opens the overlay, and xdotool drives the real pointer and keys over it.
 * Results are read back from App.Last, from the clipboard through xclip and from the text of any
 * open Toast. Because the overlay's coordinates match screen coordinates here, the screen points
 * chosen below land on known colours and text rows of the test window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MyCapture.Tests {
    // 일 2·3·4 (영역 캡처·색 추출·텍스트 복사): 알려진 창 위에서 App.Area 를 띄우고, 고르기 창을 xdotool 로 사용자처럼 다룬다
    public class CaptureTests {
        /// <summary>
        /// The expected text; the text test compares the clipboard against these lines joined by
        /// CRLF or by spaces.
        /// </summary>
        static readonly string[] Lines = { "나의 캡처 글자 읽기 시험", "Hello World 2024 capture", "한국어와 English 섞인 줄입니다" };
        /// <summary>
        /// Created once and left open for later tests; ShowPage returns early when it already
        /// exists.
        /// </summary>
        static Form page;

        // 화면 (100,100) 에 600×300 흰 창: 위에 파랑 #3366CC (100..299) · 초록 #22AA44 (300..499) 칸 (높이 100), 아래에 글자 세 줄
        static void ShowPage() {
            Harness.On(() => {
                if (page != null) return;
                page = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 600, 300),
                                  BackColor = Color.White, TopMost = true, ShowInTaskbar = false };
                page.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 200, 100), BackColor = Color.FromArgb(0x33, 0x66, 0xCC) });
                page.Controls.Add(new Panel { Bounds = new Rectangle(200, 0, 200, 100), BackColor = Color.FromArgb(0x22, 0xAA, 0x44) });
                Font f = new Font("NanumGothic", 20, GraphicsUnit.Pixel);
                // Labels at page y 125, 165 and 205, which is screen y 225, 265 and 305, so a drag
                // from y 210 to 350 covers all three.
                for (int i = 0; i < 3; i++) page.Controls.Add(new Label { Text = Lines[i], Font = f, ForeColor = Color.Black, AutoSize = true, Left = 10, Top = 125 + i * 40 });
                page.Show();
            });
            // Gives the window time to paint before the screen is frozen.
            Thread.Sleep(300);
        }

        static SelectForm Overlay() {
            ShowPage();
            // Begin, because the overlay is modal.
            Harness.Begin(() => Harness.App.Area());
            Assert.True(Harness.Wait(() => Application.OpenForms.OfType<SelectForm>().Any(f => f.Visible)));
            // Lets the overlay finish drawing before the test moves the pointer over it.
            Thread.Sleep(400);
            return Harness.Open<SelectForm>();
        }
        /// <summary>
        /// True while any SelectForm is still open, shown or not.
        /// </summary>
        static bool Open() { return Harness.On(() => Application.OpenForms.OfType<SelectForm>().Any()); }
        static void Closed() { Assert.True(Harness.Wait(() => !Application.OpenForms.OfType<SelectForm>().Any())); }

        static void Drag(int x1, int y1, int x2, int y2) {
            // Moves in two steps with pauses, so the form gets MouseMove events while the button
            // is down, not only the press and the release.
            Harness.Xdo("mousemove " + x1 + " " + y1 + " mousedown 1 mousemove " + (x1 + x2) / 2 + " " + (y1 + y2) / 2 + " sleep 0.1 mousemove " + x2 + " " + y2 + " sleep 0.1 mouseup 1");
        }
        // 위쪽 단추 줄의 단추·확인란을 클릭한다
        static void Press(SelectForm sf, string text) {
            Point p = Harness.On(() => {
                // Searches the bar, Controls[0], by text, so it finds the buttons and the checkbox
                // alike.
                Control c = sf.Controls[0].Controls.Cast<Control>().First(b => b.Text == text);
                return c.PointToScreen(new Point(c.Width / 2, c.Height / 2));
            });
            Harness.Xdo("mousemove " + p.X + " " + p.Y + " click 1");
        }
        static string ToastText() {
            // Joins the text of every child control of every open Toast.
            return Harness.On(() => string.Join(" ", Application.OpenForms.OfType<Toast>().SelectMany(t => t.Controls.Cast<Control>()).Select(c => c.Text)));
        }

        [Fact]
        public void AreaDragCopiesCropWithBorder_CancelAndEmptyDragCopyNothing() {
            // A marker: if '-' is still on the clipboard later, nothing was copied.
            Harness.On(() => Clipboard.SetText("-"));
            Bitmap before = Harness.On(() => Harness.App.Last);
            // Esc · 오른쪽 클릭: 닫히고 아무것도 복사하지 않는다
            Overlay(); Harness.Xdo("key Escape"); Closed();
            // click 3 is the right button, which cancels on release.
            Overlay(); Harness.Xdo("mousemove 300 300 click 3"); Closed();
            // Same, not Equal: Last must still be the very same bitmap object.
            Assert.Same(before, Harness.On(() => Harness.App.Last));
            Assert.Equal("-", Harness.ClipText());

            // 클릭만, 너비 0 의 드래그: 고른 것이 없어 그대로 다시 드래그를 기다린다
            Overlay(); Harness.Xdo("mousemove 150 130 click 1"); Drag(150, 130, 150, 180);
            // A plain click and a drag of width 0 are both dropped, so the overlay must still be
            // open.
            Assert.True(Open());
            // 파랑·초록 경계(300)를 걸친 200×50
            Drag(150, 130, 350, 180); Closed();
            string[] px = Harness.On(() => {
                Bitmap l = Harness.App.Last;
                // Collects the size, two opposite border corners, the first and last inner pixels,
                // and the current border colour.
                return new[] { l.Width + "x" + l.Height, Colors.Hex(l.GetPixel(0, 0)), Colors.Hex(l.GetPixel(201, 51)), Colors.Hex(l.GetPixel(1, 1)), Colors.Hex(l.GetPixel(200, 50)), Harness.App.S.Color };
            });
            // 202 × 52 is the 200 × 50 crop plus a one-pixel border; inner (1,1) is screen
            // (150,130), in blue, and (200,50) is screen (349,179), in green.
            Assert.Equal(new[] { "202x52", px[5], px[5], "#3366CC", "#22AA44" }, px.Take(5));
            Assert.Contains("200 × 50", ToastText());
        }

        [Fact]
        public void ColourToolClickCopiesPixelHex() {
            Harness.On(() => Clipboard.SetText("-"));
            // Switches the tool on the bar first, so the next left click picks a colour.
            SelectForm sf = Overlay(); Press(sf, "색 추출");
            // Screen (400,150) lies in the green panel.
            Harness.Xdo("mousemove 400 150 click 1"); Closed();
            Assert.Equal("#22AA44", Harness.ClipText());
            Assert.Contains("#22AA44", ToastText());
        }

        [Fact]
        public void TextToolCopiesLinesOrOneLine_BlankAndNoKorean() {
            Harness.On(() => Clipboard.SetText("-"));
            // JoinLines is static and survives earlier runs, so it is reset first.
            SelectForm.JoinLines = false;
            // The drag from (105,210) to (500,350) takes in all three label rows.
            SelectForm sf = Overlay(); Press(sf, "텍스트 복사"); Drag(105, 210, 500, 350); Closed();
            Assert.Equal(string.Join("\r\n", Lines), Harness.ClipText());
            Assert.Contains("3줄", ToastText());

            // [한 줄로] 는 다음 캡처에도 남는다
            sf = Overlay(); Press(sf, "텍스트 복사"); Press(sf, "한 줄로"); Drag(105, 210, 500, 350); Closed();
            Assert.Equal(string.Join(" ", Lines), Harness.ClipText());
            Assert.True(SelectForm.JoinLines);
            // This drag is expected to cover only blank page.
            sf = Overlay(); Press(sf, "텍스트 복사"); Drag(520, 210, 690, 390); Closed();
            Assert.Contains("글자를 찾지 못했습니다", ToastText());
            // Reset so later tests start from separate lines.
            SelectForm.JoinLines = false;

            // kor 가 없는 tessdata: 한국어 글자 읽기 설치 안내
            string old = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
            string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tess_" + Guid.NewGuid().ToString("N"))).FullName;
            // With TESSDATA_PREFIX pointing at a new empty folder, no Korean recognition data can
            // be found, so a message box about text recognition must appear.
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", empty);
            // finally puts back the old value, which may be null, and removes the folder, which is
            // still empty, even when an assertion fails.
            try {
                sf = Overlay(); Press(sf, "텍스트 복사"); Drag(105, 210, 500, 350);
                Assert.Contains("광학 문자 인식", Harness.Box());
                Closed();
            } finally { Environment.SetEnvironmentVariable("TESSDATA_PREFIX", old); Directory.Delete(empty); }
        }
    }
}
