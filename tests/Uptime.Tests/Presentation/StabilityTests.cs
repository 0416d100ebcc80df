/*
 * Feeds the stability view model with fake event-log, system-event, app-crash and network-watchdog
 * data, and checks what LoadAsync and the commands derive from it. WithHistory builds a shared
 * history of start, end and crash events at fixed offsets from one static Now, so expected
 * durations are exact. The tests cover the session list, score and confidence, the bugcheck
 * incident, system-event and crash rows, and the timeline. They also cover read failures, the
 * three network panel states, and the JSON and CSV exports.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Uptime.Core;
using Uptime.Presentation.ViewModels;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class StabilityTests
{
    private const string General = "Microsoft-Windows-Kernel-General";
    /// <summary>
    /// Captured once, so event times and expected texts are built from the same instant.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;

    /// <summary>
    /// Returns an undisposed harness; each caller owns it through its using.
    /// </summary>
    private static AppHarness WithHistory()
    {
        var h = new AppHarness();
        // Three sessions result: from -4 d to -3 d -1 h, ended by a 13, is clean and lasts 23 h.
        // From -3 d to the start at -2 d +30 min, with the 41 and 6008 beside that start, is
        // unexpected. From -2 d +30 min, the last one is still running.
        h.EventLog.Events.AddRange([
            new LogEvent(Now.AddDays(-4), 12, General),
            new LogEvent(Now.AddDays(-3).AddHours(-1), 13, General),
            new LogEvent(Now.AddDays(-3), 12, General),
            new LogEvent(Now.AddDays(-2).AddMinutes(29), 41, "Microsoft-Windows-Kernel-Power", 0xD1),
            new LogEvent(Now.AddDays(-2).AddMinutes(30.5), 6008, "EventLog"),
            new LogEvent(Now.AddDays(-2).AddMinutes(30), 12, General)]);
        h.EventLog.SystemEvents.Add(new SystemEventLogItem(Now.AddHours(-1), 7034, "Critical", "Service Control Manager",
            "The Foo service terminated unexpectedly."));
        h.AppCrashes.Items.AddRange([
            new AppCrashItem(Now.AddHours(-2), "app.exe", AppCrashKind.Hang, ""),
            new AppCrashItem(Now.AddHours(-3), "tool.exe", AppCrashKind.Crash, "tool.dll")]);
        return h;
    }

    [AvaloniaFact]
    public async Task The_event_log_gives_sessions_score_incidents_system_events_crashes_and_the_timeline()
    {
        using var h = WithHistory();
        var s = h.Build().Stability;

        await s.LoadAsync();

        Assert.False(s.HasError);
        // Only the two finished sessions are judged, one of them clean, so the score is 50,00%.
        // With so few judged sessions, confidence stays neutral.
        Assert.Equal("50,00%", s.ScoreText);
        Assert.Equal("Dati insufficienti", s.ConfidenceText);
        Assert.Equal(Color.Parse(L10n.StNeutralHex), ((ISolidColorBrush)s.ConfidenceBrush).Color);
        Assert.Equal("1 di 2 sessioni sono terminate in modo pulito.", s.SummaryText);
        // The longest is the running session, from -2 d +30 min to Now, which is 47 h 30 min and
        // is shown as "1 g 23 h".
        Assert.Equal("1 g 23 h", s.LongestText);
        Assert.Equal(new[] { "In corso", "Arresto imprevisto", "Spegnimento pulito" }, s.Sessions.Select(r => r.OutcomeText));

        // The 41 carrying code 0xD1 and the nearby 6008 make up one incident. The test expects it
        // to be confirmed and named by that code.
        var incident = Assert.Single(s.Incidents);
        Assert.True(incident.HasExplanation);
        Assert.Equal(("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "0x000000d1"), (incident.BugcheckName, incident.BugcheckHex));
        Assert.EndsWith("· eventi 41 + 6008 · confermato", incident.EventSummary);

        var ev = Assert.Single(s.SystemEventLogs);
        // The English service message is shown in Italian, with the service name taken from the
        // text.
        Assert.Equal(("CRITICO", "ID 7034", "Il servizio 'Foo' è terminato in modo inatteso"), (ev.LevelText, ev.EventIdText, ev.Message));
        Assert.False(s.HasNoIncidents);

        Assert.Equal(new[] { "BLOCCATA", "ARRESTATA" }, s.AppCrashes.Select(a => a.KindText));
        Assert.Equal(new[] { "", "Modulo: tool.dll" }, s.AppCrashes.Select(a => a.ModuleText));
        // The timeline has one segment per session.
        Assert.Equal(3, s.Segments.Count);
        Assert.Equal("Oggi", s.RightLabelText);
    }

    [AvaloniaFact]
    public async Task A_fractional_score_keeps_its_decimals_and_full_confidence_is_green()
    {
        using var h = new AppHarness();
        // Twelve judged sessions, eleven clean: 91.67 %, enough for full confidence.
        for (var day = 13; day > 0; day--)
        {
            h.EventLog.Events.Add(new LogEvent(Now.AddDays(-day), 12, General));
            if (day > 2) h.EventLog.Events.Add(new LogEvent(Now.AddDays(-day + 1).AddHours(-1), 13, General));
        }
        h.EventLog.Events.Add(new LogEvent(Now.AddDays(-1), 6008, "EventLog"));
        var s = h.Build().Stability;

        await s.LoadAsync();

        Assert.Equal("91,67%", s.ScoreText);
        Assert.Equal(Color.Parse(L10n.StGreenHex), ((ISolidColorBrush)s.ConfidenceBrush).Color);
    }

    [AvaloniaFact]
    public async Task A_failing_event_log_read_sets_the_error_and_ends_the_loading()
    {
        using var h = new AppHarness();
        h.EventLog.Failure = new InvalidOperationException("Event log unavailable");
        var s = h.Build().Stability;

        await s.LoadAsync();

        Assert.True(s.HasError);
        // A thrown read still clears the loading flag and leaves the session list empty.
        Assert.False(s.IsLoading);
        Assert.Empty(s.Sessions);
    }

    [AvaloniaTheory]
    [InlineData(0, false, "Non ancora controllata")]
    [InlineData(3, true, "In linea (7 ms)")]
    [InlineData(4, false, "Non in linea")]
    public async Task The_network_panel_shows_the_watchdog_state(int checks, bool online, string status)
    {
        using var h = new AppHarness();
        // With 4 checks the target is offline and has one recorded drop; with 3 checks it is
        // online at 7 ms; with 0 it has never been probed.
        var drops = checks == 4 ? new[] { new NetworkDropEvent(Now, "127.0.0.1", "TimedOut") } : [];
        h.Watchdog.Snapshot = new NetworkWatchdogSnapshot("127.0.0.1", online, online ? 7 : null, checks, drops.Length, drops);
        var s = h.Build().Stability;

        await s.ProbeNetworkNowCommand.ExecuteAsync(null);

        Assert.Equal(status, s.NetworkStatusText);
        Assert.Equal("Destinazione: 127.0.0.1", s.NetworkGatewayText);
        Assert.Equal($"Interruzioni: {drops.Length}", s.NetworkDropsCountText);
        Assert.Equal(drops.Length == 0, s.HasNoNetworkDrops);
        Assert.Equal(drops.Select(d => d.Reason), s.NetworkDrops.Select(r => r.Reason));
    }

    [AvaloniaFact]
    public async Task The_report_exports_as_json_and_csv()
    {
        using var h = WithHistory();
        var s = h.Build().Stability;
        // Before LoadAsync there is no report, so the JSON export is the literal "null".
        Assert.Equal("null", s.ExportJson());

        await s.LoadAsync();

        Assert.Contains("\"ScorePercent\": 50", s.ExportJson());
        // The CSV holds a header plus one row per session, newest first: the running session opens
        // the list and the clean 23-hour session closes it.
        var csv = s.ExportCsv().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Inizio,Esito,Durata", csv[0]);
        Assert.Equal(4, csv.Length);
        Assert.StartsWith($"\"{Now.AddDays(-2).AddMinutes(30):yyyy-MM-dd HH:mm:ss}\",\"InProgress\",\"", csv[1]);
        Assert.EndsWith("\",\"Clean\",\"23:00:00\"", csv[3]);
    }
}
