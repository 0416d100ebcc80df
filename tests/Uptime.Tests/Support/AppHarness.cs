using Avalonia.Threading;
using Uptime.Core;
using Uptime.Presentation.ViewModels;

namespace Uptime.Tests.Support;

/// <summary>
/// Builds the program's MainViewModel as App does, over fakes, on a fresh app data folder.
/// Disposing stops what would go on ticking into later tests.
/// </summary>
public sealed class AppHarness : IDisposable
{
    private MainViewModel? _vm;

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

    /// <summary>
    /// Forgets what earlier tests saved and left open, and goes back to the starting language.
    /// </summary>
    public static void ResetAppData()
    {
        // The language goes back first: a language change makes settings save and can reopen
        // earlier tests' widgets.
        Localizer.Instance.Language = Localizer.IT;
        // As at the program's start, when the Localizer gives the UI thread its culture.
        System.Globalization.CultureInfo.CurrentCulture = Localizer.Instance.Culture;
        System.Globalization.CultureInfo.CurrentUICulture = Localizer.Instance.Culture;
        Dispatcher.UIThread.RunJobs();
        foreach (var window in TestApp.OpenWindows.ToArray()) window.Close();
        // The finalizer thread can log an unobserved task exception into the folder mid-delete
        // ("Directory not empty"): try again.
        for (var attempt = 1; Directory.Exists(AppDataFolder); attempt++)
        {
            try { Directory.Delete(AppDataFolder, true); }
            catch (IOException) when (attempt < 5) { }
        }
    }

    public MainViewModel Build(ICommunityWallpaperService? wallpapers = null, bool keepAppData = false)
    {
        if (!keepAppData) ResetAppData();
        var vm = new MainViewModel(Uptime, Idle, EventLog, Power, Startup, Battery, SleepBlockers, StartupApps,
            Media, KeepAwake, PowerPlan, Workspace, AppCrashes, Memory, Watchdog, wallpapers);
        Dispatcher.UIThread.RunJobs();
        return _vm = vm;
    }

    public void Dispose()
    {
        if (_vm is null) return;
        _vm.Monitor.Dispose();
        _vm.Settings.LiveStateBridge = false;
        Idle.Idle = TimeSpan.Zero;
    }

    /// <summary>Runs the UI thread's work until the condition holds (timers included) or fails.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 8000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "the condition did not hold in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>Lets the UI thread run (timers included) for a while.</summary>
    public static async Task Run(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>Whether a window of this kind is showing this view model.</summary>
    public static bool IsOpen<T>(object? dataContext) where T : Avalonia.Controls.Window =>
        TestApp.OpenWindows.OfType<T>().Any(w => w.IsVisible && ReferenceEquals(w.DataContext, dataContext));
}
