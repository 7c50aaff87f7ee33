/*
 * Charges elapsed Stopwatch time to whichever feature is innermost: Measure adds the time so far
 * to the running feature and pushes it, and disposing the returned Scope adds the nested feature's
 * time and pops back. EndTick, called once per frame, folds per-tick totals into a 30-tick window,
 * from which smoothed averages, peaks and an impact rating are derived.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Terraria;

namespace TerraSharp.Core;

public static class Profiler
{
    public readonly struct Scope : IDisposable
    {
        public void Dispose()
        {
            Profiler.End();
        }
    }

    public const float FrameBudget = 1000f / 60f;
    private const int WindowTicks = 30;
    private const int MaxDepth = 16;

    /// <summary>
    /// Arrays are indexed by the enum's integer value; slot 0, the default feature, collects time
    /// outside any scope and is skipped by EndTick.
    /// </summary>
    private static readonly int Count = Enum.GetValues(typeof(Feature)).Length;
    private static readonly double MsPerTimestamp = 1000.0 / Stopwatch.Frequency;

    private static readonly long[] Current = new long[Count];
    private static readonly long[] Window = new long[Count];
    private static readonly long[] WindowPeak = new long[Count];
    private static readonly float[] Averages = new float[Count];
    private static readonly float[] Peaks = new float[Count];
    private static readonly bool[] Ran = new bool[Count];
    private static readonly Feature[] Stack = new Feature[MaxDepth];
    private static int _depth, _overflow, _windowTicks;
    private static Feature _running;
    private static long _since;

    public static Scope Measure(Feature feature)
    {
        // Past 16 nested scopes the call is only counted, and End consumes those counts before
        // touching the stack.
        if (_depth == MaxDepth)
        {
            _overflow++;
            return default;
        }
        long now = Stopwatch.GetTimestamp();
        Current[(int)_running] += now - _since;
        Stack[_depth++] = _running;
        _running = feature;
        _since = now;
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
        for (int i = 1; i < Count; i++)
        {
            Window[i] += Current[i];
            WindowPeak[i] = Math.Max(WindowPeak[i], Current[i]);
            Current[i] = 0;
        }
        if (++_windowTicks < WindowTicks)
        {
            return;
        }

        for (int i = 1; i < Count; i++)
        {
            // Converts the window total to milliseconds per tick and moves the average halfway
            // toward it: 300 ms over 30 ticks gives 10, so an average of 4 becomes 7.
            float average = (float)(Window[i] * MsPerTimestamp / WindowTicks);
            Averages[i] += (average - Averages[i]) * .5f;
            Peaks[i] = (float)(WindowPeak[i] * MsPerTimestamp);
            Ran[i] = Window[i] > 0;
            Window[i] = WindowPeak[i] = 0;
        }
        _windowTicks = 0;
    }

    public static float Average(Feature feature) => Averages[(int)feature];
    public static float Peak(Feature feature) => Peaks[(int)feature];

    /// <summary>
    /// Load is the larger of the average and a quarter of the peak: an average of 0.1 ms with a 2.4
    /// ms peak gives 0.6, rated Medium.
    /// </summary>
    public static Impact ImpactOf(Feature feature) => !Ran[(int)feature]
        ? Impact.Idle
        : Math.Max(Average(feature), Peak(feature) / 4) is var load && load < .05f
            ? Impact.Negligible
            : load < .5f ? Impact.Low : load < 2f ? Impact.Medium : Impact.High;

    [Conditional("TERRASHARP_LOGGING")]
    private static void LogSummary()
    {
    }
}
