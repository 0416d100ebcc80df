/*
 * Checks the settings view model against the files in the harness app-data folder and against a
 * wallpaper backend double. Some tests build twice with keepAppData, so the second Build reads
 * what the first one saved. Others configure the wallpaper stub, so the gallery, publish, apply
 * and bug-report commands reach a backend whose data ends up in local JSON files. Two tests host
 * SettingsView or WallpapersView in a headless window, to press the copy button and to drive
 * loading by scrolling.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Presentation.Localization;
using Uptime.Presentation.Services;
using Uptime.Presentation.ViewModels;
using Uptime.Presentation.Views;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class SettingsTests
{
    /// <summary>
    /// The settings file inside the harness app-data folder, which tests read back to see what was
    /// saved.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppHarness.AppDataFolder, UptimePaths.SettingsFile);

    [AvaloniaFact]
    public void Settings_are_restored_from_settings_json_and_saved_on_change()
    {
        // Any app data left by an earlier test is wiped before the file is written. The file
        // leaves out KeepAwakeBatteryGuard, so the assert below shows that its default is true.
        AppHarness.ResetAppData();
        Directory.CreateDirectory(AppHarness.AppDataFolder);
        File.WriteAllText(SettingsFile, """
            {"ShowSession":false,"ShowAdvice":true,"ShowSystem":false,"NightReminder":true,"Preset":"balanced",
             "Language":"en","ThemeId":"dracula-pro","LiveStateBridge":false,"PowerPlanAutopilot":true,"KeepAwakeProcessName":"obs64.exe"}
            """);
        using var h = new AppHarness();
        // keepAppData stops Build from clearing the folder, so the file written above is the one
        // that gets loaded.
        var s = h.Build(keepAppData: true).Settings;

        Assert.Equal((false, true, false, true, "balanced"), (s.ShowSession, s.ShowAdvice, s.ShowSystem, s.NightReminder, s.SelectedPreset));
        Assert.Equal((Localizer.EN, "dracula-pro", true, "obs64.exe", true),
            (Localizer.Instance.Language, ThemeManager.CurrentTheme.Id, s.PowerPlanAutopilot, s.KeepAwakeProcessName, s.KeepAwakeBatteryGuard));

        // A single changed setting rewrites the whole file, and the unchanged ThemeId in it shows
        // that the other values are saved along with it.
        s.ShowAdvice = false;

        var saved = JsonDocument.Parse(File.ReadAllText(SettingsFile)).RootElement;
        Assert.False(saved.GetProperty("ShowAdvice").GetBoolean());
        Assert.Equal("dracula-pro", saved.GetProperty("ThemeId").GetString());
    }

    [AvaloniaFact]
    public void A_chosen_theme_is_applied_selected_and_saved()
    {
        using var h = new AppHarness();
        var s = h.Build().Settings;

        // Each theme entry carries its own select command, so choosing a theme applies it, marks
        // it selected and saves its id.
        s.Themes.Single(t => t.Id == "tokyo-neon").SelectCommand.Execute(null);

        Assert.Equal("tokyo-neon", ThemeManager.CurrentTheme.Id);
        Assert.Equal("tokyo-neon", Assert.Single(s.Themes, t => t.IsSelected).Id);
        Assert.Equal("tokyo-neon", JsonDocument.Parse(File.ReadAllText(SettingsFile)).RootElement.GetProperty("ThemeId").GetString());
        // ThemeManager keeps the current theme in static state, so the default is restored to stop
        // later tests from starting on this theme.
        ThemeManager.ApplyTheme(ThemeManager.DefaultThemeId);
    }

    [AvaloniaFact]
    public void A_custom_background_is_copied_kept_across_restarts_and_cleared()
    {
        using var h = new AppHarness();
        var s = h.Build().Settings;

        // The chosen image is copied into app data under a fixed name, and the saved path points
        // at that copy rather than at the source file.
        s.SetCustomBackground(TestImages.Write("background.png"));
        var copy = Path.Combine(AppHarness.AppDataFolder, "custom-background.png");
        Assert.Equal(copy, s.CustomBackgroundPath);
        Assert.True(s.HasCustomBackgroundImage && s.HasPublishPreview);
        // The preview is decoded 2560 pixels wide.
        Assert.Equal("2560x2560", s.PublishPreviewResolution);

        // A fresh build over the same app data finds the copy and loads the image from it again.
        var restarted = h.Build(keepAppData: true).Settings;
        Assert.Equal(copy, restarted.CustomBackgroundPath);
        Assert.NotNull(restarted.CustomBackgroundImage);

        // Clearing drops the image and the path, and a further build proves the cleared state was
        // saved as well.
        restarted.ClearCustomBackground();
        Assert.False(restarted.HasCustomBackgroundImage);
        Assert.Null(restarted.CustomBackgroundPath);
        Assert.Null(h.Build(keepAppData: true).Settings.CustomBackgroundPath);
    }

    [AvaloniaFact]
    public void The_rainmeter_skin_is_written_with_the_chosen_rows()
    {
        using var h = new AppHarness();
        var s = h.Build().Settings;
        // Turning one row off must remove only that row's meter section from the skin, while the
        // uptime meter stays.
        s.WidgetIncludeSpotify = false;

        s.CreateRainmeterSkinCommand.Execute(null);

        var ini = File.ReadAllText(Path.Combine(RainmeterSkinExporter.GetSkinDirectory(), "Uptime.ini"));
        // The skin reads its values from the live-state ini file, whose path is written into it.
        Assert.Contains($"URL=File://{s.LiveStateIniPath}", ini);
        Assert.Contains("[MeterUptimeValue]", ini);
        Assert.DoesNotContain("[MeterSpotifyValue]", ini);
        // The battery meter is also absent under default settings.
        Assert.DoesNotContain("[MeterBatteryValue]", ini);
        Assert.Equal("Skin Rainmeter creata", s.BridgeActionStatus);
    }

    [AvaloniaFact]
    public async Task Copying_the_live_state_path_puts_it_on_the_clipboard()
    {
        using var h = new AppHarness();
        var s = h.Build().Settings;
        var window = new Window { Content = new SettingsView { DataContext = s } };
        window.Show();
        // The copy button is found by its localization key, since it carries no name.
        var copy = window.GetVisualDescendants().OfType<Button>().Single(b => Localize.GetContentKey(b) == "action.select_none");

        copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click finishes asynchronously, so the test waits for the status text before it reads
        // the clipboard.
        await AppHarness.Until(() => s.BridgeActionStatus.Length > 0);

        Assert.Equal(s.LiveStateFilePath, await window.Clipboard!.GetTextAsync());
        Assert.Equal("Percorso del file copiato", s.BridgeActionStatus);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_bug_report_is_checked_then_sent_to_the_backend()
    {
        WallpaperStub.Configure();
        var reports = Path.Combine(WallpaperStub.DataFolder, "bug-reports.json");
        // The reports file is deleted first, so the existence check below proves the invalid
        // submit wrote nothing.
        File.Delete(reports);
        using var h = new AppHarness();
        var s = h.Build().Settings;
        s.ToggleBugReportCommand.Execute(null);
        Assert.True(s.IsBugReportOpen);

        // After trimming, the title is "ab", which is under the 3-character minimum, so submitting
        // shows the validation message instead of sending.
        s.BugReportTitle = "  ab  ";
        s.BugReportDescription = "long enough description";
        s.BugReportContact = " me@example.org ";
        await s.SubmitBugReportCommand.ExecuteAsync(null);
        Assert.Equal("Serve un titolo di almeno 3 caratteri e una descrizione di almeno 10.", s.BugReportStatus);
        Assert.False(File.Exists(reports));

        // Once sent, the report holds the trimmed contact and the current Italian language. The
        // title and description fields are cleared, but the contact field keeps its value as
        // typed.
        s.BugReportTitle = "Timer chip";
        await s.SubmitBugReportCommand.ExecuteAsync(null);

        var report = Assert.Single(JsonDocument.Parse(File.ReadAllText(reports)).RootElement.EnumerateArray());
        Assert.Equal(("Timer chip", "long enough description", "me@example.org", Localizer.IT),
            (report.GetProperty("title").GetString(), report.GetProperty("description").GetString(),
             report.GetProperty("contact").GetString(), report.GetProperty("language").GetString()));
        Assert.Equal(("", "", " me@example.org ", "Segnalazione inviata, grazie!", false),
            (s.BugReportTitle, s.BugReportDescription, s.BugReportContact, s.BugReportStatus, s.IsBugReportSending));
    }

    [AvaloniaFact]
    public async Task The_gallery_refreshes_publishes_and_applies_through_the_backend()
    {
        WallpaperStub.Configure();
        using var h = new AppHarness();
        // A backend instance is passed to Build here; without one, the gallery reports itself as
        // not configured.
        var s = h.Build(new SupabaseWallpaperService()).Settings;
        await s.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        var before = s.CommunityWallpapers.Count;

        // Publishing uses the pending upload image, its title and its author, and afterwards
        // clears the title and the preview.
        s.SetPendingUploadImage(TestImages.Write("publish.png"));
        s.CommunityTitle = "Dawn";
        s.CommunityAuthor = "Reddit";
        await s.PublishCurrentWallpaperCommand.ExecuteAsync(null);

        var card = s.CommunityWallpapers[0];
        Assert.Equal(("Dawn", "Sfondo pubblicato", "", false), (card.Title, s.CommunityStatus, s.CommunityTitle, s.HasPublishPreview));
        Assert.True(card.HasRoleIcon);
        // Publishing stores the new item's delete token locally under the item id.
        Assert.Contains(card.Item.Id, SupabaseWallpaperService.GetSavedDeleteTokens().Keys);

        await s.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        // A refresh then returns exactly one more item than before the publish.
        Assert.Equal(before + 1, s.CommunityWallpapers.Count);

        // Applying a card downloads it as the custom background, and the status names the card's
        // author.
        await s.ApplyCommunityWallpaperCommand.ExecuteAsync(s.CommunityWallpapers[0]);
        Assert.Equal("Applicato lo sfondo di Reddit", s.CommunityStatus);
        Assert.True(s.HasCustomBackgroundImage);
    }

    [AvaloniaFact]
    public async Task Without_a_backend_the_gallery_says_it_is_not_configured()
    {
        using var h = new AppHarness();
        var s = h.Build().Settings;

        await s.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        await s.PublishCurrentWallpaperCommand.ExecuteAsync(null);

        Assert.Equal("La galleria della community non è configurata.", s.CommunityStatus);
    }

    [AvaloniaFact]
    public async Task Scrolling_near_the_end_of_the_gallery_appends_the_next_batch()
    {
        WallpaperStub.Configure();
        var backend = new SupabaseWallpaperService();
        // One item is uploaded ahead of time, so the refresh loads at least one card.
        await backend.UploadWallpaperAsync(TestImages.Write("scroll.png"), "Scroll", "tester", "1x1", "tag");
        using var h = new AppHarness();
        var s = h.Build(backend).Settings;
        await s.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        var loaded = s.CommunityWallpapers.Count;

        // A loop batch repeats cards from the start of the gallery, so the first appended card, at
        // index loaded, holds item 0 again.
        s.AppendCommunityLoopBatch(1);
        Assert.Equal(s.CommunityWallpapers[0].Item, s.CommunityWallpapers[loaded].Item);

        var view = new WallpapersView { DataContext = s };
        var window = new Window { Content = view, Width = 900, Height = 300 };
        window.Show();
        // Pending jobs are run so that layout and bindings settle and the scroll extent is
        // measured.
        Dispatcher.UIThread.RunJobs();
        var scroller = view.FindControl<ScrollViewer>("RootScrollViewer")!;
        var count = s.CommunityWallpapers.Count;
        // Setting the offset to the full extent height scrolls to the bottom of the list.
        scroller.Offset = new Avalonia.Vector(0, scroller.Extent.Height);
        // ScrollChanged comes with the next layout pass, which waits for the render timer unless run here.
        window.UpdateLayout();

        // Reaching the end appends one batch of up to 18 cards: with 5 cards loaded it adds 5, and
        // with 30 loaded it adds 18.
        Assert.Equal(count + Math.Min(18, loaded), s.CommunityWallpapers.Count);
        window.Close();
    }
}
