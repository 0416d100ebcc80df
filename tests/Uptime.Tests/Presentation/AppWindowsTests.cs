/*
 * Opens the real windows headlessly and fails on any binding error recorded by TestApp. The main
 * window is shown over a MainViewModel built from the real services and walked through every page.
 * The mini HUD, the idle window and the player widget are bound to the harness's view models, and
 * each must show the expected text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Presentation.ViewModels;
using Uptime.Presentation.Views;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class AppWindowsTests
{
    /// <summary>
    /// Page keys in the order they are visited. Settings comes last, which the first test's
    /// IsSettings check relies on.
    /// </summary>
    private static readonly string[] Pages =
        [Localizer.Monitor, Localizer.Stability, Localizer.Operations, Localizer.Wallpapers, Localizer.Settings];

    /// <summary>Shows every page of a main window over MainViewModel, as App builds it.</summary>
    internal static async Task<(MainWindow Window, MainViewModel ViewModel)> ShowEveryPageAsync(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        foreach (var page in Pages)
        {
            // RunJobs drains queued dispatcher work so the new page's bindings are applied.
            // UpdateLayout then lays the page out before the next navigation.
            await vm.NavigateCommand.ExecuteAsync(page);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
        }

        return (window, vm);
    }

    [AvaloniaFact]
    public async Task The_main_window_over_the_real_services_opens_every_page_without_binding_errors()
    {
        // Fresh app data, a stubbed wallpaper source and an emptied error list, so only errors
        // raised by this window are counted.
        AppHarness.ResetAppData();
        WallpaperStub.Configure();
        TestApp.BindingErrors.Clear();
        var vm = new MainViewModel(
            new Win32UptimeProvider(),
            new Win32IdleProvider(),
            new WindowsEventLogService(),
            new Win32PowerService(),
            new Win32StartupService(),
            new WindowsBatteryService(),
            new WindowsSleepBlockerService(),
            new WindowsStartupAppsService(),
            new WindowsMediaService(),
            new WindowsKeepAwakeService(),
            new WindowsPowerPlanService(),
            new WindowsWorkspaceRestoreService(),
            new WindowsAppCrashService(),
            new WindowsMemoryService(),
            new WindowsNetworkWatchdogService(),
            new SupabaseWallpaperService());

        var (window, _) = await ShowEveryPageAsync(vm);

        Assert.True(vm.IsSettings);
        Assert.Empty(TestApp.BindingErrors);
        window.Close();
    }

    [AvaloniaFact]
    public void The_mini_hud_the_stand_by_window_and_the_spotify_widget_bind_to_the_program_view_models()
    {
        using var harness = new AppHarness();
        // A playing track with a position and a length is published before Build, so the player
        // view model starts with content.
        harness.Media.Publish(new MediaTrackInfo(true, "Song", "Band", "Album", true, "Spotify.exe", null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(3)));
        var vm = harness.Build();
        TestApp.BindingErrors.Clear();

        Window[] windows =
        [
            new MiniHudWindow { DataContext = vm.Monitor },
            new IdleWidgetWindow { DataContext = vm.Monitor, AutoCloseOnActivity = false },
            new SpotifyWidgetWindow { DataContext = vm.Spotify },
        ];
        foreach (var window in windows)
        {
            window.Show();
        }

        // The shown windows bind through queued jobs. Running them first means the error check
        // covers those bindings.
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(TestApp.BindingErrors);
        foreach (var window in windows)
        {
            // The windows bound to the monitor show its primary text, and the player widget shows
            // the song title.
            Assert.Contains(Texts(window), t => t == vm.Monitor.PrimaryText || t == "Song");
            window.Close();
        }
    }

    /// <summary>Every text shown in a window: its title, texts, labels, watermarks and tooltips.</summary>
    internal static IEnumerable<string> Texts(Window root) =>
        root.GetVisualDescendants()
            .Where(v => v.IsEffectivelyVisible)
            .SelectMany(v => new[]
            {
                (v as TextBlock)?.Text,
                (v as ContentControl)?.Content as string,
                (v as TextBox)?.Watermark,
                v is Control c ? ToolTip.GetTip(c) as string : null,
            })
            .Append(root.Title)
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => t!);
}
