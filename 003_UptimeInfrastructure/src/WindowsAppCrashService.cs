using System.Diagnostics.Eventing.Reader;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class WindowsAppCrashService : IAppCrashService
{
    /// <summary>
    /// Reads Application-log events 1000 (Application Error: a crash) and 1002 (Application Hang),
    /// newest first. For both, the first event property is the program's file name; for a crash
    /// the fourth names the faulting module, while a hang has none.
    /// </summary>
    public IReadOnlyList<AppCrashItem> ReadRecentAppCrashes(DateTime sinceLocal, int maxItems = 15)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<AppCrashItem>();
        }

        var list = new List<AppCrashItem>();
        try
        {
            var ms = Math.Max(1d, (DateTime.UtcNow - sinceLocal.ToUniversalTime()).TotalMilliseconds);
            var query = $"*[System[((Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002)) and TimeCreated[timediff(@SystemTime) <= {(long)ms}]]]";
            using var reader = new EventLogReader(
                new EventLogQuery("Application", PathType.LogName, query)
                {
                    ReverseDirection = true
                });

            while (list.Count < maxItems)
            {
                using var ev = reader.ReadEvent();
                if (ev is null)
                {
                    break;
                }

                if (ev.TimeCreated is not { } time)
                {
                    continue;
                }

                var hang = ev.Id == 1002;
                var appName = ev.Properties.Count > 0 ? ev.Properties[0].Value?.ToString() ?? "" : "";
                var module = !hang && ev.Properties.Count > 3 ? ev.Properties[3].Value?.ToString() ?? "" : "";
                list.Add(new AppCrashItem(
                    time.ToLocalTime(),
                    string.IsNullOrWhiteSpace(appName) ? ev.ProviderName ?? "" : appName,
                    hang ? AppCrashKind.Hang : AppCrashKind.Crash,
                    module));
            }
        }
        catch
        {
            // Event Log service down or permissions
        }

        return list;
    }
}
