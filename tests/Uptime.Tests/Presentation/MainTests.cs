/*
 * Drives a MainViewModel that AppHarness builds over fake services. It checks lazy loading of the
 * stability page, the language switch and its saved setting, and the desktop widget toggle. It
 * also checks when the player widget opens or stays closed as tracks are published. Window state
 * is read through AppHarness.IsOpen after queued dispatcher jobs have run.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Uptime.Core;
using Uptime.Presentation.Views;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class MainTests
{
    /// <summary>
    /// Same artist and album, a four-minute length and a position of 30 s by default. Calls differ
    /// only by title, playing flag or position.
    /// </summary>
    private static MediaTrackInfo Track(string title, bool playing, double positionSeconds = 30) =>
        new(true, title, "Band", "Album", playing, "Spotify.exe", null, TimeSpan.FromSeconds(positionSeconds), TimeSpan.FromMinutes(4));

    [AvaloniaFact]
    public async Task Navigation_loads_the_stability_page_on_its_first_visit_only()
    {
        using var h = new AppHarness();
        h.EventLog.Events.Add(new LogEvent(DateTime.Now.AddDays(-1), 12, "Microsoft-Windows-Kernel-General"));
        var vm = h.Build();
        Assert.True(vm.IsMonitor);
        // Building does not read the event log; only the first visit to Stability does.
        Assert.Equal(0, h.EventLog.Reads);

        await vm.NavigateCommand.ExecuteAsync(Localizer.Stability);
        Assert.True(vm.IsStability);
        Assert.Single(vm.Stability.Sessions);

        await vm.NavigateCommand.ExecuteAsync(Localizer.Operations);
        await vm.NavigateCommand.ExecuteAsync(Localizer.Stability);
        // Leaving the page and coming back does not read again, so the count stays at one.
        Assert.Equal(1, h.EventLog.Reads);

        vm.OpenSettingsCommand.Execute(null);
        Assert.True(vm.IsSettings);
    }

    [AvaloniaFact]
    public void The_language_switch_changes_the_language_everywhere_and_saves_it()
    {
        using var h = new AppHarness();
        var vm = h.Build();

        vm.SetLanguageCommand.Execute(Localizer.RU);
        // "de" is not a supported language and is ignored, so Russian stays.
        vm.SetLanguageCommand.Execute("de");

        Assert.Equal(Localizer.RU, Localizer.Instance.Language);
        Assert.True(vm.IsRussian && vm.Settings.IsRussian && !vm.IsItalian);
        // Both view models move their language indicator, to 60 and 200, and the choice is written
        // to the settings file.
        Assert.Equal((60, 200), (vm.LanguageIndicatorOffset, vm.Settings.LanguageIndicatorOffset));
        Assert.Equal("Стабильность", vm.L["nav.stability"]);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppHarness.AppDataFolder, UptimePaths.SettingsFile)));
        Assert.Equal("ru", saved.RootElement.GetProperty("Language").GetString());
    }

    [AvaloniaFact]
    public void The_desktop_widget_toggles_the_mini_hud()
    {
        using var h = new AppHarness();
        var vm = h.Build();

        vm.ToggleDesktopWidgetCommand.Execute(null);
        Assert.True(vm.IsWidgetVisible && AppHarness.IsOpen<MiniHudWindow>(vm.Monitor));

        vm.ToggleDesktopWidgetCommand.Execute(null);
        Assert.False(vm.IsWidgetVisible || AppHarness.IsOpen<MiniHudWindow>(vm.Monitor));
    }

    [AvaloniaFact]
    public void The_spotify_widget_follows_playback_and_a_dismissal_holds_until_a_new_song()
    {
        using var h = new AppHarness();
        h.Media.Publish(Track("One", playing: true));
        var vm = h.Build();
        Assert.True(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));

        vm.ToggleSpotifyWidgetCommand.Execute(null);
        // The same title at a new position keeps the dismissed widget closed.
        h.Media.Publish(Track("One", playing: true, 40));
        Dispatcher.UIThread.RunJobs();
        Assert.False(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));

        // A new title clears the dismissal and reopens the widget.
        h.Media.Publish(Track("Two", playing: true));
        Dispatcher.UIThread.RunJobs();
        Assert.True(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));

        // A track that is not playing and has empty fields closes the widget.
        h.Media.Publish(new MediaTrackInfo(false, "", "", "", false, "", null));
        Dispatcher.UIThread.RunJobs();
        Assert.False(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));

        // Without a track the toggle cannot open it either.
        vm.ToggleSpotifyWidgetCommand.Execute(null);
        Assert.False(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));
    }

    [AvaloniaFact]
    public void A_paused_song_keeps_a_dismissed_widget_closed_and_playing_again_reopens_it()
    {
        using var h = new AppHarness();
        h.Media.Publish(Track("One", playing: true));
        var vm = h.Build();
        vm.ToggleSpotifyWidgetCommand.Execute(null);

        // A pause keeps the dismissed widget closed. Playing the same title again reopens it,
        // whereas a mere position change did not.
        h.Media.Publish(Track("One", playing: false));
        Dispatcher.UIThread.RunJobs();
        Assert.False(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));

        h.Media.Publish(Track("One", playing: true));
        Dispatcher.UIThread.RunJobs();
        Assert.True(AppHarness.IsOpen<SpotifyWidgetWindow>(vm.Spotify));
    }
}
