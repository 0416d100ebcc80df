/*
 * Feeds StabilityAnalyzer hand-made log events and checks how it works. It cuts boots into
 * sessions and judges each session by the signals around the next boot. It scores clean ends
 * against unexpected ones, rates confidence by the number of judged sessions, and groups crash
 * signals into incidents. Events are often given out of order.
 */
using Uptime.Core;

namespace Uptime.Tests.Core;

public class StabilityAnalyzerTests
{
    private const string General = "Microsoft-Windows-Kernel-General";
    private const string Power = "Microsoft-Windows-Kernel-Power";
    private const string EventLog = "EventLog";
    /// <summary>
    /// A fixed start, so every time in these tests is an offset from it.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 11, 1, 8, 0, 0);

    private static LogEvent Ev(DateTime t, int id, string provider, long? code = null) => new(t, id, provider, code);

    [Fact]
    public void Sessions_take_their_outcome_from_the_signals_around_the_next_boot()
    {
        var b1 = T0.AddDays(1);
        var b2 = T0.AddDays(2);
        var b3 = T0.AddDays(3);
        var events = new[]
        {
            Ev(b3, 12, General), Ev(T0, 12, General), Ev(b1, 12, General), Ev(b2, 12, General),
            Ev(b1.AddSeconds(40), 12, General),          // within 60 s of b1: the same boot
            Ev(b1.AddHours(-1), 13, General),           // clean end of the first session
            Ev(b2.AddMinutes(5), 41, Power),            // crash signal after the second session
            Ev(T0.AddDays(5), 6005, EventLog),          // ignored: event 12 boots exist
        };

        var report = StabilityAnalyzer.Analyze(events, T0.AddDays(3).AddHours(12));

        // T0 to b1 ends cleanly at b1 minus one hour. b1 to b2 is followed by a crash signal five
        // minutes after b2, so it is Unexpected. b2 to b3 has no signal and stays Unknown. b3 has
        // no next boot, so its session is InProgress with no end.
        Assert.Equal(
            new[] { SessionOutcome.Clean, SessionOutcome.Unexpected, SessionOutcome.Unknown, SessionOutcome.InProgress },
            report.Sessions.Select(s => s.Outcome));
        Assert.Equal(b1.AddHours(-1), report.Sessions[0].End);
        Assert.Null(report.Sessions[3].End);
        Assert.Equal(1, report.CleanCount);
        Assert.Equal(1, report.UnexpectedCount);
        // Unknown sessions are not counted: 1 clean out of 2 judged gives 50.
        Assert.Equal(50.0, report.ScorePercent);
        Assert.Equal(DataConfidence.InsufficientData, report.Confidence);
        Assert.Equal(TimeSpan.FromDays(1), report.Longest);
    }

    [Fact]
    public void Event_6005_gives_the_boots_only_when_no_event_12_exists()
    {
        // The 6006 at hour 5 ends the first session cleanly, and the second 6005 starts the
        // session that is still open.
        var events = new[] { Ev(T0, 6005, EventLog), Ev(T0.AddHours(5), 6006, EventLog), Ev(T0.AddHours(6), 6005, EventLog) };

        var report = StabilityAnalyzer.Analyze(events, T0.AddHours(7));

        Assert.Equal(new[] { SessionOutcome.Clean, SessionOutcome.InProgress }, report.Sessions.Select(s => s.Outcome));
        Assert.Equal(100.0, report.ScorePercent);
    }

    [Theory]
    [InlineData(0, null, DataConfidence.InsufficientData)]
    [InlineData(2, 100.0, DataConfidence.InsufficientData)]
    [InlineData(3, 100.0, DataConfidence.LimitedSample)]
    [InlineData(10, 100.0, DataConfidence.Verified)]
    public void Confidence_follows_the_number_of_judged_sessions(int cleanSessions, double? score, DataConfidence confidence)
    {
        var events = new List<LogEvent>();
        // The loop runs cleanSessions + 1 times. The last boot's session is still open at the
        // analysis time, so exactly cleanSessions sessions are judged; with none judged, the score
        // is null.
        for (var i = 0; i <= cleanSessions; i++)
        {
            events.Add(Ev(T0.AddDays(i), 12, General));
            events.Add(Ev(T0.AddDays(i).AddHours(10), 13, General));
        }

        var report = StabilityAnalyzer.Analyze(events, T0.AddDays(cleanSessions + 1));

        Assert.Equal(score, report.ScorePercent);
        Assert.Equal(confidence, report.Confidence);
    }

    [Fact]
    public void Incidents_group_signals_within_120_seconds_of_the_last_one()
    {
        // The 6008 at 100 s is within 120 s of the 41 and joins it. The 41 at 210 s is 110 s after
        // that and joins too, although it is 210 s from the first. The 6008 at 400 s is 190 s
        // after the last signal and opens a second incident.
        var events = new[]
        {
            Ev(T0, 41, Power, 0xD1),
            Ev(T0.AddSeconds(100), 6008, EventLog),
            Ev(T0.AddSeconds(210), 41, Power),
            Ev(T0.AddSeconds(400), 6008, EventLog),
        };

        var incidents = StabilityAnalyzer.Analyze(events, T0.AddDays(1)).Incidents;

        Assert.Equal(2, incidents.Count);
        Assert.Equal(T0, incidents[0].Time);
        // Each ID is listed once, even though 41 occurs twice in the first incident.
        Assert.Equal(new[] { 41, 6008 }, incidents[0].EventIds);
        Assert.Equal(IncidentConfidence.High, incidents[0].Confidence);
        Assert.Equal(0xD1, incidents[0].BugcheckCode);
        Assert.Equal("DRIVER_IRQL_NOT_LESS_OR_EQUAL", incidents[0].Explanation!.Name);
        Assert.Equal(new[] { 6008 }, incidents[1].EventIds);
        // 41 together with 6008 rates High, while 6008 alone rates Medium. Without a stop code
        // there is no explanation.
        Assert.Equal(IncidentConfidence.Medium, incidents[1].Confidence);
        Assert.Null(incidents[1].Explanation);
    }
}
