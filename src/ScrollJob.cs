/*
 * Captures a long screen region by scrolling the wheel down step by step, grabbing the region once
 * it stops changing, and handing each new shot to a Stitcher with a measured vertical offset. Run
 * drives the loop: Aim puts the cursor on a probe point, WheelFn scrolls, Grab3 waits for a still
 * frame, and Stitcher.Best finds the overlap with the previous shot. A running pixels-per-notch
 * rate predicts the next offset and sizes the next wheel step. When a step changes almost nothing,
 * Run tries coarser steps, other probe points or moving the cursor away from motion before ending,
 * and Finish trims and composes the bordered bitmap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;

namespace MyCapture
{
// 스크롤 캡처: 영역에 마우스를 두고 휠을 돌리며 찍어 이어 붙임
class ScrollJob
{
    /// <summary>
    /// Read at the top of each loop pass and in Aim's wait; Cancel skips the final compose, while
    /// StopSave still composes what was stitched.
    /// </summary>
    public volatile bool StopSave, Cancel;
    public Action<int,int,int,int> OnProgress;
    /// <summary>
    /// Upper bound on grabs per settle attempt in Grab3; reaching it counts as a wait timeout.
    /// </summary>
    const int MaxShots = 9;
    public Bitmap Result;
    public int Pages;
    public int Warnings;
    public string Error;
    /// <summary>
    /// Rectangle the cursor must leave before Aim moves it; the default is empty, so Aim never
    /// waits.
    /// </summary>
    public System.Func<Rectangle> PauseArea = () => Rectangle.Empty;
    public string EndReason = "";
    // 찍기와 휠 돌리기: q = 휠 칸 수 (+=위 / -=아래)
    public System.Func<Rectangle,Bitmap> GrabFn = Native.Grab;
    /// <summary>
    /// One notch is 30 units of wheel delta; a negative q scrolls down.
    /// </summary>
    public System.Action<int> WheelFn = q => Native.WheelDelta(q * 30);
    public bool UseMouse = true;
    /// <summary>
    /// Multiplier on every Nap; 0 skips sleeping while OnNap still receives the requested
    /// milliseconds.
    /// </summary>
    public int SleepScale = 1;
    /// <summary>
    /// Bottom edge to extend the region to when the mouse is not used; -1 means no extension.
    /// </summary>
    public int ExtendBottom = -1;
    public int VideoFrames;
    public Action<int> OnNap;
    public int WaitTimeouts;
    public int WaitGrabs;
    public int Settled;
    /// <summary>
    /// Index into Probes, advanced when the wheel has no effect; Probe clamps it to the last entry.
    /// </summary>
    int probe;
    /// <summary>
    /// Set by AimAwayFromVideo; once set, it overrides Probes for every later Probe call.
    /// </summary>
    Point? aimAt;
    System.Drawing.Rectangle R;
    readonly string color;                  // 테두리
    public string Notice;
    /// <summary>
    /// Fractions of region width and height: centre, left, right, upper and lower points.
    /// </summary>
    static readonly float[][] Probes = { new[]{0.5f,0.5f},
        new[]{0.25f,0.5f}, new[]{0.75f,0.5f}, new[]{0.5f,0.3f}, new[]{0.5f,0.7f} };
    public ScrollJob(Rectangle region, string borderColor)
    {
        R = region;
        color = borderColor;
    }
    void Nap(int ms) { if (OnNap != null) OnNap(ms); if (SleepScale > 0) Thread.Sleep(ms * SleepScale); }
    // 화면이 멈출 때까지 여러 번 찍어 마지막 장을 돌려줌
    Shot Grab3()
    {
        // The outer loop runs at most three times: it repeats after a 350 ms pause only while
        // motion covers over 60% of blocks, and the third result is returned regardless.
        Nap(300);
        int reseek = 0;
        for (; ; ) {
            var g = new List<Shot>();
            using (var b = GrabFn(R)) g.Add(Shot.Of(b));
            bool[] prev = null; int prevBlocks = 0, reason = 0;
            for (int i = 0; ; i++) {
                Nap(120);
                using (var b = GrabFn(R)) g.Add(Shot.Of(b));
                int n = g.Count;
                // blocks receives the number of changed blocks between the two newest shots.
                bool[] d = Shot.BlockDiff(g[n-1], g[n-2], out int blocks);
                if (n >= 3) {
                    // Checked from three shots on, so that prev exists; reason 1 means the last
                    // two frames are identical.
                    if (blocks == 0) { reason = 1; break; }
                    int fresh = 0;
                    for (int k = 0; k < d.Length; k++) if (d[k] && !prev[k]) fresh++;
                    // From six shots on, stop when at most 5% of changed blocks are newly changed
                    // and the count has not fallen below 80% of the previous one. Example:
                    // prevBlocks 100, blocks 90, fresh 4 gives 80 <= 90 and 450 >= 400, so it
                    // stops.
                    if (n >= 6 && fresh * 20 <= blocks && blocks * 5 >= prevBlocks * 4)
                    { reason = 2; break; }
                }
                if (n >= MaxShots) { reason = 3; break; }
                prev = d; prevBlocks = blocks;
            }
            int count = g.Count;
            var big = g[count-1];
            // Grabs beyond the minimum three are counted as extra waiting.
            if (count > 3) WaitGrabs += count - 3;
            if (reason == 3) { WaitTimeouts++; Log.W("  멈춤 기다림 시간 다 됨 (" + count + "번 찍음)"); }
            if (reason != 1) {
                // Without a fully still pair, the two previous frames are folded into the returned
                // shot's motion data.
                big.AddMotion(g[count-2]);
                big.AddMotion(g[count-3]);
                Settled += big.SplitSettling(g[count-3], g[count-2]);
            }
            int mot = big.MotionCount;
            if (mot > big.MotionB.Length * 0.6 && reseek < 2) { Nap(350); }
            else { big.GrowMotion(); return big; }
            reseek++;
        }
    }
    // 마우스를 영역 안 조사 자리로 옮김(멈춤 영역 위에 있으면 벗어날 때까지 기다림)
    void Aim()
    {
        if (!UseMouse) return;
        while (!StopSave && !Cancel)
        {
            Native.POINT cur; Native.GetCursorPos(out cur);
            // The cursor is only moved after it leaves PauseArea, polling every 150 ms, or once a
            // stop flag is set.
            if (!PauseArea().Contains(cur.X, cur.Y)) break;
            Thread.Sleep(150);
        }
        var p = Probe(); Native.SetCursorPos(p.X, p.Y);
    }
    Point Probe()
    {
        if (aimAt != null) return aimAt.Value;
        var a = Probes[System.Math.Min(probe, Probes.Length - 1)];
        // Example: region at (100,200) sized 800x600 with probe 0 gives (500,500).
        return new Point(R.X + (int)(R.Width * a[0]), R.Y + (int)(R.Height * a[1]));
    }
    // 움직이는 칸이 없는 자리로 마우스 자리를 바꿈
    bool AimAwayFromVideo(Shot s)
    {
        // Candidate points as fractions of the shot size, tried in order.
        float[][] t = { new[]{0.5f,0.5f}, new[]{0.5f,0.8f}, new[]{0.5f,0.25f},
            new[]{0.12f,0.5f}, new[]{0.88f,0.5f}, new[]{0.12f,0.85f}, new[]{0.88f,0.85f},
            new[]{0.3f,0.65f}, new[]{0.7f,0.65f} };
        var old = Probe();
        foreach (var p in t) {
            int x = (int)(s.W * p[0]), y = (int)(s.H * p[1]);
            bool move = false;
            for (int dy = -3; dy <= 3 && !move; dy++)
                for (int dx = -3; dx <= 3 && !move; dx++) {
                    // The motion mask is indexed in 8-pixel blocks; a 7x7 block neighbourhood
                    // around the point must contain no motion.
                    int cx = x / 8 + dx, cy = y / 8 + dy;
                    if (cx >= 0 && cy >= 0 && cx < s.BW && cy < s.BH && s.MotionB[cy * s.BW + cx]) move = true;
                }
            var cand = new Point(R.X + x, R.Y + y);
            // The current point is skipped, so a true result always changes the cursor position.
            if (!move && cand != old) { aimAt = cand; return true; }
        }
        return false;
    }
    public void Run()
    {
        Native.POINT saved = new Native.POINT();
        // The cursor position saved here is restored in finally.
        if (UseMouse) Native.GetCursorPos(out saved);
        var st = new Stitcher();
        Log.W("스크롤 시작(v1.8) 범위=" + R + " 색=" + color + " DPI=" + Native.DpiMode + (UseMouse ? " 창=" + Native.ClassAt(Probe()) : ""));
        int maxH = 0;
        try {
            int wb = ExtendBottom;
            if (UseMouse) { Aim(); wb = Native.WindowBottomAt(Probe()); }
            // Extends only if the window bottom lies below the region and at most 200 px lower.
            if (wb > R.Bottom && wb - R.Bottom <= 200)
            { Log.W("범위 아래 끝 " + R.Bottom + " → 창 아래 끝 " + wb + " 까지 넓힘"); R.Height = wb - R.Y; }
            int H = R.Height;
            // maxH is at least H, otherwise the smaller of MaxHeight and MaxPixels divided by the
            // width.
            maxH = System.Math.Max(H, System.Math.Min(AppInfo.MaxHeight, AppInfo.MaxPixels / System.Math.Max(1, R.Width)));
            Aim();
            Nap(120);
            Shot first = Grab3();
            st.First(first);
            if (first.MotionCount > 0) VideoFrames++;
            int step = 1;
            int wheels = 0;
            int drought = 0;
            int vidRun = 0;
            int pasted = 0;
            int rateN = 0;
            double rate = 0;
            bool fine = true;
            int stG = 0, stB = 0;
            for (;;)
            {
                if (Cancel || StopSave) { EndReason = Cancel ? "취소" : "멈추고 복사"; break; }
                if (st.Frames >= AppInfo.SafetyPages) { EndReason = "안전 장치(" + AppInfo.SafetyPages + "장)"; break; }
                Aim();
                // continue lets the check at the loop top set EndReason and break.
                if (Cancel || StopSave) continue;
                WheelFn(-step);
                wheels += step;
                Shot after = Grab3();
                // Predicted offset is rate times the notches turned since the last paste; it is -1
                // until a rate is learned.
                int exp = rate > 0 ? (int)System.Math.Round(rate * wheels) : -1;
                int top = stG;
                int bottom = H - stB;
                // Example: with exp 200 and H 800, overlaps up to 240 are searched; without a
                // prediction, up to 85% of the height.
                int mxOvl = exp > 0 ? System.Math.Min(H - 40, exp + 40) : (int)(H * 0.85);
                Fit f = Stitcher.Best(first, after, 2, mxOvl, top, bottom);
                // A weak fit far from the prediction (by more than 4 px or 3% of exp) loses to the
                // predicted offset when that scores comparably.
                if (exp > 0 && f.Score < 0.8 && System.Math.Abs(f.Dy - exp) > System.Math.Max(4.0, exp * 0.03) && exp < H - 40)
                {
                    var p2 = Stitcher.Score(first, after, exp, top, bottom, System.Math.Max(3, after.W / 300));
                    if (p2.N >= 10 && p2.Score >= 0.3 && p2.Score >= f.Score - 0.15)
                    { Log.W("  약한 겹침 " + f.Dy + "(" + f.Score.ToString("0.00") + ") 대신 예상 " + exp + "(" + p2.Score.ToString("0.00") + ")"); f = p2; }
                }
                int changed = Stitcher.Changed(first, after, top, bottom, out var firstChange);
                bool mayLower = firstChange < 300;
                bool lowEvi = changed < 60;
                Log.W("단계 휠=" + wheels + "/4칸 이동=" + f.Dy + " 맞음=" + f.Score.ToString("0.00") + " 바뀐점=" + changed
                      + " 예상=" + exp + (lowEvi ? " 안내려감" : ""));
                if (lowEvi && mayLower && pasted > 0 && rate > 0 && vidRun < 8)
                { vidRun++; AimAwayFromVideo(after); Log.W("화면 대부분이 동영상 → 계속 내림 (" + vidRun + ")"); }
                else if (lowEvi)
                {
                    // Resetting wheels keeps exp from counting notches that did not scroll.
                    wheels = 0;
                    // The first fallback before anything is pasted switches to steps of 4 notches,
                    // kept as multiples of 4 later.
                    if (pasted == 0 && fine && step < 4) { fine = false; step = 4; Log.W("잘게 돌린 휠이 안 들음 → 한 칸 단위로"); }
                    else if (pasted == 0 && probe < Probes.Length - 1) { probe++; drought = 0; Log.W("휠이 안 들음 → 다른 자리 " + Probe()); }
                    else if (after.MotionCount > 0 && vidRun < 6)
                    { vidRun++; AimAwayFromVideo(after); Log.W("동영상이 있어 휠이 먹혔을 수 있음 → 마우스 자리 " + Probe()); }
                    else if (++drought >= 2)
                    {
                        EndReason = pasted > 0
                            ? "화면 끝"
                            : "화면이 내려가지 않음 (마우스 휠로 내려가지 않는 화면이거나 이미 맨 아래)";
                        break;
                    }
                    else Nap(700);
                }
                else
                {
                    drought = 0; vidRun = 0;
                    int use = f.Dy;
                    // Below 0.6 the prediction is used if one exists and a warning is counted;
                    // otherwise the rate learns only from fits at least 90% of exp, smoothed
                    // 70/30. Example: rate 20 and s 24 give 21.2.
                    if (f.Score < 0.6) { if (exp > 0) { Log.W("겹침이 흐림(" + f.Score.ToString("0.00") + ") → 예상 이동 " + exp); use = exp; } Warnings++; }
                    else if (exp <= 0 || use >= exp * 0.9)
                    { double s = (double)use / wheels; rate = rateN == 0 ? s : rate * 0.7 + s * 0.3; rateN++; }
                    int ov, bv;
                    st.Next(after, use, out ov, out bv);
                    Log.W("  붙임 페이지 " + st.PageY + "줄 위띠=" + ov + " 아래띠=" + bv
                          + (after.MotionCount > 0 ? " 움직임칸=" + after.MotionCount : ""));
                    if (after.MotionCount > 0) VideoFrames++;
                    pasted++;
                    wheels = 0;
                    first = after;
                    // The band heights reported by Next become the excluded top and bottom for the
                    // next match.
                    stG = ov; stB = bv;
                    int usefulZone = System.Math.Max(60, H - ov - bv);
                    // The next step aims at 45% of the useful zone. Example: H 800, ov and bv 100,
                    // rate 20 gives 600 * 0.45 / 20 = 13.5, so 13 notches.
                    if (rate > 0) step = System.Math.Max(1, System.Math.Min(40, (int)System.Math.Floor(usefulZone * 0.45 / rate)));
                    // Coarse mode rounds down to a multiple of 4, at least 4.
                    if (!fine) step = System.Math.Max(4, step / 4 * 4);
                    Pages = st.Frames;
                    if (st.Height >= maxH) { EndReason = "최대 길이(" + maxH + "픽셀)에 닿아 여기까지"; break; }
                    if (OnProgress != null) OnProgress(Pages, st.Height, maxH, 0);
                }
            }
            // Cancel discards the stitch; every other end composes it.
            if (!Cancel) { st.Last(); Pages = st.Frames; Finish(st, maxH); }
        }
        catch (Exception e) { Error = e.Message; Log.W("스크롤 오류 " + e); try { if (!Cancel && st.Height > 0) { st.Last(); Finish(st, maxH > 0 ? maxH : AppInfo.MaxHeight); } } catch { } }
        finally { if (UseMouse) Native.SetCursorPos(saved.X, saved.Y);
            Log.W("스크롤 끝 장수=" + Pages + " 결과=" + (Result == null ? "없음" : Result.Width + "x" + Result.Height)
                  + " 이유=" + EndReason + " 경고=" + Warnings + " 기다림더찍음=" + WaitGrabs + " 기다림시간다됨=" + WaitTimeouts + " 나타나는칸=" + Settled
                  + (Error != null ? " 오류=" + Error : "")); }
    }
    void Finish(Stitcher s, int maxH)
    {
        // An empty stitch leaves Result unchanged.
        if (s.Height <= 0) return;
        s.TrimTo(maxH);
        int vid;
        using (var page = s.Compose(out vid))
        {
            // The previous Result is disposed before it is replaced.
            Result?.Dispose();
            Result = Saver.WithBorder(page, color);
            // VideoFrames is cleared when the composed page reports no motion cells.
            if (vid == 0) VideoFrames = 0;
            Log.W("한 장 완성 " + page.Width + "x" + page.Height + " (" + Pages + "장, 동영상 칸 " + vid + "곳)");
        }
    }
}
}
