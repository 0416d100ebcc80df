using Avalonia.Threading;
using Uptime.Core;
using Uptime.Presentation.ViewModels;

namespace Uptime.Tests.Support;

/// <summary>
/// Builds the program's MainViewModel as App does, over fakes, on a fresh app data folder.
/// </summary>
public sealed class AppHarness
{
    public FakeUptime Uptime { get; } = new();
    public FakeIdle Idle { get; } = new();
    public FakeEventLog EventLog { get; } = new();
    public FakePower Power { get; } = new();
    public FakeStartup Startup { get; } = new();
    public FakeBattery Battery { get; } = new();
    public FakeSleepBlockers SleepBlockers { get; } = new();
    public FakeStartupApps StartupApps { get; } = new();
    public FakeMedia Media { get; } = new();
    public FakeKeepAwake KeepAwake { get; } = new();
    public FakePowerPlan PowerPlan { get; } = new();
    public FakeWorkspace Workspace { get; } = new();
    public FakeAppCrashes AppCrashes { get; } = new();
    public FakeMemory Memory { get; } = new();
    public FakeWatchdog Watchdog { get; } = new();

    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder);

    /// <summary>Forgets what earlier tests saved and goes back to the starting language.</summary>
    public static void ResetAppData()
    {
        if (Directory.Exists(AppDataFolder)) Directory.Delete(AppDataFolder, true);
        Localizer.Instance.Language = Localizer.IT;
    }

    public MainViewModel Build(ICommunityWallpaperService? wallpapers = null, bool keepAppData = false)
    {
        if (!keepAppData) ResetAppData();
        var vm = new MainViewModel(Uptime, Idle, EventLog, Power, Startup, Battery, SleepBlockers, StartupApps,
            Media, KeepAwake, PowerPlan, Workspace, AppCrashes, Memory, Watchdog, wallpapers);
        Dispatcher.UIThread.RunJobs();
        return vm;
    }
}
