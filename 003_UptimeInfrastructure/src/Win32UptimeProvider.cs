using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class Win32UptimeProvider : IUptimeProvider
{
    /// <summary>
    /// TickCount64 counts milliseconds since the system started (GetTickCount64 on Windows, the
    /// monotonic boot clock elsewhere), so it needs no guard and never wraps.
    /// </summary>
    public TimeSpan GetUptime() => TimeSpan.FromMilliseconds(Environment.TickCount64);
}
