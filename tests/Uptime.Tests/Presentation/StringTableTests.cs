/*
 * Renders every page and extra window of the app in each supported language, collects the texts
 * shown, and fails if a text still carries the marker of a missing translation. The harness is
 * filled first, so the session, incident, crash, network, battery, sleep, startup and media panels
 * and one gallery card all have content to render. View-model state is set before navigating, so
 * that optional sections such as the bridge, the bug report, keep-awake, the timer and the sleep
 * check are visible too.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Presentation.Views;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class StringTableTests
{
    private static readonly DateTime Now = DateTime.Now;

    /// <summary>
    /// Fills every list and panel the program can show, then reads every window in the language.
    /// MonitorView's hidden labels (blank keys and the ou.qx stand-in's placeholders) are left
    /// aside; any other «key» is a key with no text.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Localizer.IT)]
    [InlineData(Localizer.EN)]
    [InlineData(Localizer.RU)]
    public async Task Every_page_window_and_subsection_has_a_text_for_each_key(string language)
    {
        using var h = new AppHarness();
        h.EventLog.Events.AddRange([
            new LogEvent(Now.AddDays(-3), 12, "Microsoft-Windows-Kernel-General"),
            new LogEvent(Now.AddDays(-2), 41, "Microsoft-Windows-Kernel-Power", 0xD1),
            new LogEvent(Now.AddDays(-2).AddSeconds(30), 12, "Microsoft-Windows-Kernel-General")]);
        h.EventLog.SystemEvents.Add(new SystemEventLogItem(Now.AddHours(-1), 6008, "Critical", "EventLog", ""));
        h.AppCrashes.Items.Add(new AppCrashItem(Now.AddHours(-2), "app.exe", AppCrashKind.Crash, "module.dll"));
        h.Watchdog.Snapshot = new NetworkWatchdogSnapshot("127.0.0.1", true, 1, 3, 1, [new NetworkDropEvent(Now, "127.0.0.1", "TimedOut")]);
        h.Battery.Info = new BatteryInfo(true, 80, false, 90, 50000, 45000, 300, "80 %");
        h.SleepBlockers.Result = new SleepCheckResult(true, [new SleepBlockerItem("DISPLAY", "player.exe", "Video Wake Lock")], "Power Button", false);
        h.StartupApps.Items.Add(new StartupAppItem("Tool", "tool.exe", StartupImpactLevel.High, "HKCU"));
        h.Media.Publish(new MediaTrackInfo(true, "Song", "Band", "Album", true, "Spotify.exe", null, default, TimeSpan.FromMinutes(3)));
        WallpaperStub.Configure();
        var wallpapers = new SupabaseWallpaperService();
        await wallpapers.UploadWallpaperAsync(TestImages.Write("strings.png"), "Title", "Reddit", "1x1", "tag");
        var vm = h.Build(wallpapers);
        // The language switch comes after Build. The stability tab title in that language is
        // asserted below, to prove the switch reached the rendered text.
        Localizer.Instance.Language = language;
        var stabilityTab = Localizer.Instance["nav.stability"];

        vm.Settings.LiveStateBridge = true;
        vm.Settings.ToggleBugReportCommand.Execute(null);
        vm.Operations.IsKeepAwakeManual = true;
        vm.Operations.StartTimerCommand.Execute("10");
        await vm.Operations.CheckSleepBlockersCommand.ExecuteAsync(null);

        // ShowEveryPageAsync from the window tests opens the main window with every page shown.
        var (window, _) = await AppWindowsTests.ShowEveryPageAsync(vm);
        var texts = new List<string>();
        // Each visit navigates, runs pending dispatcher jobs and lays the window out before
        // collecting its texts, so that bound texts are up to date.
        async Task Visit(string page)
        {
            await vm.NavigateCommand.ExecuteAsync(page);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            texts.AddRange(AppWindowsTests.Texts(window));
        }

        foreach (var page in new[] { Localizer.Monitor, Localizer.Stability, Localizer.Operations, Localizer.Wallpapers, Localizer.Settings })
        {
            await Visit(page);
        }

        // The footer shows either a confirmation or a failure.
        vm.Operations.RequestRestartCommand.Execute(null);
        await Visit(Localizer.Operations);
        h.Power.Failure = new InvalidOperationException("refused");
        vm.Operations.ConfirmPendingCommand.Execute(null);
        await Visit(Localizer.Operations);

        // These windows are separate from the main navigation, so each one is shown, read and
        // closed on its own.
        Window[] windows =
        [
            new MiniHudWindow { DataContext = vm.Monitor },
            new IdleWidgetWindow { DataContext = vm.Monitor },
            new SpotifyWidgetWindow { DataContext = vm.Spotify },
            new TrayMenuWindow(vm.Monitor, () => { }, () => { }, () => { }),
        ];
        foreach (var w in windows)
        {
            w.Show();
            Dispatcher.UIThread.RunJobs();
            texts.AddRange(AppWindowsTests.Texts(w));
            w.Close();
        }

        window.Close();
        // The language lives in a static Localizer, so it is set back to Italian for the tests
        // that follow.
        Localizer.Instance.Language = Localizer.IT;

        Assert.Contains(stabilityTab, texts);
        // Distinct keeps each missing key to one entry in the failure output.
        Assert.Empty(texts.Where(t => t.Contains('«') && t != "«»" && !t.Contains("[qx.")).Distinct());
    }
}
