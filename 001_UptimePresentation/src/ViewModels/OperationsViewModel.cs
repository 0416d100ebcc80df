/*
 * Backs the operations screen: restart, shutdown and firmware reboot behind a confirm step, a
 * scheduled shutdown countdown, fast startup and run-at-startup toggles, battery, sleep blocker,
 * startup app and memory readouts, keep-awake control, and power plan selection with an idle
 * autopilot. Every service except power and startup is optional, and a feature whose service is
 * null skips its refresh. The constructor reads all state once. After that, two UI-thread timers
 * keep it live: a one-second timer redraws the countdown only while one runs, and a five-second
 * timer re-evaluates keep-awake, the autopilot and memory. Settings-backed properties read and
 * write through the shared SettingsViewModel, and a culture change rebuilds every localized text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Uptime.Core;

namespace Uptime.Presentation.ViewModels;

public partial class OperationsViewModel : ObservableObject
{
    /// <summary>
    /// Static brushes shared by all instances, used to colour the impact label of each startup app
    /// row: danger for high, warning for medium, success for everything else.
    /// </summary>
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#f59e0b"));
    private static readonly IBrush DangerBrush = new SolidColorBrush(Color.Parse("#ef4444"));
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#10b981"));

    private readonly IPowerService _power;
    private readonly IStartupService _startup;
    private readonly IBatteryService? _battery;
    private readonly ISleepBlockerService? _sleepBlocker;
    private readonly IStartupAppsService? _startupApps;
    private readonly IKeepAwakeService? _keepAwake;
    private readonly IPowerPlanService? _powerPlan;
    private readonly IWorkspaceRestoreService? _workspaceRestore;
    private readonly IIdleProvider? _idle;
    private readonly SettingsViewModel? _settings;
    private readonly IMemoryService? _memory;

    /// <summary>
    /// The power action waiting for confirmation. It is None whenever no confirm prompt is showing.
    /// </summary>
    private PendingAction _pendingAction = PendingAction.None;
    /// <summary>
    /// Local wall-clock time at which the scheduled shutdown fires. It is null when no timer is
    /// known to be running, and UpdateTimerDisplay clears it once that time has passed.
    /// </summary>
    private DateTime? _timerEnd;
    /// <summary>
    /// End of a temporary keep-awake period. Null means either no period or an indefinite manual
    /// keep-awake, depending on IsKeepAwakeManual.
    /// </summary>
    private DateTime? _keepAwakeUntil;
    /// <summary>
    /// Plan that was active before the autopilot switched to PowerSaver. It is restored when the
    /// user returns or when autopilot is turned off, and cleared when the user picks a plan by
    /// hand.
    /// </summary>
    private PowerPlanKind? _autopilotPreviousPlan;

    /// <summary>Localized UI strings. Notifies <see cref="L"/> on culture change.</summary>
    public Localizer L => Localizer.Instance;

    /// <summary>The shutdown timer presets, in minutes.</summary>
    public IReadOnlyList<string> TimerLabels { get; } = new[] { "5", "10", "20", "30", "60" };

    public ObservableCollection<SleepBlockerItem> SleepBlockers { get; } = new();

    public ObservableCollection<StartupAppRow> StartupApps { get; } = new();

    public string KeepAwakeProcessName
    {
        // Without a SettingsViewModel the getter returns an empty name, which disables process
        // watching, and the setter does nothing.
        get => _settings?.KeepAwakeProcessName ?? string.Empty;
        set
        {
            if (_settings is null || _settings.KeepAwakeProcessName == value) return;
            _settings.KeepAwakeProcessName = value;
            OnPropertyChanged();
            // Re-evaluates at once, so a new process name takes effect without waiting up to five
            // seconds for the next timer tick.
            RefreshKeepAwake();
        }
    }

    public bool KeepAwakeBatteryGuard
    {
        // Defaults to true when no settings are present, so the low-battery guard applies unless
        // it is explicitly turned off.
        get => _settings?.KeepAwakeBatteryGuard ?? true;
        set
        {
            if (_settings is null || _settings.KeepAwakeBatteryGuard == value) return;
            _settings.KeepAwakeBatteryGuard = value;
            OnPropertyChanged();
            RefreshKeepAwake();
        }
    }

    /// <summary>
    /// These three flags are computed and raise no notification of their own;
    /// OnActivePowerPlanChanged raises it for them.
    /// </summary>
    public bool IsPowerPlanBalanced => ActivePowerPlan == PowerPlanKind.Balanced;
    public bool IsPowerPlanHighPerf => ActivePowerPlan == PowerPlanKind.HighPerformance;
    public bool IsPowerPlanSaver => ActivePowerPlan == PowerPlanKind.PowerSaver;

    public bool PowerPlanAutopilot
    {
        get => _settings?.PowerPlanAutopilot ?? false;
        set
        {
            if (_settings is null || _settings.PowerPlanAutopilot == value) return;
            _settings.PowerPlanAutopilot = value;
            OnPropertyChanged();

            // Turning autopilot off while it holds a saved plan puts that plan back, so the
            // machine does not stay in PowerSaver after the feature that chose it is gone.
            if (!value && _autopilotPreviousPlan is { } restore)
            {
                _powerPlan?.SetActivePlan(restore);
                _autopilotPreviousPlan = null;
                RefreshPowerPlan();
            }
        }
    }

    public bool RestoreWorkspaceOnReboot
    {
        get => _settings?.RestoreWorkspaceOnReboot ?? false;
        set
        {
            if (_settings is null || _settings.RestoreWorkspaceOnReboot == value) return;
            _settings.RestoreWorkspaceOnReboot = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Derived from IsConfirming; OnIsConfirmingChanged raises its change notification.
    /// </summary>
    public bool ShowFooterInfo => !IsConfirming;

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the handlers can set bound properties directly.
    /// This one runs only while a shutdown countdown is active.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Runs for the whole life of the view model. Each tick drives keep-awake expiry, process
    /// watching, the battery guard, the power plan autopilot and the memory readout.
    /// </summary>
    private readonly DispatcherTimer _keepAwakeAndAutopilotTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    [ObservableProperty] private bool _isConfirming;
    [ObservableProperty] private string _confirmText = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private bool _fastStartupAvailable;
    [ObservableProperty] private bool _fastStartupEnabled;
    [ObservableProperty] private bool _runAtStartup;
    [ObservableProperty] private bool _timerActive;
    [ObservableProperty] private string _timerText = string.Empty;
    [ObservableProperty] private int _timerFilledTicks;

    [ObservableProperty] private bool _hasBattery;
    [ObservableProperty] private string _batteryStatusText = string.Empty;
    [ObservableProperty] private string _batteryHealthText = "—";
    [ObservableProperty] private string _batteryCyclesText = "—";
    [ObservableProperty] private string _batteryDetailsText = string.Empty;
    [ObservableProperty] private bool _isSleepLoading;
    [ObservableProperty] private string _sleepStatusText = string.Empty;
    [ObservableProperty] private string _lastWakeText = string.Empty;
    [ObservableProperty] private string _formattedLastWake = string.Empty;
    [ObservableProperty] private bool _showAdminNotice;
    [ObservableProperty] private string _memorySummaryText = "—";
    [ObservableProperty] private string _memoryPercentText = "—";
    [ObservableProperty] private string _memoryTrimResultText = string.Empty;
    [ObservableProperty] private bool _isTrimmingMemory;
    [ObservableProperty]
    private bool _isKeepAwakeManual;
    [ObservableProperty] private bool _isKeepAwakeActuallyActive;
    [ObservableProperty] private string _keepAwakeStatusText = string.Empty;
    [ObservableProperty]
    private PowerPlanKind _activePowerPlan;
    [ObservableProperty] private string _activePowerPlanText = string.Empty;

    public OperationsViewModel(IPowerService power, IStartupService startup,
                               IBatteryService? battery = null,
                               ISleepBlockerService? sleepBlocker = null,
                               IStartupAppsService? startupApps = null,
                               IKeepAwakeService? keepAwake = null,
                               IPowerPlanService? powerPlan = null,
                               IWorkspaceRestoreService? workspaceRestore = null,
                               IIdleProvider? idle = null,
                               SettingsViewModel? settings = null,
                               IMemoryService? memory = null)
    {
        _power = power;
        _startup = startup;
        _battery = battery;
        _sleepBlocker = sleepBlocker;
        _startupApps = startupApps;
        _keepAwake = keepAwake;
        _powerPlan = powerPlan;
        _workspaceRestore = workspaceRestore;
        _idle = idle;
        _settings = settings;
        _memory = memory;
        // Subscribes to the singleton localizer and never unsubscribes here, so the singleton
        // keeps this instance reachable.
        Localizer.Instance.PropertyChanged += OnLocalizerChanged;
        _timer.Tick += OnTick;
        _keepAwakeAndAutopilotTimer.Tick += OnKeepAwakeAutopilotTick;

        // Each initial read is wrapped on its own, so one failing service only logs and leaves its
        // section at defaults instead of stopping the rest of construction.
        try { RefreshState(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "RefreshState failed", ex); }
        UpdateTimerDisplay();
        try { RefreshBattery(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "RefreshBattery failed", ex); }
        try { LoadStartupApps(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "LoadStartupApps failed", ex); }
        try { RefreshPowerPlan(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "RefreshPowerPlan failed", ex); }
        try { RefreshMemory(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "RefreshMemory failed", ex); }
        try { RefreshKeepAwake(); } catch (Exception ex) { Log.Write(nameof(OperationsViewModel), "RefreshKeepAwake failed", ex); }

        _keepAwakeAndAutopilotTimer.Start();
        // Fire-and-forget: CheckSleepBlockers catches and logs its own failures, so the discarded
        // task never faults unobserved.
        _ = CheckSleepBlockers();
    }

    private void OnLocalizerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The localizer signals a language change as an indexer change named "Item[]". Other
        // property changes are ignored.
        if (e.PropertyName != "Item[]") return;

        OnPropertyChanged(nameof(L));
        UpdateTimerDisplay();
        RefreshBattery();
        LoadStartupApps();
        RefreshPowerPlan();
        RefreshKeepAwake();

        // LastWakeText keeps the raw reason, or "—" when there was none, so the localized line can
        // be rebuilt without querying the sleep service again.
        FormattedLastWake = string.IsNullOrWhiteSpace(LastWakeText)
            ? string.Empty
            : L.Format("fmt.lastWake", LastWakeText);
        if (SleepBlockers.Count == 0)
            SleepStatusText = L["status.noSleepBlockers"];

        // A non-empty status is only ever the failure message here, so it is re-read in the new
        // language rather than cleared.
        if (!string.IsNullOrWhiteSpace(StatusMessage))
            StatusMessage = L["status.actionFailed"];

        if (IsConfirming)
            ConfirmText = GetConfirmText(_pendingAction);
    }

    private void RefreshState()
    {
        // A null result means the fast startup state could not be read. The toggle is then marked
        // unavailable and shown as off.
        var fast = _power.IsFastStartupEnabled();
        FastStartupAvailable = fast.HasValue;
        FastStartupEnabled = fast ?? false;
        RunAtStartup = _startup.IsEnabled;
    }

    private string GetConfirmText(PendingAction action) => action switch
    {
        PendingAction.Restart => L["confirm.restart"],
        PendingAction.Shutdown => L["confirm.shutdown"],
        PendingAction.Uefi => L["confirm.uefi"],
        _ => string.Empty
    };

    /// <summary>
    /// Starts the two-step flow. Nothing runs until ConfirmPending, and any earlier error message
    /// is cleared so it does not sit beside the prompt.
    /// </summary>
    private void BeginPending(PendingAction action)
    {
        _pendingAction = action;
        ConfirmText = GetConfirmText(action);
        StatusMessage = string.Empty;
        IsConfirming = true;
    }

    [RelayCommand]
    private void RequestRestart() => BeginPending(PendingAction.Restart);

    [RelayCommand]
    private void RequestShutdown() => BeginPending(PendingAction.Shutdown);

    [RelayCommand]
    private void RequestUefi() => BeginPending(PendingAction.Uefi);

    [RelayCommand]
    private void CancelPending()
    {
        _pendingAction = PendingAction.None;
        IsConfirming = false;
    }

    [RelayCommand]
    private void ConfirmPending()
    {
        // The action is copied first, because CancelPending resets _pendingAction to None before
        // the work runs.
        var action = _pendingAction;
        CancelPending();
        RunSafe(() =>
        {
            if (action == PendingAction.Restart)
            {
                // The workspace snapshot is taken before the reboot call, because it has to exist
                // before the machine goes down. It applies only to restart, not to shutdown or the
                // firmware reboot.
                if (RestoreWorkspaceOnReboot)
                    _workspaceRestore?.SaveWorkspaceSnapshot();
                _power.CleanReboot();
                return;
            }

            switch (action)
            {
                case PendingAction.Shutdown: _power.FullShutdown(); break;
                case PendingAction.Uefi: _power.RebootToUefi(); break;
            }
        });
    }

    [RelayCommand]
    private void StartTimer(string? minutes)
    {
        // Text that is not a number, or a value of zero or less, is ignored without any message.
        if (!int.TryParse(minutes, out var mins) || mins <= 0) return;
        RunSafe(() =>
        {
            // Cancel any running timer first, so a new preset replaces it rather than stacking; its
            // end time goes with it.
            if (_timerEnd != null) { _power.CancelShutdownTimer(); _timerEnd = null; }
            _power.StartShutdownTimer(mins, L["timer.label"]);
            // Set only after the start call returns. If RunSafe catches a failed start, no end time
            // is recorded.
            _timerEnd = DateTime.Now.AddMinutes(mins);
        });
        // Runs outside RunSafe, so the display updates and the one-second timer starts even if the
        // start call failed (in which case it shows no timer).
        UpdateTimerDisplay();
    }

    [RelayCommand]
    private void CancelTimer()
    {
        RunSafe(() => _power.CancelShutdownTimer());
        // The end time is cleared even when the cancel call fails and only shows an error, so the
        // countdown always disappears.
        _timerEnd = null;
        UpdateTimerDisplay();
    }

    /// <summary>
    /// Runs a power call and maps only Win32Exception and InvalidOperationException to the
    /// localized failure message; any other exception propagates to the caller. On success it
    /// clears any previous message.
    /// </summary>
    private void RunSafe(Action action)
    {
        try
        {
            action();
            StatusMessage = string.Empty;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
        {
            Log.Write(nameof(OperationsViewModel), "Power action failed", ex);
            StatusMessage = L["status.actionFailed"];
        }
    }

    private void UpdateTimerDisplay()
    {
        // Example: with 4 minutes 12 seconds left, the text shows 5 minutes (ceiling) and 2 filled
        // ticks (4.2 / 2 = 2.1, truncated). At 120 minutes or more the ticks stop at 60.
        if (_timerEnd is { } end && end > DateTime.Now)
        {
            var remaining = end - DateTime.Now;
            TimerActive = true;
            TimerText = L.Format("timer.active", end.ToString("HH:mm"), (int)Math.Ceiling(remaining.TotalMinutes));
            TimerFilledTicks = (int)Math.Min(60, remaining.TotalMinutes / 2.0);
            // Starts the one-second tick only when it is not already running. The else branch
            // stops it, so the timer runs exactly while a future end time exists.
            if (!_timer.IsEnabled) _timer.Start();
        }
        else
        {
            _timerEnd = null;
            TimerActive = false;
            TimerText = L["timer.none"];
            TimerFilledTicks = 0;
            _timer.Stop();
        }
    }

    private void OnTick(object? sender, EventArgs e) => UpdateTimerDisplay();

    private void OnKeepAwakeAutopilotTick(object? sender, EventArgs e)
    {
        RefreshKeepAwake();
        RefreshMemory();
    }

    public async Task SetFastStartupAsync(bool desired)
    {
        IsBusy = true;
        // Optimistic update so the toggle moves at once. The slow system change runs on the thread
        // pool, and afterwards the real state is read back, so a failed change flips the toggle
        // back.
        FastStartupEnabled = desired;
        var succeeded = await Task.Run(() => _power.SetFastStartup(desired));
        FastStartupEnabled = _power.IsFastStartupEnabled() ?? false;
        StatusMessage = succeeded ? string.Empty : L["status.actionFailed"];
        IsBusy = false;
    }

    public void RefreshBattery()
    {
        if (_battery is null) return;
        var info = _battery.GetBatteryStatus();
        HasBattery = info.HasBattery;
        BatteryStatusText = info.PowerStatusText;
        if (info.HasBattery)
        {
            // A missing health or cycle count shows "—" instead of an empty cell.
            BatteryHealthText = info.HealthPercent is { } h ? $"{h} %" : "—";
            BatteryCyclesText = info.CycleCount is { } c ? c.ToString() : "—";
            // The capacity sentence needs all three values. If any is missing, only the charge
            // percentage is shown.
            BatteryDetailsText = info.FullChargeCapacityMWh is { } full
                && info.DesignCapacityMWh is { } design
                && info.HealthPercent is { } health
                    ? L.Format("battery.details", full, design, health)
                    : $"{info.Percent} %";
        }
        else
        {
            BatteryHealthText = "—";
            BatteryCyclesText = "—";
            BatteryDetailsText = L["battery.noBattery"];
        }
    }

    [RelayCommand]
    public async Task CheckSleepBlockers()
    {
        // The IsSleepLoading guard stops overlapping checks, for example a repeated button press
        // while the constructor's check is still running.
        if (_sleepBlocker is null || IsSleepLoading) return;

        try
        {
            IsSleepLoading = true;
            var result = await _sleepBlocker.CheckSleepBlockersAsync();

            // The list is cleared only after the check returns. A failure while awaiting leaves
            // the previous entries in place.
            SleepBlockers.Clear();
            foreach (var blocker in result.Blockers) SleepBlockers.Add(blocker);

            ShowAdminNotice = !result.IsElevated;
            // "—" stands in for a missing wake reason in the raw text, while the formatted line
            // stays empty so the view can hide it.
            LastWakeText = string.IsNullOrWhiteSpace(result.LastWakeReason) ? "—" : result.LastWakeReason!;
            FormattedLastWake = string.IsNullOrWhiteSpace(result.LastWakeReason) ? string.Empty : L.Format("fmt.lastWake", result.LastWakeReason!);
            SleepStatusText = result.HasBlockers ? string.Empty : L["status.noSleepBlockers"];
        }
        catch (Exception ex)
        {
            Log.Write(nameof(OperationsViewModel), "CheckSleepBlockers failed", ex);
            SleepStatusText = L["status.noSleepBlockers"];
        }
        finally
        {
            IsSleepLoading = false;
        }
    }

    public void LoadStartupApps()
    {
        if (_startupApps is null) return;

        // Rebuilds the list from scratch each time, which is also how a culture change
        // re-localizes the impact and location labels.
        StartupApps.Clear();
        foreach (var item in _startupApps.GetStartupApps())
        {
            // Any level other than High or Medium, including values added later, is shown as low
            // with the success colour.
            var (impactText, impactBrush) = item.Impact switch
            {
                StartupImpactLevel.High => (L["impact.high"], DangerBrush),
                StartupImpactLevel.Medium => (L["impact.medium"], WarningBrush),
                _ => (L["impact.low"], SuccessBrush)
            };

            var locationText = L.Format("startup.location", item.Location);
            StartupApps.Add(new StartupAppRow(item.Name, item.Command, impactText, impactBrush, locationText));
        }
    }

    public void SetRunAtStartup(bool desired)
    {
        // Same optimistic pattern as fast startup: show the requested state, try it, then always
        // read the real state back. Registry or permission failures leave the toggle matching
        // reality and set the failure message.
        RunAtStartup = desired;
        try
        {
            _startup.SetEnabled(desired);
            StatusMessage = string.Empty;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is SecurityException)
        {
            Log.Write(nameof(OperationsViewModel), "SetRunAtStartup failed", ex);
            StatusMessage = L["status.actionFailed"];
        }
        RunAtStartup = _startup.IsEnabled;
    }

    [RelayCommand]
    private void StartKeepAwakeTimer(string? minutes)
    {
        // Both branches turn on manual keep-awake. A valid positive number sets an end time, while
        // anything else (including empty or zero) keeps the machine awake with no end.
        if (!int.TryParse(minutes, out var mins) || mins <= 0)
        {
            _keepAwakeUntil = null;
            // Setting the flag raises OnIsKeepAwakeManualChanged, which already refreshes; the
            // explicit call also covers the case where the flag was already true and only the end
            // time changed.
            IsKeepAwakeManual = true;
            RefreshKeepAwake();
        }
        else
        {
            _keepAwakeUntil = DateTime.Now.AddMinutes(mins);
            IsKeepAwakeManual = true;
            RefreshKeepAwake();
        }
    }

    partial void OnIsConfirmingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFooterInfo));
    }

    partial void OnIsKeepAwakeManualChanged(bool value)
    {
        // Turning manual mode off drops any pending end time, so a later manual start does not
        // inherit an old deadline.
        if (!value)
        {
            _keepAwakeUntil = null;
        }
        RefreshKeepAwake();
    }

    [RelayCommand]
    private void SetPowerPlan(string? plan)
    {
        if (_powerPlan is null) return;
        // The command parameter must match a PowerPlanKind member name. Unmatched or empty values
        // do nothing.
        if (!string.IsNullOrEmpty(plan) && Enum.TryParse<PowerPlanKind>(plan, out var kind))
        {
            // A manual choice wins over the autopilot: forgetting the saved plan stops a later
            // return from activity from overwriting the user's pick.
            _autopilotPreviousPlan = null;
            _powerPlan.SetActivePlan(kind);
            RefreshPowerPlan();
        }
    }

    private void RefreshPowerPlan()
    {
        if (_powerPlan is null) return;
        var current = _powerPlan.GetActivePlan();
        ActivePowerPlan = current;
        ActivePowerPlanText = current switch
        {
            PowerPlanKind.Balanced => L["powerplan.balanced"],
            PowerPlanKind.HighPerformance => L["powerplan.highPerformance"],
            PowerPlanKind.PowerSaver => L["powerplan.powerSaver"],
            _ => L["powerplan.unknown"]
        };
    }

    partial void OnActivePowerPlanChanged(PowerPlanKind value)
    {
        OnPropertyChanged(nameof(IsPowerPlanBalanced));
        OnPropertyChanged(nameof(IsPowerPlanHighPerf));
        OnPropertyChanged(nameof(IsPowerPlanSaver));
    }

    private void RefreshKeepAwake()
    {
        if (_keepAwake is not null)
        {
            // When a temporary period has ended, the end time is cleared before the flag changes.
            // The nested refresh that the flag change triggers therefore does not take this branch
            // again.
            if (_keepAwakeUntil is { } until && DateTime.Now >= until)
            {
                _keepAwakeUntil = null;
                IsKeepAwakeManual = false;
            }

            var processActive = !string.IsNullOrWhiteSpace(KeepAwakeProcessName)
                && _keepAwake.IsProcessRunning(KeepAwakeProcessName);
            // Stay awake if the user asked for it or the watched process is running. Either source
            // alone is enough.
            var shouldStayAwake = IsKeepAwakeManual || processActive;

            var batteryBlocked = false;
            if (shouldStayAwake && KeepAwakeBatteryGuard && _battery is not null)
            {
                var battery = _battery.GetBatteryStatus();
                // The guard triggers only on battery power, not charging, between 1 and 19
                // percent. A reading of 0 never triggers it, and neither does 20 or more.
                if (battery.HasBattery && !battery.IsCharging && battery.Percent > 0 && battery.Percent < 20)
                {
                    batteryBlocked = true;
                    shouldStayAwake = false;
                }
            }

            // Called on every refresh, including when staying awake is false, so the service also
            // releases the request when the reason goes away.
            _keepAwake.SetAwake(shouldStayAwake, keepDisplayOn: true);

            // Reflects what the service reports rather than what was requested.
            IsKeepAwakeActuallyActive = _keepAwake.IsActive;
            // Order matters: battery guard first, then idle, then a timed period, then process
            // watching, and manual last. Example: manual with 90 seconds left shows 2 minutes,
            // because of ceil(1.5). With 10 seconds left it shows 1, because of the floor of 1.
            if (batteryBlocked)
                KeepAwakeStatusText = L["keepAwake.batteryGuard"];
            else if (!shouldStayAwake)
                KeepAwakeStatusText = L["keepAwake.idle"];
            else if (_keepAwakeUntil is { } tempEnd)
            {
                var mins = Math.Max(1, (int)Math.Ceiling((tempEnd - DateTime.Now).TotalMinutes));
                KeepAwakeStatusText = L.Format("keepAwake.tempActive", mins);
            }
            else if (processActive && !IsKeepAwakeManual)
                KeepAwakeStatusText = L.Format("keepAwake.processWatching", KeepAwakeProcessName.Trim());
            else
                KeepAwakeStatusText = L["keepAwake.manualActive"];
        }

        if (_powerPlan is not null)
        {
            // Autopilot thresholds: after 5 minutes of input idle it switches to PowerSaver. When
            // idle drops under 15 seconds it restores the saved plan. Between the two nothing
            // changes.
            if (PowerPlanAutopilot && _idle is not null)
            {
                var idle = _idle.GetIdleTime();
                if (idle >= TimeSpan.FromMinutes(5))
                {
                    var current = _powerPlan.GetActivePlan();
                    // Skips the switch when already in PowerSaver or the plan is Unknown. That way
                    // the saved plan is never overwritten by PowerSaver itself while the idle
                    // period goes on.
                    if (current != PowerPlanKind.PowerSaver && current != PowerPlanKind.Unknown)
                    {
                        _autopilotPreviousPlan = current;
                        _powerPlan.SetActivePlan(PowerPlanKind.PowerSaver);
                    }
                }
                else if (idle < TimeSpan.FromSeconds(15) && _autopilotPreviousPlan is { } prev)
                {
                    _powerPlan.SetActivePlan(prev);
                    _autopilotPreviousPlan = null;
                }
            }

            // Runs on every tick, even with autopilot off, so plan changes made outside the app
            // show up within five seconds.
            RefreshPowerPlan();
        }
    }

    private void RefreshMemory()
    {
        if (_memory is null) return;
        // Any failure is swallowed, leaving the last shown values until a later tick succeeds.
        try
        {
            var status = _memory.GetStatus();
            MemoryPercentText = $"{status.UsedPercent} %";
            MemorySummaryText = $"{status.UsedGb:F1} GB / {status.TotalGb:F1} GB";
        }
        catch { }
    }

    [RelayCommand]
    private async Task TrimMemory()
    {
        // Guarded by the null check and the busy flag. That guard is also what
        // TrimBackgroundWorkingSets relies on when it dereferences _memory.
        if (_memory is null || IsTrimmingMemory) return;

        try
        {
            IsTrimmingMemory = true;
            MemoryTrimResultText = L["memory.cleaning"];
            // Runs on the thread pool so the UI stays responsive. The readout is then updated from
            // the post-trim status returned with the result, not from a new query.
            var result = await Task.Run(() => TrimBackgroundWorkingSets());

            MemoryPercentText = $"{result.After.UsedPercent} %";
            MemorySummaryText = $"{result.After.UsedGb:F1} GB / {result.After.TotalGb:F1} GB";
            MemoryTrimResultText = L.Format("memory.trimResult", result.FreedMb, result.TrimmedProcessCount);
        }
        catch (Exception ex)
        {
            Log.Write(nameof(OperationsViewModel), "TrimMemory failed", ex);
            // On failure the progress text is cleared and the memory figures keep their old
            // values.
            MemoryTrimResultText = string.Empty;
        }
        finally
        {
            IsTrimmingMemory = false;
        }
    }

    private MemoryTrimResult TrimBackgroundWorkingSets()
    {
        return _memory!.TrimBackgroundWorkingSets();
    }

    /// <summary>
    /// Explicit values, with None as zero, so the default of the field means no pending action.
    /// </summary>
    private enum PendingAction
    {
        None = 0,
        Restart = 1,
        Shutdown = 2,
        Uefi = 3,
    }
}
