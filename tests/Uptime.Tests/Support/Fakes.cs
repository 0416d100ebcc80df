/*
 * Stands in for the Core services with plain in-memory state, so the view model can be built and
 * driven without Windows. Each fake returns whatever its settable properties hold at the moment of
 * the call, so a test can change them after building and see the next read pick them up.
 * Call-recording fakes log a short name per call in Calls, or count calls, for tests to check what
 * the view model asked for. Several fakes throw a settable Failure instead of acting.
 */
using Uptime.Core;

namespace Uptime.Tests.Support;

// Small fakes of the Core interfaces whose Windows hosts cannot run here.

public sealed class FakeUptime : IUptimeProvider
{
    public TimeSpan Uptime { get; set; } = TimeSpan.FromHours(5);
    public TimeSpan GetUptime() => Uptime;
}

public sealed class FakeIdle : IIdleProvider
{
    public TimeSpan Idle { get; set; }
    public TimeSpan GetIdleTime() => Idle;
}

/// <summary>
/// Serves both log interfaces from one object; every read ignores the since time and its item limit
/// and returns the whole list.
/// </summary>
public sealed class FakeEventLog : IEventLogService, ISystemIncidentLogService
{
    public List<LogEvent> Events { get; } = new();
    public List<SystemEventLogItem> SystemEvents { get; } = new();
    public Exception? Failure { get; set; }
    public int Reads { get; private set; }

    public IReadOnlyList<LogEvent> ReadEvents(DateTime sinceLocal)
    {
        // Counted before the throw, so a failing read still adds one to Reads.
        Reads++;
        return Failure is null ? Events : throw Failure;
    }

    public IReadOnlyList<SystemEventLogItem> ReadRecentCriticalAndErrorEvents(DateTime sinceLocal, int maxItems = 25) => SystemEvents;
}

public sealed class FakeAppCrashes : IAppCrashService
{
    public List<AppCrashItem> Items { get; } = new();
    public IReadOnlyList<AppCrashItem> ReadRecentAppCrashes(DateTime sinceLocal, int maxItems = 15) => Items;
}

public sealed class FakePower : IPowerService
{
    /// <summary>
    /// Names are recorded in call order, e.g. StartShutdownTimer(30, ...) records "timer 30"; the
    /// comment argument is dropped.
    /// </summary>
    public List<string> Calls { get; } = new();
    public Exception? Failure { get; set; }
    /// <summary>
    /// Null is passed straight through by IsFastStartupEnabled.
    /// </summary>
    public bool? FastStartup { get; set; } = false;
    public bool AcceptFastStartupChange { get; set; } = true;

    private void Call(string name)
    {
        // Checked before recording, so a failing call leaves Calls unchanged.
        if (Failure is not null) throw Failure;
        Calls.Add(name);
    }

    public void CleanReboot() => Call("reboot");
    public void FullShutdown() => Call("shutdown");
    public void RebootToUefi() => Call("uefi");
    public void StartShutdownTimer(int minutes, string comment) => Call($"timer {minutes}");
    public void CancelShutdownTimer() => Call("cancel");
    public bool? IsFastStartupEnabled() => FastStartup;

    public bool SetFastStartup(bool enabled)
    {
        // With AcceptFastStartupChange off, the state stays as it was and false comes back.
        if (AcceptFastStartupChange) FastStartup = enabled;
        return AcceptFastStartupChange;
    }
}

public sealed class FakeStartup : IStartupService
{
    public bool IsEnabled { get; set; }
    public Exception? Failure { get; set; }

    public void SetEnabled(bool enabled)
    {
        // Throws before IsEnabled changes, so a failed toggle keeps the old value.
        if (Failure is not null) throw Failure;
        IsEnabled = enabled;
    }
}

public sealed class FakeBattery : IBatteryService
{
    public BatteryInfo Info { get; set; } = new(false, 0, false, null, null, null, null, "no battery");
    public BatteryInfo GetBatteryStatus() => Info;
}

public sealed class FakeSleepBlockers : ISleepBlockerService
{
    public SleepCheckResult Result { get; set; } = new(false, Array.Empty<SleepBlockerItem>(), "", true);
    public Task<SleepCheckResult> CheckSleepBlockersAsync() => Task.FromResult(Result);
}

public sealed class FakeStartupApps : IStartupAppsService
{
    public List<StartupAppItem> Items { get; } = new();
    public IReadOnlyList<StartupAppItem> GetStartupApps() => Items;
}

public sealed class FakeMedia : ISpotifyMediaService
{
    public event Action<MediaTrackInfo>? TrackChanged;
    public MediaTrackInfo CurrentTrack { get; private set; } = new(false, "", "", "", false, "", null);
    public List<string> Calls { get; } = new();

    /// <summary>
    /// Lets a test push a track change as the real service would.
    /// </summary>
    public void Publish(MediaTrackInfo track)
    {
        // Set before the event fires, so a handler that reads CurrentTrack sees the new track.
        CurrentTrack = track;
        TrackChanged?.Invoke(track);
    }

    public Task TogglePlayPauseAsync() { Calls.Add("playpause"); return Task.CompletedTask; }
    public Task SkipNextAsync() { Calls.Add("next"); return Task.CompletedTask; }
    public Task SkipPreviousAsync() { Calls.Add("previous"); return Task.CompletedTask; }
    public Task SeekBySecondsAsync(int seconds) { Calls.Add($"seek {seconds}"); return Task.CompletedTask; }
    public Task ToggleLoopAsync() { Calls.Add("loop"); return Task.CompletedTask; }
}

public sealed class FakeKeepAwake : IKeepAwakeService
{
    public bool IsActive { get; private set; }
    public HashSet<string> RunningProcesses { get; } = new();
    /// <summary>
    /// keepDisplayOn is ignored; only the on/off state is kept.
    /// </summary>
    public void SetAwake(bool enabled, bool keepDisplayOn = true) => IsActive = enabled;
    public bool IsProcessRunning(string processName) => RunningProcesses.Contains(processName);
}

public sealed class FakePowerPlan : IPowerPlanService
{
    public PowerPlanKind Active { get; set; } = PowerPlanKind.Balanced;
    public PowerPlanKind GetActivePlan() => Active;

    /// <summary>
    /// Every plan is accepted, so this never reports failure.
    /// </summary>
    public bool SetActivePlan(PowerPlanKind plan)
    {
        Active = plan;
        return true;
    }
}

public sealed class FakeWorkspace : IWorkspaceRestoreService
{
    public int Snapshots { get; private set; }
    /// <summary>
    /// Snapshots counts saves only; restore has no effect to observe.
    /// </summary>
    public void SaveWorkspaceSnapshot() => Snapshots++;
    public void RestoreWorkspaceIfPending() { }
}

public sealed class FakeMemory : IMemoryService
{
    public MemoryStatusInfo Status { get; set; } = new(60, 9.6, 16, 6400);
    public MemoryStatusInfo GetStatus() => Status;
    /// <summary>
    /// Returns the same fixed result each time and leaves Status as it was.
    /// </summary>
    public MemoryTrimResult TrimBackgroundWorkingSets() => new(512, 7, new MemoryStatusInfo(57, 9.1, 16, 6912));
}

public sealed class FakeWatchdog : INetworkWatchdogService
{
    public NetworkWatchdogSnapshot Snapshot { get; set; } = new("127.0.0.1", false, null, 0, 0, Array.Empty<NetworkDropEvent>());
    /// <summary>
    /// The token is ignored; the current Snapshot comes back as an already completed task.
    /// </summary>
    public Task<NetworkWatchdogSnapshot> ProbeAsync(CancellationToken cancellationToken = default) => Task.FromResult(Snapshot);
    public NetworkWatchdogSnapshot GetSnapshot() => Snapshot;
}
