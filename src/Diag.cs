/*
 * Records a scroll capture of a screen region into numbered PNG files, then plays the recording
 * back in place of the live screen. Recorder puts the cursor at the region centre and sends wheel
 * steps downward. At each new position it saves one to three differing grabs, named by the step
 * counter q, and finally writes 정보.txt with the ranges and 자리.txt with one line per position.
 * Replay reads the same folder: 정보.txt gives the region and the captured range, file names give
 * positions, and Wheel moves a cursor that Grab uses to pick a file and crop the requested
 * rectangle. SameBits is the pixel test that both recording and deduplication rely on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MyCapture
{
    // ============================================================
    //  진단 모드 — 사용자 PC에서 받을 녹화기
    //
    //  "이 영역만 찍어서" 보내 주시면 이걸 로컬에서 재생해,
    //  — 화면을 안 움직이고(재생 마우스는 별도)
    //  — 손으로 했던 것과 같은 자리를 같은 순서로
    //  돕니다.
    //
    //  기록: 화면 = 실제 그림, 자리 = 할 때 어디였나
    //  재생: 실제 그림을 그 코드에 맞춰 다시 쌓음
    // ============================================================

    static class Diag
    {
        // 홈 = 설치 폴더/_진단
        public static string Root
        {
            // Folder under the application base directory; Recorder writes each session into a
            // timestamped subfolder here.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_진단"); }
        }

        // 진단 모드 — 켜기 파일이 있으면 켜짐
        public static bool On
        {
            get
            {
                // Only the file's existence matters, not its contents; any exception while
                // checking counts as off.
                try { return File.Exists(Path.Combine(Root, "진단켜기.txt")); }
                catch { return false; }
            }
        }

        /// <summary>
        /// True when both bitmaps have the same size and every pixel's RGB matches, ignoring alpha;
        /// a size mismatch returns false before anything is locked.
        /// </summary>
        public static bool SameBits(Bitmap a, Bitmap b)
        {
            if (a.Width != b.Width || a.Height != b.Height)
            {
                return false;
            }
            Rectangle rc = new Rectangle(0, 0, a.Width, a.Height);
            // Both bitmaps are locked as 32bpp so each pixel is one int and a row copies as Width
            // ints; Stride is used for row offsets because it can be larger than Width*4.
            BitmapData da = a.LockBits(rc, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            BitmapData db = b.LockBits(rc, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                int w = a.Width;
                int[] ra = new int[w];
                int[] rb = new int[w];
                for (int y = 0; y < a.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(da.Scan0, y * da.Stride), ra, 0, w);
                    Marshal.Copy(IntPtr.Add(db.Scan0, y * db.Stride), rb, 0, w);
                    for (int x = 0; x < w; x++)
                    {
                        // The 0xFFFFFF mask drops the top byte, so a difference in alpha alone
                        // does not count.
                        if (((ra[x] ^ rb[x]) & 0xFFFFFF) != 0)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            finally
            {
                // Unlocking also runs on the early false return inside the loop.
                a.UnlockBits(da);
                b.UnlockBits(db);
            }
        }
    }

    /// <summary>
    /// Scrolls a region step by step and stores what it shows; R is the requested region and RR the
    /// range actually grabbed. Run blocks until Stop, StopIf, unchanged content, the step limit or
    /// an exception ends it, and EndReason records which one.
    /// </summary>
    class Recorder
    {
        readonly Rectangle R;
        Rectangle RR;

        public string Dir;
        /// <summary>
        /// Number of positions saved; Files counts PNGs, one to three per position.
        /// </summary>
        public int Positions;
        public int Files;
        public string EndReason = "";
        /// <summary>
        /// Stop and StopIf are checked once per loop pass, so stopping can lag by one sleep and
        /// grab.
        /// </summary>
        public volatile bool Stop;
        public Func<bool> StopIf;
        /// <summary>
        /// Called with Positions after each saved position, on the thread that runs Run.
        /// </summary>
        public Action<int> OnProgress;

        public Recorder(Rectangle region)
        {
            this.R = region;
        }

        public void Run()
        {
            // 이름은 사용자가 건드릴 일이 없으니 컴퓨터가 읽기 좋게
            Dir = Path.Combine(Diag.Root, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(Dir);
            // Every wheel step is sent after putting the cursor back on this centre point.
            Point mp = new Point(R.X + R.Width / 2, R.Y + R.Height / 2);
            Native.SetCursorPos(mp.X, mp.Y);
            Thread.Sleep(150);
            // RR grows down to the bottom of the window under the centre only when that edge lies
            // below R by less than 400 px; e.g. R.Y=100, Height=500 (Bottom 600) and a window
            // bottom of 750 give RR.Height 650, while a bottom of 1100 leaves RR equal to R.
            int bottom = Native.WindowBottomAt(mp);
            RR = R;
            if (bottom > R.Bottom && bottom - R.Bottom < 400)
            {
                RR.Height = bottom - R.Y;
            }
            // Collects key=value lines that Replay's constructor parses back; it reads only 범위 and
            // 찍은범위.
            StringBuilder info = new StringBuilder();
            info.AppendLine("범위=" + R.X + "," + R.Y + "," + R.Width + "," + R.Height);
            info.AppendLine("찍은범위=" + RR.X + "," + RR.Y + "," + RR.Width + "," + RR.Height);
            info.AppendLine("창아래끝=" + bottom);
            info.AppendLine("창=" + Native.ClassAt(mp) + " DPI=" + Native.DpiMode);
            Log.W("진단 녹화 시작 " + Dir + " 범위=" + R +
                " 찍은범위=" + RR + " 창아래끝=" + bottom);

            StringBuilder plan = new StringBuilder();
            // q counts steps of fine (30 wheel units), and notch/fine = 4 such steps make one 120
            // notch.
            const int notch = 120;
            const int fine = 30;
            int q = 0;
            int dir = 1;
            int stuck = 0;
            Bitmap prev = null;
            try
            {
                while (!Stop && (StopIf == null || !StopIf.Invoke()))
                {
                    // Waits for the scroll to settle before grabbing.
                    Thread.Sleep(380);
                    Bitmap cur = Native.Grab(RR);
                    // An unchanged picture means the last wheel step moved nothing.
                    if (prev != null && Diag.SameBits(cur, prev))
                    {
                        // This applies only right after the first fine step (one position saved,
                        // q=1): the loop switches to whole notches with dir=4, sends one notch and
                        // sets q=4, so q keeps counting in fine units.
                        if (q == dir && dir == 1 && Positions == 1)
                        {
                            cur.Dispose();
                            dir = notch / fine;
                            Native.SetCursorPos(mp.X, mp.Y);
                            Native.WheelDelta(-notch);
                            q = dir;
                            plan.AppendLine("# 잘게 돌린 휠 안 들음 → 한 칸 단위");
                            continue;
                        }
                        // Two unchanged grabs in a row end the recording; after the first one, the
                        // loop waits 700 ms and resends the step without advancing q.
                        stuck++;
                        cur.Dispose();
                        if (stuck >= 2)
                        {
                            EndReason = "화면 끝"; break;
                        }
                        Thread.Sleep(700);
                        Native.SetCursorPos(mp.X, mp.Y);
                        Native.WheelDelta(-fine * dir);
                        continue;
                    }
                    stuck = 0;
                    // 같은 자리를 몇 번 더 찍어 달라진 것만 b, c로 저장
                    Save(cur, q, 'a');
                    // extra keeps cur plus each later grab that differs from the last kept one;
                    // the suffix follows the attempt index, so a position can end up with a, ab,
                    // ac or abc.
                    List<Bitmap> extra = new List<Bitmap> { cur };
                    for (int i = 1; i < 3; i++)
                    {
                        Thread.Sleep(120);
                        Bitmap g = Native.Grab(RR);
                        if (!Diag.SameBits(g, extra[extra.Count - 1]))
                        {
                            extra.Add(g);
                            Save(g, q, (char)('a' + i));
                        }
                        else
                        {
                            g.Dispose();
                        }
                    }
                    // Plan line: position q, number of files saved there, and wall-clock time.
                    plan.AppendLine(q + " " + extra.Count + " " +
                        DateTime.Now.ToString("HH:mm:ss.fff"));
                    Positions++;
                    if (prev != null) prev.Dispose();
                    // prev must be a copy because cur is disposed together with extra just below.
                    prev = new Bitmap(cur);
                    foreach (Bitmap b in extra) b.Dispose();

                    if (OnProgress != null) OnProgress(Positions);
                    // Limit of 2400 fine steps, which is 600 notches.
                    if (q >= 2400)
                    {
                        EndReason = "안전 장치"; break;
                    }
                    Native.SetCursorPos(mp.X, mp.Y);
                    Native.WheelDelta(-fine * dir);
                    q += dir;
                }
                // An empty EndReason here means the loop ended through Stop or StopIf.
                if (EndReason == "") EndReason = "멈춤";
            }
            catch (Exception e)
            {
                EndReason = "오류 " + e.Message;
                Log.W("진단 녹화 오류 " + e);
            }
            finally
            {
                if (prev != null)
                    prev.Dispose();
            }
            info.AppendLine("끝=" + EndReason + " 자리=" + Positions + " 파일=" + Files);
            // Both files are written without a BOM, including after an exception caught above.
            File.WriteAllText(Path.Combine(Dir, "정보.txt"), info.ToString(),
                new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(Dir, "자리.txt"), plan.ToString(),
                new UTF8Encoding(false));
            Log.W("진단 녹화 끝 자리=" + Positions + " 파일=" + Files +
                " 이유=" + EndReason);
            Native.SetCursorPos(mp.X, mp.Y);
            // Scrolls back up by q/4 + 2 notches; e.g. q=40 sends 12 notches of +120.
            for (int i = 0; i < q / (notch / fine) + 2; i++)
            {
                Native.WheelDelta(notch);
                Thread.Sleep(15);
            }
        }

        // 위치 번호는 q로 쓴다 — 이름 순서가 곧 돈 순서
        void Save(Bitmap b, int q, char v)
        {
            // Names look like q0012b.png; four-digit zero padding keeps name order equal to
            // position order up to q 9999, and Replay reads the position back from characters 1 to
            // 4.
            string path = Path.Combine(Dir, "q" + q.ToString("0000") + v + ".png");
            b.Save(path, ImageFormat.Png);
            Files++;
        }
    }

    // 같은 일을 다시 해 볼 수 있게 — 기록한 그림을 재생
    class Replay
    {
        public Rectangle R;   // 처음 잡는 영역
        public Rectangle RR;  // 실제로 찍는 범위(아래로 늘림)
        public int Cur;
        public int MaxQ;

        /// <summary>
        /// Loads a session folder: it parses R and RR from 정보.txt and groups every q*.png by the
        /// four digits after q. Other keys such as 끝 are skipped, and a malformed 범위 line throws.
        /// </summary>
        public Replay(string dir)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "정보.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string k = line.Substring(0, eq);
                if (k != "범위" && k != "찍은범위")
                {
                    continue;
                }
                string[] p = line.Substring(eq + 1).Split(',');
                Rectangle q = new Rectangle(int.Parse(p[0]), int.Parse(p[1]),
                    int.Parse(p[2]), int.Parse(p[3]));
                if (k == "범위")
                {
                    R = q;
                }
                else
                {
                    RR = q;
                }
            }
            foreach (string f in Directory.GetFiles(dir, "q*.png"))
            {
                string nm = Path.GetFileNameWithoutExtension(f);
                // q0012a.png → 위치 0012
                int q = int.Parse(nm.Substring(1, 4), System.Globalization.CultureInfo.InvariantCulture);
                List<string> list;
                if (!pos.TryGetValue(q, out list))
                {
                    pos[q] = list = new List<string>();
                }
                list.Add(f);
            }
            foreach (List<string> l in pos.Values)
            {
                // An ordinal sort puts the a, b, c variants in capture order.
                l.Sort(StringComparer.Ordinal);
            }
            // SortedDictionary enumerates keys ascending, so MaxQ ends as the largest position, or
            // 0 when there are no files.
            foreach (int q in pos.Keys)
            {
                MaxQ = q;
            }
        }

        public int Count { get { return pos.Count; } }

        /// <summary>
        /// Cur moves opposite to the sign, so negative values go further down the recording; the
        /// result is clamped to 0..MaxQ and logged when RPDBG is set.
        /// </summary>
        public void Wheel(int quarters)
        {
            Cur -= quarters;
            if (Cur < 0) Cur = 0;
            if (Cur > MaxQ) Cur = MaxQ;
            if (Environment.GetEnvironmentVariable("RPDBG") != null)
                Log.W("  [재생 자리 " + Cur + "]");
        }

        /// <summary>
        /// Maps each position to its files; turn counts how many grabs each position has served so
        /// its variants rotate.
        /// </summary>
        readonly SortedDictionary<int, List<string>> pos = new SortedDictionary<int, List<string>>();
        readonly Dictionary<int, int> turn = new Dictionary<int, int>();
        /// <summary>
        /// Holds the last decoded file and its path, reused while consecutive grabs hit the same
        /// file; Grab disposes it before replacing it.
        /// </summary>
        string cacheKey;
        Bitmap cache;

        // 요청된 안의 한 칸을 내려 줌 — 이미 찍힌 같은 자리를 반복 재생
        public Bitmap Grab(Rectangle want)
        {
            // Uses the largest recorded position not above Cur, since positions are 4 apart after
            // the switch to notches; e.g. Cur=6 with keys 0, 4, 8 uses 4.
            int q = 0;
            foreach (int k in pos.Keys)
            {
                if (k > Cur) break;
                q = k;
            }
            List<string> files = pos[q];
            int t;
            // Repeated grabs at one position cycle through its variants a, b, c, a, and so on.
            turn.TryGetValue(q, out t);
            turn[q] = t + 1;
            string f = files[t % files.Count];
            if (cacheKey != f)
            {
                if (cache != null)
                {
                    cache.Dispose();
                }
                // The image is decoded into a 32bpp copy, so the result no longer depends on the
                // PNG's format and the file opened by new Bitmap(f) is released.
                using (Bitmap raw = new Bitmap(f))
                {
                    cache = new Bitmap(raw.Width, raw.Height,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    using (Graphics gg = Graphics.FromImage(cache))
                    {
                        gg.DrawImageUnscaled(raw, 0, 0);
                    }
                }
                cacheKey = f;
            }
            // 기록 범위 밖은 검정으로 채움
            Rectangle ix = new Rectangle(want.X - RR.X, want.Y - RR.Y, want.Width, want.Height);
            // want is in screen coordinates, and subtracting RR's origin maps it into the
            // recording; e.g. RR at y=100 and want.Y=80 give -20, which the intersect clips to 0,
            // so crop's first 20 rows stay black.
            ix.Intersect(new Rectangle(0, 0, cache.Width, cache.Height));
            Bitmap crop = new Bitmap(want.Width, want.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (Graphics gg = Graphics.FromImage(crop))
            {
                gg.Clear(Color.Black);
                gg.DrawImage(cache, new Rectangle(
                    ix.X - (want.X - RR.X), ix.Y - (want.Y - RR.Y),
                    ix.Width, ix.Height), ix, GraphicsUnit.Pixel);
            }
            // The caller owns the returned bitmap.
            return crop;
        }
    }
}
