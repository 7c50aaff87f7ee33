/*
 * Measures exclusive time per feature within each frame. A Measure call and the Dispose of the
 * Scope it returns bracket a feature. Time elapsed so far is charged to the running feature, which
 * is pushed on a stack and restored when the nested scope ends. EndTick adds each frame into a
 * 30-tick window, then publishes smoothed averages and peaks in milliseconds, which ImpactOf turns
 * into a rating.
 */
using System;
using System.Diagnostics;

namespace TerraSharp.Core;

public static class Profiler
{
    /// <summary>
    /// About 16.67 ms, one frame at 60 fps.
    /// </summary>
    public const float FrameBudget = 1000f / 60f;
    private const int WindowTicks = 30;

    private static readonly int Count = Enum.GetValues(typeof(Feature)).Length;
    private static readonly double MsPerTimestamp = 1000 / (double)Stopwatch.Frequency;
    private static readonly long[] Current = new long[Count];
    private static readonly long[] Window = new long[Count];
    private static readonly long[] WindowPeak = new long[Count];
    private static readonly float[] Averages = new float[Count];
    private static readonly float[] Peaks = new float[Count];
    private static readonly bool[] Ran = new bool[Count];
    private const int MaxDepth = 16;
    private static readonly Feature[] Stack = new Feature[MaxDepth];
    private static int _depth, _overflow, _windowTicks;
    private static Feature _running;
    private static long _since;

    /// <summary>
    /// Example: A starts at 0, B at 2, B ends at 5, A ends at 6. B is charged 3 and A is charged 2
    /// + 1 = 3.
    /// </summary>
    public static Scope Measure(Feature feature)
    {
        // Past 16 levels the call only counts _overflow, so its matching End pops nothing and its
        // time goes to the enclosing feature.
        if (_depth == MaxDepth)
        {
            _overflow++;
            return default;
        }
        long now = Stopwatch.GetTimestamp();
        Current[(int)_running] += now - _since;
        Stack[_depth++] = _running;
        (_running, _since) = (feature, now);
        return default;
    }

    private static void End()
    {
        if (_overflow > 0)
        {
            _overflow--;
            return;
        }
        long now = Stopwatch.GetTimestamp();
        Current[(int)_running] += now - _since;
        _running = _depth > 0 ? Stack[--_depth] : default;
        _since = now;
    }

    public static void EndTick()
    {
        // Starts at 1, skipping the default feature that collects time outside any scope.
        for (int feature = 1; feature < Count; feature++)
        {
            Window[feature] += Current[feature];
            WindowPeak[feature] = Math.Max(WindowPeak[feature], Current[feature]);
            Current[feature] = 0;
        }

        if (++_windowTicks < WindowTicks)
            return;

        for (int feature = 1; feature < Count; feature++)
        {
            // For example, 60 ms in total over 30 ticks gives 2 ms per tick.
            float average = (float)(Window[feature] * MsPerTimestamp / WindowTicks);
            // Moves halfway toward the new value each window: 1.0 then 2.0 gives 1.5.
            Averages[feature] += (average - Averages[feature]) * 0.5f;
            Peaks[feature] = (float)(WindowPeak[feature] * MsPerTimestamp);
            Ran[feature] = Window[feature] > 0;
            Window[feature] = WindowPeak[feature] = 0;
        }
        _windowTicks = 0;
    }

    public readonly struct Scope : IDisposable
    {
        public void Dispose() => End();
    }

    public static float Average(Feature feature) => Averages[(int)feature];
    public static float Peak(Feature feature) => Peaks[(int)feature];
    /// <summary>
    /// Rates the larger of the average and a quarter of the peak. For example, an average of 0.3
    /// and a peak of 3 give 0.75, which is Medium.
    /// </summary>
    public static Impact ImpactOf(Feature feature) =>
        !Ran[(int)feature]
            ? Impact.Idle
            : Math.Max(Average(feature), Peak(feature) / 4) switch
            {
                < 0.05f => Impact.Negligible,
                < 0.5f => Impact.Low,
                < 2f => Impact.Medium,
                _ => Impact.High,
            };

    [System.Diagnostics.Conditional("TERRASHARP_LOGGING")]
    private static void LogSummary()
    {
    }

}
