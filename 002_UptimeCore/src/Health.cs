namespace Uptime.Core;

/// <summary>
/// Converts uptime into HealthLevel.
/// </summary>
public static class Health
{
    /// <summary>
    /// Boundary (in days) where Maintenance begins.
    /// </summary>
    public const double MaintenanceDays = 7.0;

    /// <summary>
    /// Determines the health level for an uptime.
    /// </summary>
    public static HealthLevel For(TimeSpan uptime)
    {
        // Good ends just before 3.0 days; exactly 3.0 days is already Attention.
        if (uptime.TotalDays < 3.0)
        {
            return HealthLevel.Good;
        }

        // Inclusive bound: exactly 7.0 days stays Attention, though DaysUntilMaintenance already
        // returns 0 then.
        if (uptime.TotalDays <= MaintenanceDays)
        {
            return HealthLevel.Attention;
        }

        return HealthLevel.Maintenance;
    }

    /// <summary>
    /// Days remaining until the Maintenance boundary, rounded up and floored at zero.
    /// </summary>
    /// <param name="uptime">Current uptime TimeSpan.</param>
    public static int DaysUntilMaintenance(TimeSpan uptime)
        => Math.Max(0, (int)Math.Ceiling(MaintenanceDays - uptime.TotalDays));
}
