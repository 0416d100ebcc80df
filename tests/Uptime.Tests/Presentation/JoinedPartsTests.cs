/*
 * Covers parts that only work together. The live-state bridge must write files that the exported
 * skin's pattern can parse. The saved theme must be applied at startup, and the default theme on a
 * first run. The player's title must be redone on a language change. The tests share the harness's
 * app-data folder and the static ThemeManager and Localizer.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Uptime.Core;
using Uptime.Presentation.Services;
using Uptime.Presentation.ViewModels;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class JoinedPartsTests
{
    [AvaloniaFact]
    public async Task The_live_state_bridge_writes_its_three_files_each_tick_only_while_on()
    {
        using var h = new AppHarness();
        // 1 day 2 h 5 min 9 s is 86400 + 7200 + 300 + 9 = 93909 seconds, the value the JSON must
        // carry.
        h.Uptime.Uptime = new TimeSpan(1, 2, 5, 9);
        h.Battery.Info = new BatteryInfo(true, 64, true, null, null, null, null, "64 %");
        h.Media.Publish(new MediaTrackInfo(true, "Song — Live", "Band", "", true, "Spotify.exe", null));
        var vm = h.Build();
        var folder = AppHarness.AppDataFolder;
        var json = Path.Combine(folder, UptimePaths.LiveStateFile);
        var text = Path.Combine(folder, "widget-status.txt");

        // 5.6 s pass with the bridge off, and none of the three files may appear.
        await AppHarness.Run(5600);
        Assert.False(File.Exists(json) || File.Exists(text) || File.Exists(vm.Settings.LiveStateIniPath));

        vm.Settings.LiveStateBridge = true;
        // The ini file is the one waited on; the JSON and text files are expected alongside it by
        // then.
        await AppHarness.Until(() => File.Exists(vm.Settings.LiveStateIniPath));

        Assert.Equal(93909, JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("UptimeSeconds").GetInt64());
        Assert.True(File.Exists(text));
        // The regular expression of the exported skin's WebParser measure.
        var skin = RainmeterSkinExporter.CreateSkin(vm.Settings.LiveStateIniPath, true, true, true, true, true);
        var pattern = File.ReadAllLines(Path.Combine(skin, "Uptime.ini")).Single(l => l.StartsWith("RegExp=", StringComparison.Ordinal))["RegExp=".Length..];
        // .NET regular expressions have no U (ungreedy) option. So the option is dropped and each
        // greedy (.*) is made lazy (.*?) to match the way the skin's pattern does.
        var match = Regex.Match(File.ReadAllText(vm.Settings.LiveStateIniPath), pattern.Replace("(?siU)", "(?si)").Replace("(.*)", "(.*?)"));
        Assert.True(match.Success);
        // The em dash in the title comes out as a hyphen in "Band - Song - Live". 64 is the
        // battery percentage set above.
        Assert.Equal(new[] { "1g 2h 05m", "Good", "Balanced", "64", "Band - Song - Live" }, match.Groups.Values.Skip(1).Select(g => g.Value));
    }

    [AvaloniaFact]
    public void The_theme_saved_in_settings_is_applied_when_the_app_starts()
    {
        AppHarness.ResetAppData();
        Directory.CreateDirectory(AppHarness.AppDataFolder);
        File.WriteAllText(Path.Combine(AppHarness.AppDataFolder, UptimePaths.SettingsFile), "{\"ThemeId\":\"nord-frost\"}");
        try
        {
            new Uptime.Presentation.App().Initialize();

            Assert.Equal("nord-frost", ThemeManager.CurrentTheme.Id);
            Assert.Equal(Color.Parse("#2E3440"), ((ISolidColorBrush)Application.Current!.Resources["BgBrush"]!).Color);
        }
        finally
        {
            // ThemeManager is static, so the default theme is put back for the tests that follow.
            ThemeManager.ApplyTheme(ThemeManager.DefaultThemeId);
        }
    }

    [AvaloniaFact]
    public void On_a_first_run_the_default_theme_is_applied_and_its_tile_selected()
    {
        AppHarness.ResetAppData();
        // A non-default theme is applied first. The check can then show that building
        // SettingsViewModel with no settings file reapplies the default.
        ThemeManager.ApplyTheme("nord-frost");

        var settings = new SettingsViewModel();

        Assert.Equal(ThemeManager.DefaultThemeId, Assert.Single(settings.Themes, t => t.IsSelected).Id);
        Assert.Equal(ThemeManager.DefaultThemeId, ThemeManager.CurrentTheme.Id);
    }

    [AvaloniaFact]
    public void A_language_change_gives_the_player_its_not_playing_title_anew()
    {
        AppHarness.ResetAppData();
        var idle = new SpotifyViewModel(new FakeMedia());
        var media = new FakeMedia();
        media.Publish(new MediaTrackInfo(true, "Song", "Band", "", true, "Spotify.exe", null));
        var playing = new SpotifyViewModel(media);

        Localizer.Instance.Language = Localizer.RU;
        // The idle player shows the localized text, while the playing one keeps the song title.
        Assert.Equal(("Ничего не играет", "Song"), (idle.Title, playing.Title));

        Localizer.Instance.Language = Localizer.IT;
        // Switching back to Italian retitles the idle player, so the title is recomputed on each
        // change and not just at construction.
        Assert.Equal("Nessuna riproduzione", idle.Title);
        idle.Dispose();
        playing.Dispose();
    }
}
