using System.Diagnostics.Eventing.Reader;
using System.Text;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class WindowsEventLogService : IEventLogService, ISystemIncidentLogService
{
    private static readonly int[] RelevantIds = [12, 13, 41, 1074, 6005, 6006, 6008];

    public IReadOnlyList<SystemEventLogItem> ReadRecentCriticalAndErrorEvents(DateTime sinceLocal, int maxItems = 25)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<SystemEventLogItem>();
        }

        var list = new List<SystemEventLogItem>();
        try
        {
            var ms = Math.Max(1d, (DateTime.UtcNow - sinceLocal.ToUniversalTime()).TotalMilliseconds);
            var query = $"*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= {(long)ms}]]]";
            using var reader = new EventLogReader(
                new EventLogQuery("System", PathType.LogName, query)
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

                var time = ev.TimeCreated;
                if (!time.HasValue)
                {
                    continue;
                }

                var level = ev.LevelDisplayName;
                if (string.IsNullOrWhiteSpace(level))
                {
                    level = ev.Level is 1 ? "Critical" : "Error";
                }

                var provider = string.IsNullOrWhiteSpace(ev.ProviderName) ? "System" : ev.ProviderName;
                var message = "";
                try
                {
                    message = ev.FormatDescription()?.Trim() ?? "";
                }
                catch
                {
                    message = "";
                }

                list.Add(new SystemEventLogItem(time.Value.ToLocalTime(), ev.Id, level, provider, message));
            }
        }
        catch
        {
            // Event Log service down or permissions
        }

        return list;
    }

    public IReadOnlyList<LogEvent> ReadEvents(DateTime sinceLocal)
    {
        var ms = Math.Max(1d, (DateTime.UtcNow - sinceLocal.ToUniversalTime()).TotalMilliseconds);
        var idFilter = string.Join(" or ", RelevantIds.Select(id => $"EventID={id}"));
        var query = $"*[System[({idFilter}) and TimeCreated[timediff(@SystemTime) <= {(long)ms}]]]";
        var list = new List<LogEvent>();
        using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, query));
        for (var ev = reader.ReadEvent(); ev is not null; ev = reader.ReadEvent())
        {
            using (ev)
            {
                if (ev.TimeCreated is not { } t)
                {
                    continue;
                }

                long? bugcheckCode = null;
                if (ev.Id == 41 && ev.Properties.Count > 0)
                {
                    if (ev.Properties[0]?.Value is { } v && long.TryParse(v.ToString(), out var value))
                    {
                        bugcheckCode = value;
                    }
                }

                list.Add(new LogEvent(t, ev.Id, ev.ProviderName ?? "", bugcheckCode));
            }
        }

        return list.OrderBy(e => e.Time).ToList();
    }

    public static string ReadDiagnosticEvents(DateTime sinceLocal, int maxPerChannel = 300)
    {
        var sb = new StringBuilder();
        foreach (var logName in new[] { "System", "Application" })
        {
            sb.AppendLine($"========== {logName} ==========");
            try
            {
                var deltaMs = Math.Max(
                    1d,
                    (DateTime.UtcNow - sinceLocal.ToUniversalTime()).TotalMilliseconds);
                using var reader = new EventLogReader(
                    new EventLogQuery(
                        logName,
                        PathType.LogName,
                        $"*[System[TimeCreated[timediff(@SystemTime) <= {(long)deltaMs}]]]")
                    {
                        ReverseDirection = true
                    });

                var n = 0;
                for (EventRecord? ev; n < maxPerChannel && (ev = reader.ReadEvent()) is not null;)
                {
                    using (ev)
                    {
                        n++;
                        sb.AppendLine($"Time: {ev.TimeCreated:yyyy-MM-dd HH:mm:ss \"UTC\"}");
                        sb.AppendLine($"Level: {ev.LevelDisplayName ?? ev.Level?.ToString() ?? "?"}");
                        sb.AppendLine($"Source: {ev.ProviderName ?? "?"}");
                        sb.AppendLine($"Event ID: {ev.Id}");
                        sb.AppendLine("Message:");
                        try
                        {
                            sb.AppendLine(ev.FormatDescription() ?? "(no message)");
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine($"(could not format: {ex.GetType().Name}: {ex.Message})");
                        }

                        sb.AppendLine();
                    }
                }

                if (n == 0)
                {
                    sb.AppendLine("(no events in this time range)");
                }
                else if (n == maxPerChannel)
                {
                    sb.AppendLine($"(stopped at {maxPerChannel} events; increase maxPerChannel if needed)");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Failed to read events: {ex.GetType().FullName}: {ex.Message}");
                sb.AppendLine(ex.ToString());
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }
}
