/*
 * Turns log events into a stability report. Events are sorted by time, and boot times are taken
 * from one event kind, falling back to another, then thinned. Each span between consecutive boots
 * becomes a session, classed by a shutdown signal inside the span or an unexpected-shutdown signal
 * near the next boot. Unexpected signals are also grouped by time gaps into incidents. The report
 * counts clean and unexpected sessions and derives a percentage score, a confidence tier and the
 * longest session duration as of the given now.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Uptime.Core;

public static class StabilityAnalyzer
{
    /// <summary>
    /// A gap of exactly 120 seconds keeps two unexpected signals in the same incident; only a
    /// longer gap starts a new one.
    /// </summary>
    public static readonly TimeSpan CrashDedupeWindow = TimeSpan.FromSeconds(120);

    private const string KernelGeneralProvider = "Microsoft-Windows-Kernel-General";
    private const string KernelPowerProvider = "Microsoft-Windows-Kernel-Power";
    private const string EventLogProvider = "EventLog";
    private const string User32Provider = "User32";

    private static bool Matches(LogEvent e, int id, string provider)
        => e.Id == id && string.Equals(e.Provider, provider, StringComparison.OrdinalIgnoreCase);

    public static StabilityReport Analyze(IEnumerable<LogEvent> events, DateTime now)
    {
        // Dedupe, BuildIncidents and the rule that the last boot is still running all depend on
        // ascending time.
        var evs = events.OrderBy(e => e.Time).ToList();

        var boots = evs.Where(e => Matches(e, 12, KernelGeneralProvider)).Select(e => e.Time).ToList();
        // The fallback applies only when there is no id 12 boot at all, so the two boot sources
        // are never mixed.
        if (boots.Count == 0)
            boots = evs.Where(e => Matches(e, 6005, EventLogProvider)).Select(e => e.Time).ToList();
        boots = Dedupe(boots, TimeSpan.FromSeconds(60));

        var cleanSignals = evs
            .Where(e => Matches(e, 13, KernelGeneralProvider) ||
                        Matches(e, 6006, EventLogProvider) ||
                        Matches(e, 1074, User32Provider))
            .Select(e => e.Time)
            .ToList();

        var unexpectedSignals = evs
            .Where(e => Matches(e, 6008, EventLogProvider) || Matches(e, 41, KernelPowerProvider))
            .ToList();

        var incidents = BuildIncidents(unexpectedSignals);

        var sessions = new List<BootSession>();
        for (int i = 0; i < boots.Count; i++)
        {
            var start = boots[i];
            // The latest boot has no following boot, so it becomes the open session with no end.
            if (i == boots.Count - 1)
            {
                sessions.Add(new BootSession(start, null, SessionOutcome.InProgress));
                continue;
            }

            var end = boots[i + 1];
            // The window excludes the boot itself but includes the next boot time, and the latest
            // clean signal becomes the end. The cast makes an empty match yield null rather than a
            // default DateTime.
            var clean = cleanSignals.Where(t => t > start && t <= end).Cast<DateTime?>().LastOrDefault();
            if (clean.HasValue)
            {
                sessions.Add(new BootSession(start, clean, SessionOutcome.Clean));
            }
            else if (unexpectedSignals.Any(e => e.Time >= end.AddMinutes(-1) && e.Time <= end.AddMinutes(10)))
            {
                // A signal anywhere from one minute before to ten minutes after the next boot
                // counts; for a next boot at 09:00, that is 08:59 to 09:10.
                sessions.Add(new BootSession(start, end, SessionOutcome.Unexpected));
            }
            else
            {
                // Without either kind of evidence, the session counts toward neither the score nor
                // the confidence.
                sessions.Add(new BootSession(start, end, SessionOutcome.Unknown));
            }
        }

        var cleanCount = sessions.Count(s => s.Outcome == SessionOutcome.Clean);
        var unexpectedCount = sessions.Count(s => s.Outcome == SessionOutcome.Unexpected);
        var denominator = cleanCount + unexpectedCount;
        // Unknown and in-progress sessions are excluded, e.g. 7 clean and 3 unexpected give 70.0
        // with Verified confidence; with none the score is null.
        double? score = denominator <= 0 ? null : (cleanCount * 100.0 / denominator);

        // Two clean sessions and one unexpected give LimitedSample; two sessions in total give
        // InsufficientData, though a score is still computed.
        var confidence = denominator switch
        {
            >= 10 => DataConfidence.Verified,
            >= 3 => DataConfidence.LimitedSample,
            _ => DataConfidence.InsufficientData
        };

        // The guard avoids Max throwing on an empty sequence.
        var longest = sessions.Count == 0 ? TimeSpan.Zero : sessions.Max(s => s.DurationAt(now));

        return new StabilityReport(
            Sessions: sessions,
            Incidents: incidents,
            CleanCount: cleanCount,
            UnexpectedCount: unexpectedCount,
            ScorePercent: score,
            Confidence: confidence,
            Longest: longest);
    }

    private static List<Incident> BuildIncidents(List<LogEvent> signals)
    {
        var incidents = new List<Incident>();
        var currentGroup = new List<LogEvent>();

        foreach (var e in signals)
        {
            // The gap is measured from the group's newest signal, so signals at 0, 100 and 200
            // seconds form one incident.
            if (currentGroup.Count > 0 && e.Time - currentGroup[^1].Time > CrashDedupeWindow)
            {
                Flush(ref currentGroup, incidents);
            }
            currentGroup.Add(e);
        }
        // Emits the final group; with no signals, Flush returns without adding anything.
        Flush(ref currentGroup, incidents);
        return incidents;
    }

    private static void Flush(ref List<LogEvent> group, List<Incident> incidents)
    {
        if (group.Count == 0) return;

        var ids = group.Select(e => e.Id).Distinct().OrderBy(x => x).ToList();
        // The group holds only matched events, so High means both a Kernel-Power 41 and an
        // EventLog 6008 fell in the same incident.
        var hasCorroborated41 = ids.Contains(41) && ids.Contains(6008);
        var confidence = hasCorroborated41 ? IncidentConfidence.High : IncidentConfidence.Medium;
        // The first event carrying a code supplies it; later codes in the group are ignored.
        var bugcheck = group.FirstOrDefault(e => e.BugcheckCode != null)?.BugcheckCode;
        var explanation = bugcheck.HasValue ? BsodExplainer.Explain(bugcheck.Value) : null;

        // The group is in time order, so its first signal gives the incident time.
        incidents.Add(new Incident(
            Time: group[0].Time,
            EventIds: ids,
            Confidence: confidence,
            BugcheckCode: bugcheck,
            Explanation: explanation));
        // Assigning through ref gives the caller a new empty list for the next group.
        group = [];
    }

    /// <summary>
    /// Keeps the first time of each cluster, comparing against the last kept time; with a 60-second
    /// window, 10:00:00, 10:00:45 and 10:01:50 keep 10:00:00 and 10:01:50.
    /// </summary>
    private static List<DateTime> Dedupe(List<DateTime> times, TimeSpan window)
    {
        var result = new List<DateTime>();
        foreach (var t in times)
        {
            if (result.Count == 0 || t - result[^1] > window)
                result.Add(t);
        }
        return result;
    }
}
