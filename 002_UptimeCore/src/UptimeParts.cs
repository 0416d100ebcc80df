namespace Uptime.Core;

/// <summary>
/// Uptime decomposed into days, hours, minutes, seconds.
/// </summary>
public readonly record struct UptimeParts(int Days, int Hours, int Minutes, int Seconds)
{
    /// <summary>
    /// Builds parts from a TimeSpan, clamping negative durations to zero.
    /// </summary>
    public static UptimeParts From(TimeSpan t)
    {
        if (t < TimeSpan.Zero)
        {
            t = TimeSpan.Zero;
        }

        // Days is truncated TotalDays with no upper bound, while Hours stays 0-23: 50 hours gives
        // Days 2, Hours 2.
        return new UptimeParts((int)t.TotalDays, t.Hours, t.Minutes, t.Seconds);
    }
}
