using Jotunn;
using UnityEngine;

namespace Hearthfolk;
/// <summary>
/// The single switch for the Hearthfolk debug trail. With <see cref="HfConfig.DebugLog"/> on,
/// every <see cref="Log"/> and <see cref="Navigation"/> line is written through at full
/// rate; off, <see cref="Log"/> is silent and <see cref="Navigation"/> keeps a bounded
/// trickle for bug reports.
/// </summary>
internal static class Diagnostics
{
    // Twelve lines a second keeps the per-attempt flood out of the log while a fresh failure
    // still shows up.
    private const int NavigationLinesPerSecond = 12;
    /// <summary>
    /// One-second windows of unscaled time, so pausing or slowing the game does not change the
    /// rate.
    /// </summary>
    private static float _navigationWindowStart;
    private static int _navigationWindowCount;
    private static int _navigationSuppressed;

    /// <summary>
    /// Also false while the config is not yet bound.
    /// </summary>
    internal static bool Enabled => HfConfig.DebugLog != null && HfConfig.DebugLog.Value;

    internal static void Log(string message)
    {
        if (Enabled) Jotunn.Logger.LogInfo(message);
    }

    /// <summary>The per-tick navigation trace; the one message the throttle exists for.</summary>
    internal static void Navigation(string message)
    {
        if (Enabled)
        {
            Jotunn.Logger.LogInfo(message);
            return;
        }
        float now = Time.unscaledTime;
        if (now - _navigationWindowStart >= 1f)
        {
            _navigationWindowStart = now;
            _navigationWindowCount = 0;
            // The suppressed count is reported once the next window starts, and only when a
            // navigation message arrives.
            if (_navigationSuppressed > 0)
            {
                int skipped = _navigationSuppressed;
                _navigationSuppressed = 0;
                Jotunn.Logger.LogInfo($"Hearthfolk[ai]: {skipped} further navigation "
                    + "message(s) suppressed; enable DebugLog for the full trace");
            }
        }
        // Past twelve lines in a window, messages are counted, not written.
        if (_navigationWindowCount >= NavigationLinesPerSecond)
        {
            _navigationSuppressed++;
            return;
        }
        _navigationWindowCount++;
        Jotunn.Logger.LogInfo(message);
    }
}
