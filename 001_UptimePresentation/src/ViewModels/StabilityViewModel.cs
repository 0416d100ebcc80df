/*
 * Loads up to 30 days of boot and shutdown events, recent critical and error system events and 7
 * days of app crashes on background threads, analyzes them with StabilityAnalyzer, and caches the
 * report and lists in fields. Rebuild turns that cached data into localized text, brushes, row
 * collections and timeline segments. It reruns whenever the localizer's indexer changes, so a
 * language switch redraws everything without re-reading the logs. When a network watchdog is
 * supplied, a dispatcher timer probes it every 10 seconds, and a running flag keeps those probes
 * from overlapping. ExportJson and ExportCsv serialize the cached report.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Uptime.Core;
using Uptime.Presentation.Controls;

namespace Uptime.Presentation.ViewModels;

/// <summary>
/// Stabilitás panel ViewModelje: az eseménynaplóból elemzett stabilitási jelentést, a bootok idősávját,
/// a rendszer-eseményeket, az alkalmazás-összeomlásokat és a hálózati watchdog állapotát adja.
/// </summary>
public partial class StabilityViewModel : ObservableObject
{
    private readonly IEventLogService _log;
    private readonly IAppCrashService? _appCrashes;
    /// <summary>
    /// Comes from the constructor argument or, when that is null, from the event-log service if it
    /// also implements this interface; null leaves the system-event list empty.
    /// </summary>
    private readonly ISystemIncidentLogService? _systemIncidentLogs;
    private readonly INetworkWatchdogService? _networkWatchdog;
    /// <summary>
    /// Last analyzed report; null until the first successful LoadAsync. Both Rebuild and the
    /// five-minute cache check test it.
    /// </summary>
    private StabilityReport? _report;
    private IReadOnlyList<AppCrashItem> _appCrashItems = Array.Empty<AppCrashItem>();
    private IReadOnlyList<SystemEventLogItem> _systemEventLogItems = Array.Empty<SystemEventLogItem>();
    /// <summary>
    /// Starts at MinValue, but the cache check also requires a report, so the first load always
    /// runs.
    /// </summary>
    private DateTime _lastLoadedAt = DateTime.MinValue;
    /// <summary>
    /// Started only in the constructor, and only when a watchdog is given.
    /// </summary>
    private readonly DispatcherTimer _networkWatchdogTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Set while a probe is awaiting, so a Tick or the manual command arriving meanwhile returns at
    /// once instead of starting a second probe.
    /// </summary>
    private bool _networkProbeRunning;

    public Localizer L => Localizer.Instance;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _hasNoIncidents;
    /// <summary>
    /// Both flags start true so the empty-state messages show before the first load or probe.
    /// </summary>
    [ObservableProperty] private bool _hasNoAppCrashes = true;
    [ObservableProperty] private bool _hasNoNetworkDrops = true;
    [ObservableProperty] private string _networkStatusText = string.Empty;
    [ObservableProperty] private IBrush _networkStatusBrush = NeutralBrush;
    [ObservableProperty] private string _networkGatewayText = string.Empty;
    [ObservableProperty] private string _networkDropsCountText = string.Empty;
    [ObservableProperty] private string _scoreText = L10n.StUnknown;
    [ObservableProperty] private string _confidenceText = string.Empty;
    [ObservableProperty] private IBrush _confidenceBrush = NeutralBrush;
    [ObservableProperty] private string _summaryText = string.Empty;
    [ObservableProperty] private string _longestText = string.Empty;
    [ObservableProperty] private IReadOnlyList<TimelineSegment> _segments = Array.Empty<TimelineSegment>();
    [ObservableProperty] private string _leftLabelText = string.Empty;
    [ObservableProperty] private string _rightLabelText = string.Empty;
    public ObservableCollection<SessionRow> Sessions { get; } = new();
    public ObservableCollection<IncidentRow> Incidents { get; } = new();
    public ObservableCollection<SystemEventLogRow> SystemEventLogs { get; } = new();
    public ObservableCollection<AppCrashRow> AppCrashes { get; } = new();
    public ObservableCollection<NetworkDropRow> NetworkDrops { get; } = new();

    /// <summary>
    /// Parsed once from hex strings and shared by every row, segment and panel, all at full
    /// opacity.
    /// </summary>
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse(L10n.StGreenHex), 1);
    private static readonly IBrush AlertBrush = new SolidColorBrush(Color.Parse(L10n.StAlertHex), 1);
    private static readonly IBrush OrangeBrush = new SolidColorBrush(Color.Parse(L10n.StOrangeHex), 1);
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse(L10n.StNeutralHex), 1);

    public StabilityViewModel(IEventLogService log, IAppCrashService? appCrashes = null, ISystemIncidentLogService? systemIncidentLogs = null, INetworkWatchdogService? networkWatchdog = null)
    {
        _log = log;
        _appCrashes = appCrashes;
        _systemIncidentLogs = systemIncidentLogs ?? log as ISystemIncidentLogService;
        _networkWatchdog = networkWatchdog;
        Localizer.Instance.PropertyChanged += (_, e) =>
        {
            // Only indexer changes, which come from a language switch, trigger work; other
            // localizer notifications are ignored.
            if (e.PropertyName != L10n.IndexerName)
            {
                return;
            }

            // Raising change for the L property makes bindings that go through L re-read their
            // strings.
            OnPropertyChanged(L10n.LocalizerPropertyName);
            if (_report != null)
            {
                // Rebuild is passed DateTime.Now here, so ongoing-session durations and the
                // timeline end move to the moment of the switch.
                Rebuild(DateTime.Now);
            }

            if (_networkWatchdog != null)
            {
                // Redraws from the current snapshot without starting a new probe.
                UpdateNetworkPanel(_networkWatchdog.GetSnapshot());
            }
        };

        if (_networkWatchdog != null)
        {
            _networkWatchdogTimer.Tick += async (_, _) => await RefreshNetworkAsync();
            _networkWatchdogTimer.Start();
            // Started without awaiting, so the panel fills before the first 10-second tick.
            _ = RefreshNetworkAsync();
        }
    }

    private async Task RefreshNetworkAsync()
    {
        var watchdog = _networkWatchdog;
        if (watchdog == null || _networkProbeRunning)
        {
            return;
        }

        _networkProbeRunning = true;
        try
        {
            // Any exception from the probe is swallowed, leaving the panel on the previous
            // snapshot. Finally always clears the flag so later ticks can probe again.
            var snapshot = await watchdog.ProbeAsync();
            UpdateNetworkPanel(snapshot);
        }
        catch
        {
        }
        finally
        {
            _networkProbeRunning = false;
        }
    }

    [RelayCommand]
    private Task ProbeNetworkNowAsync() => RefreshNetworkAsync();

    private void UpdateNetworkPanel(NetworkWatchdogSnapshot snapshot)
    {
        var loc = Localizer.Instance;
        // A zero check count wins over IsOnline, so nothing is judged until a probe has completed.
        // Online adds the latency when present, e.g. 23 becomes "(23 ms)".
        if (snapshot.CheckCount == 0)
        {
            NetworkStatusText = loc[L10n.StNeverChecked];
            NetworkStatusBrush = NeutralBrush;
        }
        else if (snapshot.IsOnline)
        {
            NetworkStatusText = snapshot.LastLatencyMs is { } latency
                ? $"{loc[L10n.StOnline]} ({latency} ms)"
                : loc[L10n.StOnline];
            NetworkStatusBrush = GreenBrush;
        }
        else
        {
            NetworkStatusText = loc[L10n.StOffline];
            NetworkStatusBrush = OrangeBrush;
        }

        NetworkGatewayText = loc.Format(L10n.StNetworkTarget, snapshot.Target);
        NetworkDropsCountText = loc.Format(L10n.StNetworkDrops, snapshot.DropCount);
        // The list is rebuilt from RecentDrops on every snapshot rather than appended to, so it
        // mirrors the watchdog's list.
        NetworkDrops.Clear();
        foreach (var drop in snapshot.RecentDrops)
        {
            NetworkDrops.Add(new NetworkDropRow(
                drop.Time.ToString(L10n.StNetworkDropTimeFormat),
                drop.Target,
                drop.Reason));
        }

        HasNoNetworkDrops = NetworkDrops.Count == 0;
    }

    /// <summary>Újraelemzés — force=true mindig futtat; LoadAsync(false) csak akkor elemez újra,
    /// ha 5 percnél régebben volt.</summary>
    [RelayCommand]
    public Task ReloadAsync() => LoadAsync(force: true);

    /// <summary>
    /// Non-forced calls reuse the cached report for five minutes. With a load at 10:00, a call at
    /// 10:04 returns and one at 10:06 reanalyzes.
    /// </summary>
    public async Task LoadAsync(bool force = false)
    {
        // A call made while a load is running is dropped, not queued.
        if (IsLoading)
        {
            return;
        }

        if (!force && _report != null && DateTime.Now - _lastLoadedAt < TimeSpan.FromMinutes(5))
        {
            return;
        }

        IsLoading = true;
        HasError = false;
        try
        {
            // One timestamp serves the 30-day and 7-day read windows, the analysis and the cache
            // time, so all of them refer to the same instant.
            var analyzedAt = DateTime.Now;
            var logs = await Task.Run(() => _log.ReadEvents(analyzedAt.AddDays(-30)));
            // The reads run one after another on the thread pool. The services get caps of 25
            // system events and 12 crashes.
            _systemEventLogItems = _systemIncidentLogs == null
                ? Array.Empty<SystemEventLogItem>()
                : await Task.Run(() => _systemIncidentLogs.ReadRecentCriticalAndErrorEvents(analyzedAt.AddDays(-30), 25));
            _appCrashItems = _appCrashes == null
                ? Array.Empty<AppCrashItem>()
                : await Task.Run(() => _appCrashes.ReadRecentAppCrashes(analyzedAt.AddDays(-7), 12));
            // If a read or the analysis throws, _report keeps its previous value and Rebuild is
            // skipped, so the old rows stay visible with HasError set.
            _report = StabilityAnalyzer.Analyze(logs, analyzedAt);
            _lastLoadedAt = analyzedAt;
            Rebuild(analyzedAt);
        }
        catch (Exception ex)
        {
            Log.Write(L10n.ErrStability, L10n.ErrMsgLoadFailed, ex);
            HasError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Rebuild(DateTime windowEnd)
    {
        if (_report is not { } r)
        {
            return;
        }

        var loc = Localizer.Instance;
        var culture = loc.Culture;

        // A missing score shows as unknown; otherwise two decimals are used, so 99.5 gets two
        // decimal places. Any confidence value other than the two named ones shows as full and
        // green.
        ScoreText = r.ScorePercent is { } pct ? $"{pct:F2}%" : L10n.StUnknown;
        (ConfidenceText, ConfidenceBrush) = r.Confidence switch
        {
            DataConfidence.InsufficientData => (loc[L10n.StConfidenceInsufficient], NeutralBrush),
            DataConfidence.LimitedSample    => (loc[L10n.StConfidenceLimited], AlertBrush),
            _                               => (loc[L10n.StConfidenceFull], GreenBrush),
        };
        // Only Clean and Unexpected sessions count here, so Unknown and ongoing ones are left
        // out. With 18 clean and 2 unexpected, the format gets 18 and 20.
        var configuredCount = r.CleanCount + r.UnexpectedCount;
        SummaryText = configuredCount > 0
            ? loc.Format(L10n.StSummaryFormat, r.CleanCount, configuredCount)
            : loc[L10n.StNoTrackedSessions];
        LongestText = FormatDuration(r.Longest);

        Sessions.Clear();
        // Only the eight newest sessions by start are listed, with ongoing durations measured to
        // windowEnd. Any outcome other than the three named ones shows as ongoing.
        foreach (var s in r.Sessions.OrderByDescending(x => x.Start).Take(8))
        {
            var (outcome, brush) = s.Outcome switch
            {
                SessionOutcome.Clean        => (loc[L10n.StOutcomeClean], GreenBrush),
                SessionOutcome.Unexpected   => (loc[L10n.StOutcomeUnexpected], AlertBrush),
                SessionOutcome.Unknown      => (loc[L10n.StOutcomeUnknown], GreenBrush),
                _                           => (loc[L10n.StOutcomeOngoing], NeutralBrush),
            };
            Sessions.Add(new SessionRow(
                s.Start.ToString(L10n.StDatetimeFormat, culture),
                outcome,
                brush,
                FormatDuration(s.DurationAt(windowEnd))));
        }

        Incidents.Clear();
        // Only the five newest incidents are listed. The bugcheck code comes from the incident, or
        // else from its explanation; when BsodExplainer gives no result, the BSOD fields become
        // empty strings rather than null.
        foreach (var i in r.Incidents.OrderByDescending(x => x.Time).Take(5))
        {
            var severity = i.Confidence == IncidentConfidence.High ? loc[L10n.StSeverityConfirmed] : loc[L10n.StSeverityReconstructed];
            var time = i.Time.ToString(L10n.StDatetimeFormat, culture);
            var events = string.Join(L10n.StEventIdJoin, i.EventIds);
            var description = loc.Format(L10n.StIncidentFormat, time, events, severity);
            var bugcheckCode = i.BugcheckCode;
            if (bugcheckCode == null && i.Explanation != null)
            {
                bugcheckCode = i.Explanation.Code;
            }

            var bsod = bugcheckCode != null ? BsodExplainer.Explain(bugcheckCode.Value, loc.Language) : null;
            var hasBsod = bsod != null;
            Incidents.Add(new IncidentRow(
                time,
                description,
                severity,
                hasBsod,
                bsod?.Name ?? string.Empty,
                bsod?.HexCode ?? string.Empty,
                bsod?.Meaning ?? string.Empty,
                bsod?.Advice ?? string.Empty));
        }

        SystemEventLogs.Clear();
        // Rows keep the order the service returned. Critical levels get orange and every other
        // level gets the alert brush.
        foreach (var i in _systemEventLogItems)
        {
            var brush = EventLogLocalizer.IsCriticalLevel(i.Level) ? OrangeBrush : AlertBrush;
            var level = EventLogLocalizer.LocalizeLevel(i.Level, loc.Language);
            var message = EventLogLocalizer.LocalizeMessage(i.EventId, i.Provider, i.Message, loc.Language);
            SystemEventLogs.Add(new SystemEventLogRow(
                i.Time.ToString(L10n.StDatetimeFormat, culture),
                $"{L10n.StNetworkEventLabel}{i.EventId}",
                level,
                brush,
                i.Provider,
                message));
        }

        // This flag follows the system-event list, not the Incidents collection.
        HasNoIncidents = SystemEventLogs.Count == 0;

        AppCrashes.Clear();
        foreach (var a in _appCrashItems)
        {
            // Hangs get the alert brush and every other kind the orange one. The module text stays
            // empty when the module name is blank.
            var hung = a.Kind == AppCrashKind.Hang;
            var kind = hung ? loc[L10n.StAppHung] : loc[L10n.StAppCrashed];
            var brush = hung ? AlertBrush : OrangeBrush;
            var module = string.IsNullOrWhiteSpace(a.ModuleName)
                ? string.Empty
                : loc.Format(L10n.StModule, a.ModuleName!);
            AppCrashes.Add(new AppCrashRow(
                a.Time.ToString(L10n.StDatetimeFormat, culture),
                a.AppName,
                kind,
                brush,
                module));
        }

        HasNoAppCrashes = AppCrashes.Count == 0;

        // Segments are fractions of a fixed 30-day span (2,592,000 seconds), with an offset from
        // its start and a width. A session still running after starting 15 days before windowEnd
        // gets offset 0.5 and width 0.5. One that began 40 days back and ended 27 days back is
        // clamped to offset 0 and width 0.1.
        var timelineStart = windowEnd.AddDays(-30);
        const double monthSeconds = 30d * 24 * 3600;
        var segs = new List<TimelineSegment>();
        // Every session is drawn here, not just the eight listed. Sessions ending before
        // timelineStart fail the segEnd check and are skipped.
        foreach (var s in r.Sessions)
        {
            var segStart = s.Start < timelineStart ? timelineStart : s.Start;
            var segEnd = s.End ?? windowEnd;
            if (segEnd <= segStart)
            {
                continue;
            }

            var brush = s.Outcome switch
            {
                SessionOutcome.Clean      => GreenBrush,
                SessionOutcome.Unexpected => OrangeBrush,
                SessionOutcome.Unknown    => Brushes.White,
                _                         => NeutralBrush,
            };
            segs.Add(new TimelineSegment((segStart - timelineStart).TotalSeconds / monthSeconds,
                (segEnd - segStart).TotalSeconds / monthSeconds, brush));
        }

        // Assigning a new list raises a single change notification for the whole timeline.
        Segments = segs;
        LeftLabelText = timelineStart.ToString(L10n.StMonthFormat, culture);
        RightLabelText = loc[L10n.StToday];
    }

    /// <summary>
    /// Before any load, _report is null and the result is the JSON literal null.
    /// </summary>
    public string ExportJson()
    {
        return JsonSerializer.Serialize(_report, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Rows are newest first, and durations are measured to the moment of export, not to the
    /// analysis time. Outcome and duration use their default ToString, so outcome names are not
    /// localized.
    /// </summary>
    public string ExportCsv()
    {
        var loc = Localizer.Instance;
        var sb = new StringBuilder($"{loc[L10n.StCsvHeaderStart]}{L10n.StCsvSeparator}{loc[L10n.StCsvHeaderOutcome]}{L10n.StCsvSeparator}{loc[L10n.StCsvHeaderDuration]}{L10n.StCsvHeaderSuffix}");
        if (_report != null)
        {
            foreach (var s in _report.Sessions.OrderByDescending(x => x.Start))
            {
                sb.Append('"').Append(s.Start.ToString(L10n.CsvDateFormat)).Append(L10n.CsvQuotedSeparator)
                    .Append(s.Outcome).Append(L10n.CsvQuotedSeparator)
                    .Append(s.DurationAt(DateTime.Now)).Append(L10n.CsvQuotedNewline);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Thresholds are checked from largest to smallest. 26.5 hours gives 1 day and 2 hours, 90
    /// minutes gives 1 hour and 30 minutes, and 45 seconds gives 0 minutes. A negative span also
    /// falls through to the minutes branch and is clamped to 0.
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        var loc = Localizer.Instance;
        if (d.TotalDays >= 1)
        {
            return loc.Format(L10n.StDurationDaysHours, (int)d.TotalDays, d.Hours);
        }

        if (d.TotalHours >= 1)
        {
            return loc.Format(L10n.StDurationHoursMinutes, (int)d.TotalHours, d.Minutes);
        }

        return loc.Format(L10n.StDurationMinutes, Math.Max(0, (int)d.TotalMinutes));
    }
}
