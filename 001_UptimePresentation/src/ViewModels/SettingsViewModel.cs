/*
 * Backs the settings screen. At construction it restores saved options from a JSON file in the
 * local application data folder, and after that it writes them back through SaveSettings whenever
 * a persisted property changes; the _loadingSettings flag blocks those writes until restoring is
 * finished. The generated change handlers and the localizer's change event all lead into that one
 * save path. It also manages a custom background that is copied into the app folder and shown as a
 * scaled preview, and a community wallpaper list that can be refreshed, published to, applied from
 * and lengthened by cycling its items. It exports a widget skin and posts bug reports as JSON;
 * IsCommunityBusy and IsBugReportSending stop each kind of network work from overlapping itself.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Media.Imaging;
using Uptime.Core;
using Uptime.Presentation.Services;
namespace Uptime.Presentation.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Worked out once when the type loads, so every save and load in the process uses the same
    /// file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        UptimePaths.Folder,
        UptimePaths.SettingsFile);
    /// <summary>
    /// Each of these fields becomes a generated property. Only the properties whose partial
    /// On...Changed handler below calls SaveSettings are persisted; the status strings, bitmaps and
    /// form fields live only in memory.
    /// </summary>
    [ObservableProperty] private bool _showSession = true;
    [ObservableProperty] private bool _showAdvice = true;
    [ObservableProperty] private bool _showSystem = true;
    [ObservableProperty] private bool _nightReminder;
    [ObservableProperty] private bool _liveStateBridge;
    [ObservableProperty] private bool _restoreWorkspaceOnReboot;
    [ObservableProperty] private bool _powerPlanAutopilot;
    [ObservableProperty] private string _keepAwakeProcessName = "";
    [ObservableProperty] private bool _keepAwakeBatteryGuard = true;
    [ObservableProperty] private string _selectedPreset = "full";
    [ObservableProperty] private string _selectedThemeId = ThemeManager.DefaultThemeId;
    [ObservableProperty] private string _diagnosticsStatus = "";
    [ObservableProperty] private bool _widgetIncludeUptime = true;
    [ObservableProperty] private bool _widgetIncludeHealth = true;
    [ObservableProperty] private bool _widgetIncludePower = true;
    [ObservableProperty] private bool _widgetIncludeBattery;
    [ObservableProperty] private bool _widgetIncludeSpotify = true;
    [ObservableProperty] private string _bridgeActionStatus = "";
    [ObservableProperty] private Bitmap? _customBackgroundImage;
    [ObservableProperty] private string? _customBackgroundPath;
    [ObservableProperty] private Bitmap? _pendingUploadPreview;
    [ObservableProperty] private string? _pendingUploadPath;
    [ObservableProperty] private string _communityTitle = "";
    [ObservableProperty] private string _communityAuthor = "";
    [ObservableProperty] private string _communityStatus = "";
    [ObservableProperty] private bool _isCommunityBusy;
    [ObservableProperty] private bool _isBugReportOpen;
    [ObservableProperty] private string _bugReportTitle = "";
    [ObservableProperty] private string _bugReportDescription = "";
    [ObservableProperty] private string _bugReportContact = "";
    [ObservableProperty] private string _bugReportStatus = "";
    [ObservableProperty] private bool _isBugReportSending;

    private const string BugReportEndpoint = "https://wallpapers.example/api/bug-report";
    /// <summary>
    /// One static client is shared by every instance. When the 15 second timeout runs out,
    /// PostAsync throws, and SubmitBugReportAsync reports that through its general catch.
    /// </summary>
    private static readonly HttpClient BugReportHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ObservableCollection<ThemeItemViewModel> _themes = [];
    private readonly ObservableCollection<CommunityWallpaperCard> _communityWallpapers = [];
    private readonly ICommunityWallpaperService? _communityWallpaperService;
    /// <summary>
    /// Holds the distinct cards from the last refresh plus any published since.
    /// AppendCommunityLoopBatch cycles through this list, while CommunityWallpapers also holds the
    /// clones it adds.
    /// </summary>
    private readonly List<CommunityWallpaperCard> _communityLoopItems = [];
    /// <summary>
    /// Set only during the constructor, so setting restored properties does not save a half-loaded
    /// state back to disk.
    /// </summary>
    private readonly bool _loadingSettings;
    /// <summary>
    /// Keeps counting upward across batches; AppendCommunityLoopBatch takes it modulo the loop list
    /// size, so it wraps around.
    /// </summary>
    private int _communityLoopCursor;

    public Localizer L => Localizer.Instance;

    public bool IsItalian => L.Language == Localizer.IT;
    public bool IsEnglish => L.Language == Localizer.EN;
    public bool IsRussian => L.Language == Localizer.RU;
    /// <summary>
    /// Moves the language indicator by 100 for each slot: Italian 0, English 100, Russian 200. Any
    /// other language also falls back to 0.
    /// </summary>
    public double LanguageIndicatorOffset => IsEnglish ? 100d : IsRussian ? 200d : 0d;
    public string LiveStateFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder, UptimePaths.LiveStateFile);
    public string LiveStateIniPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder, UptimePaths.RainmeterIniFile);
    public bool HasCustomBackgroundImage => CustomBackgroundImage is not null;
    /// <summary>
    /// A picked but unpublished image takes priority. Otherwise the applied background is shown, so
    /// clearing the pending image brings that back.
    /// </summary>
    public Bitmap? PublishPreviewImage => PendingUploadPreview ?? CustomBackgroundImage;
    public bool HasPublishPreview => PublishPreviewImage is not null;
    public string PublishPreviewResolution
    {
        get
        {
            var preview = PublishPreviewImage;
            return preview is null
                ? string.Empty
                : $"{preview.PixelSize.Width}x{preview.PixelSize.Height}";
        }
    }

    /// <summary>
    /// Nothing happens for a blank or missing path. The new bitmap is decoded before the old
    /// preview is disposed, so a failed decode leaves the previous pending image in place and only
    /// logs. This preview is decoded at full size, unlike LoadPreviewBitmap.
    /// </summary>
    public void SetPendingUploadImage(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        try
        {
            using var stream = File.OpenRead(sourcePath);
            var preview = new Bitmap(stream);
            PendingUploadPreview?.Dispose();
            PendingUploadPath = sourcePath;
            PendingUploadPreview = preview;
            // A new pick clears any earlier publish message.
            CommunityStatus = string.Empty;
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to preview community wallpaper image.", exception);
        }
    }

    public void ClearPendingUploadImage()
    {
        // Disposing before clearing frees the bitmap. The change handler then re-raises the
        // publish preview properties, which fall back to CustomBackgroundImage.
        PendingUploadPreview?.Dispose();
        PendingUploadPreview = null;
        PendingUploadPath = null;
    }

    public ObservableCollection<ThemeItemViewModel> Themes => _themes;
    public ObservableCollection<CommunityWallpaperCard> CommunityWallpapers => _communityWallpapers;

    public SettingsViewModel(ICommunityWallpaperService? communityWallpapers = null)
    {
        _communityWallpaperService = communityWallpapers;
        _loadingSettings = true;
        // Subscribed before loading, so a language restored from the file raises the same
        // notifications as a change made later.
        Localizer.Instance.PropertyChanged += OnLocalizerPropertyChanged;

        // Read saved settings.
        try
        {
            // The settings file is optional: with no file every field keeps its initializer
            // default, and the SaveSettings at the end writes them out.
            if (File.Exists(SettingsPath))
            {
                var data = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SettingsPath));
                if (data is not null)
                {
                    var restoredBackgroundPath = data.CustomBackgroundPath;
                    var workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder);
                    // If the saved path is blank or stale, the first custom-background.* file in
                    // the app folder is used instead. This is why ClearCustomBackground deletes
                    // those copies.
                    if (string.IsNullOrWhiteSpace(restoredBackgroundPath) || !File.Exists(restoredBackgroundPath))
                    {
                        if (Directory.Exists(workDir))
                        {
                            var discovered = Directory.GetFiles(workDir, "custom-background.*");
                            if (discovered.Length > 0)
                            {
                                restoredBackgroundPath = discovered[0];
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(restoredBackgroundPath) && File.Exists(restoredBackgroundPath))
                    {
                        try
                        {
                            // The path is set before decoding, so a failed decode leaves the path
                            // restored but no preview image.
                            CustomBackgroundPath = restoredBackgroundPath;
                            CustomBackgroundImage = LoadPreviewBitmap(restoredBackgroundPath);
                        }
                        catch (Exception exception)
                        {
                            Log.Write(nameof(SettingsViewModel), "Failed to restore custom background preview.", exception);
                        }
                    }

                    ShowSession = data.ShowSession;
                    ShowAdvice = data.ShowAdvice;
                    ShowSystem = data.ShowSystem;
                    NightReminder = data.NightReminder;
                    SelectedPreset = data.Preset;
                    LiveStateBridge = data.LiveStateBridge;
                    RestoreWorkspaceOnReboot = data.RestoreWorkspaceOnReboot;
                    PowerPlanAutopilot = data.PowerPlanAutopilot;
                    // A blank saved name keeps the empty default rather than storing whitespace.
                    if (!string.IsNullOrWhiteSpace(data.KeepAwakeProcessName))
                    {
                        KeepAwakeProcessName = data.KeepAwakeProcessName;
                    }
                    // A null here means the file had no value for the key, which reads as true,
                    // the same as the field default.
                    KeepAwakeBatteryGuard = data.KeepAwakeBatteryGuard ?? true;
                    if (!string.IsNullOrWhiteSpace(data.Language))
                        Localizer.Instance.Language = data.Language;
                    if (!string.IsNullOrWhiteSpace(data.ThemeId))
                        SelectedThemeId = data.ThemeId;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        // Populate themes.
        foreach (var theme in ThemeManager.Themes)
        {
            // The saved theme id marks its item as selected. Each item calls back into
            // OnThemeSelected, which goes to SelectTheme.
            Themes.Add(new ThemeItemViewModel(theme, theme.Id == SelectedThemeId, OnThemeSelected));
        }
        // Applies the restored theme even when no settings file existed, so the UI always starts
        // on SelectedThemeId.
        ThemeManager.ApplyTheme(SelectedThemeId);
        _loadingSettings = false;
        // Runs once the flag is cleared and writes the state as restored, including a background
        // path found by the fallback search.
        SaveSettings();
    }

    private void OnLocalizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to the "Item[]" notification, the name used for indexer changes, which the
        // bindings on L[...] rely on. Other property names from the localizer are ignored.
        if (e.PropertyName != "Item[]")
            return;
        OnPropertyChanged(nameof(IsItalian));
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsRussian));
        OnPropertyChanged(nameof(LanguageIndicatorOffset));
        SaveSettings();
    }

    private void OnThemeSelected(ThemeItemViewModel theme) => SelectTheme(theme.Id);

    [RelayCommand]
    private void SelectTheme(string? themeId)
    {
        // && binds tighter than ||, so the call returns for a blank id, or when the id is already
        // selected and already applied. A matching id whose theme is not the current one is
        // applied again.
        if (string.IsNullOrWhiteSpace(themeId) || themeId == SelectedThemeId && ThemeManager.CurrentTheme.Id == themeId)
            return;
        SelectedThemeId = themeId;
        ThemeManager.ApplyTheme(themeId);
        // Keeps exactly one item flagged: the item whose id matches.
        foreach (var t in Themes)
            t.IsSelected = t.Id == themeId;
        SaveSettings();
    }

    [RelayCommand]
    private void SetLanguage(string? lang)
    {
        // Only the three known codes are accepted and anything else is ignored. Saving happens
        // through the localizer notification, not here.
        if (lang is Localizer.IT or Localizer.EN or Localizer.RU)
            L.Language = lang;
    }

    [RelayCommand]
    private void ApplyPreset(string? preset)
    {
        // Any value other than the two named presets, null included, falls into the all-on branch.
        // For example "balanced" gives session on, advice off, system off.
        SelectedPreset = preset!;
        // Synchronize switches according to preset.
        var (s, a, sys) = preset switch
        {
            "balanced" => (true, false, false),
            "workdays" => (false, true, false),
            _ => (true, true, true)
        };
        // Each of these setters already saves through its change handler, so a preset can write
        // the file several times. The final call makes sure it is written even when no switch
        // changed.
        ShowSession = s;
        ShowAdvice = a;
        ShowSystem = sys;
        SaveSettings();
    }

    /// <summary>
    /// Logs its own failures and does not throw; false says the copy or decode failed.
    /// </summary>
    public bool SetCustomBackground(string sourcePath)
    {
        try
        {
            var workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder);
            Directory.CreateDirectory(workDir);
            // A source with no extension is stored as custom-background.img. Otherwise the source
            // extension is kept, for example photo.png becomes custom-background.png.
            var ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".img";
            }
            var destination = Path.Combine(workDir, "custom-background" + ext);
            // Decode before copying or touching any property, so a failure leaves the previous
            // file, path and preview in place.
            var newPreview = LoadPreviewBitmap(sourcePath);
            File.Copy(sourcePath, destination, overwrite: true);
            var oldPreview = CustomBackgroundImage;
            CustomBackgroundPath = destination;
            CustomBackgroundImage = newPreview;
            // The old bitmap is disposed only after the property points to the new one, so
            // bindings never hold a disposed image.
            oldPreview?.Dispose();
            OnPropertyChanged(nameof(HasCustomBackgroundImage));
            SaveSettings();
            return true;
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to copy custom background image.", exception);
            return false;
        }
    }

    private static Bitmap LoadPreviewBitmap(string sourcePath)
    {
        using var stream = File.OpenRead(sourcePath);
        // Scales the image to a width of 2560 pixels, keeping the aspect ratio, so previews of
        // very large files stay bounded. The stream is closed once decoding returns.
        return Bitmap.DecodeToWidth(stream, 2560, BitmapInterpolationMode.HighQuality);
    }

    partial void OnShowSessionChanged(bool value) => SaveSettings();

    partial void OnShowAdviceChanged(bool value) => SaveSettings();

    partial void OnShowSystemChanged(bool value) => SaveSettings();

    partial void OnNightReminderChanged(bool value) => SaveSettings();

    partial void OnLiveStateBridgeChanged(bool value) => SaveSettings();

    partial void OnRestoreWorkspaceOnRebootChanged(bool value) => SaveSettings();

    partial void OnPowerPlanAutopilotChanged(bool value) => SaveSettings();

    partial void OnKeepAwakeProcessNameChanged(string value) => SaveSettings();

    partial void OnKeepAwakeBatteryGuardChanged(bool value) => SaveSettings();

    partial void OnSelectedPresetChanged(string value) => SaveSettings();

    /// <summary>
    /// These derived properties have no backing field, so their change notices must be raised by
    /// hand whenever either source bitmap changes.
    /// </summary>
    partial void OnCustomBackgroundImageChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasCustomBackgroundImage));
        OnPropertyChanged(nameof(PublishPreviewImage));
        OnPropertyChanged(nameof(HasPublishPreview));
        OnPropertyChanged(nameof(PublishPreviewResolution));
    }

    partial void OnPendingUploadPreviewChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(PublishPreviewImage));
        OnPropertyChanged(nameof(HasPublishPreview));
        OnPropertyChanged(nameof(PublishPreviewResolution));
    }

    [RelayCommand]
    private void CreateRainmeterSkin()
    {
        try
        {
            // Builds the skin around the live state INI path and the five widget flags, and
            // returns the path of the created skin file.
            var skinPath = RainmeterSkinExporter.CreateSkin(
                LiveStateIniPath,
                WidgetIncludeUptime,
                WidgetIncludeHealth,
                WidgetIncludePower,
                WidgetIncludeBattery,
                WidgetIncludeSpotify);
            // Set before the open attempt, so a failure to open the file still reports success and
            // is only logged.
            BridgeActionStatus = L[LangKeys.SkinCreated];

            try
            {
                // Shell execute hands the exported file to whatever program is registered for its
                // type.
                Process.Start(new ProcessStartInfo
                {
                    FileName = skinPath,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Log.Write(nameof(SettingsViewModel), "Failed to execute exported Rainmeter skin.", exception);
            }
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to create Rainmeter skin export.", exception);
            BridgeActionStatus = L[LangKeys.SkinCreationFailed];
        }
    }

    public void ClearCustomBackground()
    {
        var oldPreview = CustomBackgroundImage;
        // The path and image are cleared and the old bitmap disposed, in the same order
        // SetCustomBackground uses.
        CustomBackgroundPath = null;
        CustomBackgroundImage = null;
        oldPreview?.Dispose();
        OnPropertyChanged(nameof(HasCustomBackgroundImage));
        try
        {
            // The copies go too, or the start-up fallback would bring the cleared background back.
            var workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UptimePaths.Folder);
            // If the folder does not exist, GetFiles throws. The error is logged and the settings
            // are still saved with the cleared path.
            foreach (var copy in Directory.GetFiles(workDir, "custom-background.*"))
            {
                File.Delete(copy);
            }
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to delete custom background image.", exception);
        }
        SaveSettings();
    }

    [RelayCommand]
    private void OpenCommunityWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://wallpapers.example/",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to open community website.", exception);
        }
    }

    [RelayCommand]
    private async Task RefreshCommunityWallpapersAsync()
    {
        // The configuration check comes before the busy check, so an unconfigured service always
        // shows its message.
        if (_communityWallpaperService is null || !_communityWallpaperService.IsConfigured)
        {
            CommunityStatus = L[LangKeys.CommunityNotConfigured];
            return;
        }

        if (IsCommunityBusy)
        {
            return;
        }

        IsCommunityBusy = true;
        try
        {
            var items = await _communityWallpaperService.GetWallpapersAsync();
            // A refresh replaces everything: the loop source, its cursor and the visible list,
            // including clones added earlier.
            _communityLoopItems.Clear();
            _communityLoopCursor = 0;
            CommunityWallpapers.Clear();
            foreach (var item in items)
            {
                var card = new CommunityWallpaperCard(item);
                _communityLoopItems.Add(card);
                CommunityWallpapers.Add(card);
                // Thumbnail loads are started but not awaited, so the list fills at once and
                // images appear as they arrive.
                card.LoadThumbnailAsync();
            }
            CommunityStatus = items.Count == 0
                ? L[LangKeys.CommunityEmpty]
                : string.Empty;
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to refresh community wallpapers.", exception);
            CommunityStatus = L.Format(LangKeys.CommunityFailedFormat, exception.Message);
        }
        finally
        {
            IsCommunityBusy = false;
        }
    }

    [RelayCommand]
    private async Task PublishCurrentWallpaperAsync()
    {
        if (_communityWallpaperService is null || !_communityWallpaperService.IsConfigured)
        {
            CommunityStatus = L[LangKeys.CommunityNotConfigured];
            return;
        }

        if (IsCommunityBusy)
        {
            return;
        }

        // A picked image is published ahead of the applied background. If neither points to an
        // existing file, nothing is sent.
        var sourcePath = !string.IsNullOrWhiteSpace(PendingUploadPath)
            ? PendingUploadPath
            : CustomBackgroundPath;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            CommunityStatus = L[LangKeys.CommunityNoWallpaper];
            return;
        }

        IsCommunityBusy = true;
        CommunityStatus = L[LangKeys.CommunityPublishing];
        try
        {
            // This value is used only when there is no preview. With only the applied background,
            // the size comes from its preview scaled to 2560 wide, not from the original file.
            var resolution = "3840x2160";
            if (PublishPreviewImage is { } preview)
            {
                resolution = $"{preview.PixelSize.Width}x{preview.PixelSize.Height}";
            }
            var item = await _communityWallpaperService.UploadWallpaperAsync(
                sourcePath,
                CommunityTitle,
                CommunityAuthor,
                resolution,
                "Uptime PC");
            var card = new CommunityWallpaperCard(item);
            // The new card goes at the front of both lists, so it shows first and also joins the
            // cycling source.
            _communityLoopItems.Insert(0, card);
            CommunityWallpapers.Insert(0, card);
            card.LoadThumbnailAsync();
            // The title and pending image are cleared for the next upload, while the author is
            // kept.
            CommunityTitle = string.Empty;
            ClearPendingUploadImage();
            CommunityStatus = L[LangKeys.CommunityPublished];
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to publish community wallpaper.", exception);
            CommunityStatus = L.Format(LangKeys.CommunityFailedFormat, exception.Message);
        }
        finally
        {
            IsCommunityBusy = false;
        }
    }

    [RelayCommand]
    private void ToggleBugReport()
    {
        IsBugReportOpen = !IsBugReportOpen;
        // The status is cleared only on opening, so the last result stays visible while the panel
        // is closed.
        if (IsBugReportOpen) BugReportStatus = string.Empty;
    }

    [RelayCommand]
    private async Task SubmitBugReportAsync()
    {
        if (IsBugReportSending) return;

        // The fields are trimmed before checking, so "  ab " counts as two characters and fails
        // the three-character title minimum. A description needs at least ten characters.
        var title = (BugReportTitle ?? string.Empty).Trim();
        var description = (BugReportDescription ?? string.Empty).Trim();
        var contact = (BugReportContact ?? string.Empty).Trim();

        if (title.Length < 3 || description.Length < 10)
        {
            BugReportStatus = L[LangKeys.BugReportValidation];
            return;
        }

        IsBugReportSending = true;
        BugReportStatus = L[LangKeys.BugReportSending];

        try
        {
            // Three fields, for example 1.4.2. If the assembly has no version, "unknown" is sent.
            var version = typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown";
            var payload = new BugReportPayload(
                title,
                description,
                contact,
                version,
                Environment.OSVersion.VersionString,
                L.Language);
            using var content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            // A non-blank UPTIME_BUG_REPORT_URL environment variable replaces the built-in
            // endpoint.
            var endpoint = Environment.GetEnvironmentVariable("UPTIME_BUG_REPORT_URL")?.Trim();
            using var response = await BugReportHttpClient.PostAsync(string.IsNullOrWhiteSpace(endpoint) ? BugReportEndpoint : endpoint, content);

            if (response.IsSuccessStatusCode)
            {
                // After a send the title and description are cleared, but the contact is kept for
                // the next report.
                BugReportTitle = string.Empty;
                BugReportDescription = string.Empty;
                BugReportStatus = L[LangKeys.BugReportSent];
            }
            else if ((int)response.StatusCode == 429)
            {
                BugReportStatus = L[LangKeys.BugReportRateLimited];
            }
            else
            {
                BugReportStatus = L.Format(LangKeys.BugReportFailed, $"HTTP {(int)response.StatusCode}");
            }
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to submit bug report.", exception);
            BugReportStatus = L.Format(LangKeys.BugReportFailed, exception.Message);
        }
        finally
        {
            IsBugReportSending = false;
        }
    }

    [RelayCommand]
    private async Task ApplyCommunityWallpaperAsync(CommunityWallpaperCard? card)
    {
        // Unlike refresh and publish, this returns silently when there is no service; it does not
        // check IsConfigured.
        if (card is null || _communityWallpaperService is null || IsCommunityBusy)
        {
            return;
        }

        IsCommunityBusy = true;
        try
        {
            var tempPath = await _communityWallpaperService.DownloadWallpaperToTempAsync(card.Item, false);
            // SetCustomBackground logs its own failures and does not throw, so its result picks the
            // status.
            CommunityStatus = SetCustomBackground(tempPath)
                ? L.Format(LangKeys.CommunityApplied, card.Author)
                : L.Format(LangKeys.CommunityFailedFormat, card.Title);
        }
        catch (Exception exception)
        {
            Log.Write(nameof(SettingsViewModel), "Failed to apply community wallpaper.", exception);
            CommunityStatus = L.Format(LangKeys.CommunityFailedFormat, exception.Message);
        }
        finally
        {
            IsCommunityBusy = false;
        }
    }

    /// <summary>
    /// Pads the visible list by cycling the loop items as new card copies. With 5 items and a batch
    /// of 18, rowsToAppend is 5; the first call adds items 0 to 4 and the next adds them again. The
    /// 600 limit is checked once before the batch, so the count can pass 600 by less than one
    /// batch, for example 599 becomes 604 with 5 items.
    /// </summary>
    public void AppendCommunityLoopBatch(int batchSize = 18)
    {
        if (_communityLoopItems.Count == 0 || CommunityWallpapers.Count >= 600)
        {
            return;
        }

        var rowsToAppend = Math.Min(batchSize, _communityLoopItems.Count);
        for (var i = 0; i < rowsToAppend; i++)
        {
            var sourceCard = _communityLoopItems[_communityLoopCursor % _communityLoopItems.Count];
            _communityLoopCursor++;
            // The source thumbnail is passed on, so a thumbnail is loaded again only when the
            // source has not finished loading one.
            var clone = new CommunityWallpaperCard(sourceCard.Item, sourceCard.Thumbnail);
            if (clone.Thumbnail is null)
            {
                clone.LoadThumbnailAsync();
            }
            CommunityWallpapers.Add(clone);
        }
    }

    private void SaveSettings()
    {
        // Makes every save a no-op while the constructor is restoring values.
        if (_loadingSettings)
        {
            return;
        }

        try
        {
            var dir = Path.GetDirectoryName(SettingsPath)!;
            Directory.CreateDirectory(dir);
            // The order of these arguments must match the SettingsData record's positional
            // parameters, because the record is built by position and not by name.
            var data = new SettingsData(ShowSession, ShowAdvice, ShowSystem, NightReminder, SelectedPreset, L.Language, SelectedThemeId, CustomBackgroundPath, LiveStateBridge, RestoreWorkspaceOnReboot, PowerPlanAutopilot, KeepAwakeProcessName, KeepAwakeBatteryGuard);
            // Atomic write: a crash or power loss mid-write must never leave a
            // truncated settings.json behind (it would silently reset them all).
            var tempPath = SettingsPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(data));
            File.Move(tempPath, SettingsPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record SettingsData(
        bool ShowSession, bool ShowAdvice, bool ShowSystem,
        bool NightReminder, string Preset, string? Language = null,
        string? ThemeId = null, string? CustomBackgroundPath = null, bool LiveStateBridge = false,
        bool RestoreWorkspaceOnReboot = false, bool PowerPlanAutopilot = false,
        string? KeepAwakeProcessName = null, bool? KeepAwakeBatteryGuard = null);

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record BugReportPayload(string title, string description, string contact, string appVersion, string osVersion, string language);
}
