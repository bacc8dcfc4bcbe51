using System.Diagnostics;
using UnityEngine;

namespace JellyMod
{
    /// <summary>
    /// [Performance] Log Perf = true prints, every five seconds, how many cubes are in
    /// each meld mode on this machine (full / reduced / plain) and what our work costs
    /// per frame, in milliseconds.
    ///
    /// The three buckets are CPU time spent per frame:
    ///  - meld  the material/flicker hook, summed over every cube that ran it this frame;
    ///  - ai    the cube's AI work;
    ///  - anim  the hop animation.
    /// The cost is a few Stopwatch reads that we add up ourselves, so there is no
    /// per-instance state.
    /// </summary>
    internal static class JellyPerf
    {
        private const float WindowSeconds = 5f;

        internal enum Slot { Meld, Ai, Anim }

        /// <summary>
        /// Milliseconds per Stopwatch tick. At 10,000,000 ticks per second, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TickMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        private static readonly long[] _ticks = new long[3];
        private static long _frameTicks;
        private static long _peakFrameTicks;
        private static int _frame = -1;
        private static int _framesSeen;
        private static float _windowStart = -1f;
        private static int _windowStartFrame;

        private static bool On => Plugin.PerfLog != null && Plugin.PerfLog.Value;

        internal static long Start()
        {
            return On ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        }

        internal static void Add(Slot slot, long t0)
        {
            // Start returns zero when logging was off, so nothing was timed.
            if (t0 == 0) return;
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            // The frame switch runs first. This sample then counts toward the current frame, and
            // the previous frame's total has already been checked against the peak.
            NextFrame();
            _ticks[(int)slot] += dt;
            _frameTicks += dt;
        }

        /// <summary>
        /// Only Add calls this, so a window is reported only on a frame where some work was timed.
        /// </summary>
        private static void NextFrame()
        {
            int frame = Time.frameCount;
            if (frame == _frame) return;
            if (_frameTicks > _peakFrameTicks) _peakFrameTicks = _frameTicks;
            _frameTicks = 0;
            _frame = frame;
            _framesSeen++;
            float now = Time.realtimeSinceStartup;
            // The first timed frame only opens a window and reports nothing.
            if (_windowStart < 0f) { Reset(now, frame); return; }
            if (now - _windowStart < WindowSeconds) return;

            // Frames come from the frame counter, so frames with no timed work still lower the
            // averages. Example: 300 frames over 5 s gives 60 fps, and 1,500,000 meld ticks at
            // 0.0001 ms give 0.5 ms per frame.
            int frames = Mathf.Max(1, frame - _windowStartFrame);
            float fps = frames / Mathf.Max(0.001f, now - _windowStart);
            JellyMeld.CountModes(out int full, out int reduced, out int plain);
            int cubes = full + reduced + plain;
            double meld = _ticks[(int)Slot.Meld] * TickMs / frames;
            double ai = _ticks[(int)Slot.Ai] * TickMs / frames;
            double anim = _ticks[(int)Slot.Anim] * TickMs / frames;
            Plugin.Log?.LogDebug(string.Format(
                "Perf (last {0:0} s): {1:0} fps. {2} cube(s) on this machine: meld full {3}, reduced {4}, plain {5}. "
                + "Our cost per frame: meld {6:0.00} ms, AI {7:0.00} ms, animation {8:0.00} ms (total {9:0.00} ms, worst frame {10:0.0} ms).",
                WindowSeconds, fps, cubes, full, reduced, plain,
                meld, ai, anim, meld + ai + anim, _peakFrameTicks * TickMs));
            Reset(now, frame);
        }

        private static void Reset(float now, int frame)
        {
            _windowStart = now;
            _windowStartFrame = frame;
            _framesSeen = 0;
            _peakFrameTicks = 0;
            for (int i = 0; i < _ticks.Length; i++) _ticks[i] = 0;
        }
    }
}
