/*
 * Coordinates the main window: it builds the page view models from the injected services, tracks
 * the current page and language flags, and owns three floating windows (desktop HUD, idle or
 * stand-by screen, media widget). A five-second dispatcher timer publishes a live-state snapshot
 * to a JSON file, a text file and an INI file whenever the settings enable the bridge. Each file
 * is written to a ".tmp" file first and then moved over the target. Media property changes can
 * clear a dismissed flag, then post AutoToggleSpotifyWidget to the UI thread, which shows or
 * closes the widget. The monitor view model opens and closes the idle window through delegates
 * assigned in the constructor.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Uptime.Core;
using Uptime.Presentation.Views;

namespace Uptime.Presentation.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private MiniHudWindow? _widgetWindow;
    private IdleWidgetWindow? _idleWidgetWindow;
    private SpotifyWidgetWindow? _spotifyWidgetWindow;
    /// <summary>
    /// Set when the user closes the media widget, and it blocks automatic reopening until a new
    /// title, a resume or a progress restart clears it.
    /// </summary>
    private bool _spotifyWidgetDismissed;
    /// <summary>
    /// Previous IsPlaying value, kept so that only a change from paused to playing clears the
    /// dismissed flag.
    /// </summary>
    private bool _stateWasPlaying;
    /// <summary>
    /// Last seen progress value, compared with the next one to detect a track that restarted.
    /// </summary>
    private double _stateProgress;
    private readonly IUptimeProvider _uptime;
    private readonly IIdleProvider _idle;
    private readonly IBatteryService? _battery;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so PublishLiveState reads the view models
    /// there.
    /// </summary>
    private readonly DispatcherTimer _stateTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>Localização central (singleton observável).</summary>
    public Localizer L => Localizer.Instance;
    public bool IsItalian => L.Language == Localizer.IT;
    public bool IsEnglish => L.Language == Localizer.EN;
    public bool IsRussian => L.Language == Localizer.RU;
    /// <summary>
    /// Italian gives 0, English 30 and Russian 60. Any other language value also yields 0.
    /// </summary>
    public double LanguageIndicatorOffset => IsEnglish ? 30 : IsRussian ? 60 : 0;

    /// <summary>
    /// Settings is created before Monitor and Operations because both receive it. Spotify stays
    /// null without a media service, and Monitor is handed that null.
    /// </summary>
    public MainViewModel(IUptimeProvider uptime, IIdleProvider idle,
        IEventLogService eventLog, IPowerService power, IStartupService startup,
        IBatteryService? battery = null, ISleepBlockerService? sleepBlocker = null,
        IStartupAppsService? startupApps = null, ISpotifyMediaService? mediaService = null,
        IKeepAwakeService? keepAwake = null, IPowerPlanService? powerPlan = null,
        IWorkspaceRestoreService? workspaceRestore = null, IAppCrashService? appCrashes = null,
        IMemoryService? memory = null, INetworkWatchdogService? networkWatchdog = null,
        ICommunityWallpaperService? communityWallpapers = null)
    {
        _uptime = uptime;
        _idle = idle;
        _battery = battery;
        L.PropertyChanged += OnLocalizationChanged;

        Settings = new SettingsViewModel(communityWallpapers);
        Spotify = mediaService is null ? null : new SpotifyViewModel(mediaService);
        Monitor = new MonitorViewModel(uptime, idle, Settings, Spotify);
        Stability = new StabilityViewModel(eventLog, appCrashes: appCrashes, networkWatchdog: networkWatchdog);
        Operations = new OperationsViewModel(power, startup, battery, sleepBlocker, startupApps,
            keepAwake, powerPlan, workspaceRestore, idle, Settings, memory);
        // Monitor requests the idle window through these delegates and never holds the window type
        // itself.
        Monitor.RequestIdleWindowOpen = OpenIdleWindow;
        Monitor.RequestIdleWindowClose = CloseIdleWindow;
        if (Spotify is not null)
        {
            Spotify.PropertyChanged += OnSpotifyPropertyChanged;
            // Runs once at construction so a track already playing at startup shows the widget
            // without waiting for a change event.
            AutoToggleSpotifyWidget();
        }
        _stateTimer.Tick += OnStateTimerTick;
        _stateTimer.Start();
        // Not awaited. The method catches its own exceptions, so a failed preload is silently
        // dropped.
        _ = PreloadCommunityWallpapersAsync();
    }

    private async Task PreloadCommunityWallpapersAsync()
    {
        try
        {
            // After 700 ms it refreshes only when the list is still empty. NavigateAsync uses the
            // same check, so whichever runs first loads the list and the other skips it.
            await Task.Delay(700);
            if (Settings.CommunityWallpapers.Count == 0)
                await Settings.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        }
        catch { }
    }

    private void PublishLiveState()
    {
        // Returns before any service is queried while the bridge is disabled.
        if (!Settings.LiveStateBridge) return;
        try
        {
            var uptime = _uptime.GetUptime();
            var idle = _idle.GetIdleTime();
            var battery = _battery?.GetBatteryStatus();
            // The anonymous object's property names become the JSON keys. Without Spotify or a
            // track, title and artist fall back to the localized placeholder.
            var state = new
            {
                UptimeSeconds = (long)uptime.TotalSeconds,
                IdleSeconds = (long)idle.TotalSeconds,
                Health = Health.For(uptime).ToString(),
                KeepAwake = Operations.IsKeepAwakeActuallyActive,
                PowerPlan = Operations.ActivePowerPlan.ToString(),
                HasBattery = battery?.HasBattery ?? false,
                BatteryPercent = battery?.Percent ?? 0,
                Charging = battery?.IsCharging ?? false,
                SpotifyTitle = Spotify?.HasTrack ?? false ? Spotify.Title : Localizer.Instance["connectingEllipsis"],
                SpotifyArtist = Spotify?.HasTrack ?? false ? Spotify.Artist : Localizer.Instance["connectingEllipsis"],
                SpotifyPlaying = Spotify?.IsPlaying ?? false,
                UpdatedUtc = DateTime.UtcNow.ToString("O"),
            };

            var directory = Path.GetDirectoryName(Settings.LiveStateFilePath)!;
            Directory.CreateDirectory(directory);
            // The temp-then-move sequence, with overwrite, keeps a reader from seeing a
            // half-written file.
            var temp = Settings.LiveStateFilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, Settings.LiveStateFilePath, true);

            // For example, 27h 5m 9s becomes "1g 3h 05m", 2h 4m 9s becomes "2h 04m 09s", and 4m 9s
            // becomes "4m 09s". Hours comes from the TimeSpan component, not the total.
            var uptimeText = uptime.TotalDays >= 1
                ? $"{(int)uptime.TotalDays}g {uptime.Hours}h {uptime.Minutes:00}m"
                : uptime.TotalHours >= 1 ? $"{uptime.Hours}h {uptime.Minutes:00}m {uptime.Seconds:00}s" : $"{uptime.Minutes}m {uptime.Seconds:00}s";
            // Em and en dashes become plain hyphens.
            var music = (state.SpotifyTitle ?? Localizer.Instance["connectingEllipsis"]).Replace("—", "-").Replace("–", "-");
            var artist = (state.SpotifyArtist ?? Localizer.Instance["connectingEllipsis"]).Replace("—", "-").Replace("–", "-");
            // With both values present the result is "Artist - Title". With only a title it is the
            // title alone, and with a blank title it is the placeholder.
            var song = !string.IsNullOrWhiteSpace(music)
                ? !string.IsNullOrWhiteSpace(artist) ? $"{artist} - {music}" : music
                : Localizer.Instance["connectingEllipsis"];
            var active = Localizer.Instance["valueActive"];
            var inactive = Localizer.Instance["valueInactive"];
            // Lines are joined in this fixed order. The last line is always the placeholder text.
            var lines = new[] { Localizer.Instance["statusTitle"],
                $"{Localizer.Instance["uptimeLabel"]}: {uptimeText}",
                $"Uptime seconds: {state.UptimeSeconds}",
                $"Idle seconds: {state.IdleSeconds}",
                $"{Localizer.Instance["healthTitle"]}: {state.Health}",
                $"{Localizer.Instance["keepAwakeTitle"]}: {(state.KeepAwake ? active : inactive)}",
                Localizer.Instance["powerProfileLabel"] + ": " + state.PowerPlan,
                $"Battery: {(state.HasBattery ? active : inactive)}",
                $"Battery percent: {state.BatteryPercent}",
                $"Charging: {(state.Charging ? active : inactive)}",
                $"Title: {music}",
                $"Artist: {artist}",
                $"Song: {song}",
                $"{Localizer.Instance["spotifySourceLabel"]}: {(state.SpotifyPlaying ? active : inactive)}",
                $"Updated: {state.UpdatedUtc}",
                Localizer.Instance["connectingEllipsis"] };
            // Written next to the JSON file under a fixed name, as UTF-8 without a byte order
            // mark.
            var textPath = Path.Combine(directory, "widget-status.txt");
            var textTemp = textPath + ".tmp";
            File.WriteAllText(textTemp, string.Join(Environment.NewLine, lines), new System.Text.UTF8Encoding(false));
            File.Move(textTemp, textPath, true);

            // The Rainmeter skin reads one "Name=value" line per measure, in this order, each line
            // ended by a line break.
            var iniTemp = Settings.LiveStateIniPath + ".tmp";
            // Uses "\n" on every platform, unlike the text file, which uses Environment.NewLine.
            File.WriteAllText(iniTemp,
                $"Uptime={uptimeText}\nHealth={state.Health}\nPower={state.PowerPlan}\nBattery={state.BatteryPercent}\nSpotify={song}\n",
                new System.Text.UTF8Encoding(false));
            File.Move(iniTemp, Settings.LiveStateIniPath, true);
        }
        catch { }
    }

    /// <summary>
    /// Tracks the HUD window and is updated by ToggleDesktopWidget and by the window's Closed
    /// handler.
    /// </summary>
    [ObservableProperty] bool _isWidgetVisible;

    /// <summary>
    /// Holds one of the Localizer page keys. Each change also raises notifications for the five IsX
    /// flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonitor), nameof(IsStability), nameof(IsOperations), nameof(IsWallpapers), nameof(IsSettings))]
    private string _page = Localizer.Monitor;


    /// <summary>true quando a página atual é a de monitor (para o ToggleButton).</summary>
    public bool IsMonitor => Page == Localizer.Monitor;
    public bool IsStability => Page == Localizer.Stability;
    public bool IsOperations => Page == Localizer.Operations;
    public bool IsWallpapers => Page == Localizer.Wallpapers;
    public bool IsSettings => Page == Localizer.Settings;

    /// <summary>ViewModel do monitor.</summary>
    public MonitorViewModel Monitor { get; }
    public StabilityViewModel Stability { get; }
    public OperationsViewModel Operations { get; }
    public SettingsViewModel Settings { get; }
    public SpotifyViewModel? Spotify { get; }

    [RelayCommand]
    public void ToggleSpotifyWidget()
    {
        // A visible widget is closed and marked dismissed so auto-toggling will not reopen it.
        // Otherwise a new widget opens only when there is a track.
        if (Spotify is null) return;
        if (_spotifyWidgetWindow is { IsVisible: true })
        {
            _spotifyWidgetDismissed = true;
            _spotifyWidgetWindow.Close();
            _spotifyWidgetWindow = null;
            return;
        }
        if (!Spotify.HasTrack) return;
        _spotifyWidgetDismissed = false;
        _spotifyWidgetWindow = new SpotifyWidgetWindow { DataContext = Spotify };
        // A user close sets the dismissed flag. Any close clears the reference so a later call can
        // create a fresh window.
        _spotifyWidgetWindow.UserDismissed += () => _spotifyWidgetDismissed = true;
        _spotifyWidgetWindow.Closed += (_, _) => _spotifyWidgetWindow = null;
        _spotifyWidgetWindow.Show();
    }

    /// <summary>
    /// Starts as the placeholder, so the first real title counts as a new song.
    /// </summary>
    private string _lastTitle = Localizer.Instance["connectingEllipsis"];

    private void OnSpotifyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Spotify is null) return;
        if (e.PropertyName == nameof(SpotifyViewModel.Title))
        {
            // New song detected — reset notification state
            if (Spotify.Title != _lastTitle)
            {
                _lastTitle = Spotify.Title;
                _spotifyWidgetDismissed = false;
            }
        }
        else if (e.PropertyName == nameof(SpotifyViewModel.IsPlaying))
        {
            // Only a paused-to-playing transition clears the flag. Repeated true values do not.
            if (Spotify.IsPlaying && !_stateWasPlaying)
                _spotifyWidgetDismissed = false;
            _stateWasPlaying = Spotify.IsPlaying;
        }
        else if (e.PropertyName == nameof(SpotifyViewModel.ProgressValue))
        {
            // Progress reset → new song started
            if (Spotify.ProgressValue < 2.5 && _stateProgress > 5.0)
                _spotifyWidgetDismissed = false;
            _stateProgress = Spotify.ProgressValue;
        }

        switch (e.PropertyName)
        {
            case nameof(SpotifyViewModel.HasTrack):
            case nameof(SpotifyViewModel.IsPlaying):
            case nameof(SpotifyViewModel.Title):
            case nameof(SpotifyViewModel.ProgressValue):
                // Posting queues the toggle on the UI thread, so it runs after this handler, where
                // windows can be created.
                Avalonia.Threading.Dispatcher.UIThread.Post(AutoToggleSpotifyWidget);
                break;
        }
    }

    private void AutoToggleSpotifyWidget()
    {
        if (Spotify is null) return;

        // While a track plays, a widget is created only if none exists and the user has not
        // dismissed it. A paused track leaves the current window untouched.
        if (Spotify.HasTrack && Spotify.IsPlaying)
        {
            if (_spotifyWidgetWindow is null && !_spotifyWidgetDismissed)
            {
                _spotifyWidgetWindow = new SpotifyWidgetWindow { DataContext = Spotify };
                _spotifyWidgetWindow.UserDismissed += () => _spotifyWidgetDismissed = true;
                _spotifyWidgetWindow.Closed += (_, _) => _spotifyWidgetWindow = null;
                _spotifyWidgetWindow.Show();
            }
        }
        else if (!Spotify.HasTrack)
        {
            // Losing the track closes the widget and clears the flag, so the next track can show
            // it again.
            _spotifyWidgetWindow?.Close();
            _spotifyWidgetWindow = null;
            _spotifyWidgetDismissed = false;
        }
    }

    [RelayCommand]
    public void ToggleDesktopWidget()
    {
        // Hides rather than closes, so the same window is reused. Only a real close drops the
        // reference and forces recreation.
        if (_widgetWindow is { IsVisible: true })
        {
            _widgetWindow.Hide();
            IsWidgetVisible = false;
            return;
        }
        if (_widgetWindow == null)
        {
            _widgetWindow = new MiniHudWindow { DataContext = Monitor };
            _widgetWindow.Closed += (_, _) => { _widgetWindow = null; IsWidgetVisible = false; };
        }
        _widgetWindow.Show();
        // Activate brings the reshown HUD to the front.
        _widgetWindow.Activate();
        IsWidgetVisible = true;
    }

    // --- Idle window idempotente ---

    private void OpenIdleWindow()
    {
        // A visible idle window is left alone. A hidden or missing one is replaced by a new
        // instance.
        if (_idleWidgetWindow is { IsVisible: true }) return;
        _idleWidgetWindow = new IdleWidgetWindow
        {
            DataContext = Monitor,
            AutoCloseOnActivity = true,
            BatterySummaryProvider = BuildBatterySummary,
        };
        // Only the activity-triggered idle window goes fullscreen. Stand-by mode opens without
        // SetFullscreen.
        _idleWidgetWindow.SetFullscreen(true);
        _idleWidgetWindow.Closed += OnIdleWindowClosed;
        _idleWidgetWindow.Show();
    }

    /// <summary>
    /// Abre o modo stand-by sem o fechar por atividade do mouse/teclado.
    /// </summary>
    public void OpenStandByMode()
    {
        if (_idleWidgetWindow is { IsVisible: true })
        {
            // Converts an already open idle window into stand-by, so later activity or
            // CloseIdleWindow leaves it open.
            _idleWidgetWindow.AutoCloseOnActivity = false;
            _idleWidgetWindow.Activate();
            return;
        }
        _idleWidgetWindow = new IdleWidgetWindow
        {
            DataContext = Monitor,
            AutoCloseOnActivity = false,
            BatterySummaryProvider = BuildBatterySummary,
        };
        _idleWidgetWindow.Closed += OnIdleWindowClosed;
        _idleWidgetWindow.Show();
    }

    private string? BuildBatterySummary()
    {
        if (_battery is null) return null;
        var battery = _battery.GetBatteryStatus();
        if (!battery.HasBattery) return null;
        // For example, 57 percent while charging gives "57% ⚡". It returns null when there is no
        // battery service or no battery.
        return battery.IsCharging ? $"{battery.Percent}% ⚡" : $"{battery.Percent}%";
    }

    private void CloseIdleWindow()
    {
        // Only auto-closing windows are closed, so a stand-by window survives Monitor's close
        // request.
        if (_idleWidgetWindow is { AutoCloseOnActivity: true })
        {
            _idleWidgetWindow.Close();
            _idleWidgetWindow = null;
        }
    }

    /// <summary>
    /// Shared by both open paths. It clears the reference however the window was closed.
    /// </summary>
    private void OnIdleWindowClosed(object? sender, EventArgs e) => _idleWidgetWindow = null;

    [RelayCommand]
    private async Task NavigateAsync(string page)
    {
        Page = page;
        // Stability reloads on every visit to its page. Wallpapers refresh only while the list is
        // empty.
        if (page == Localizer.Stability) await Stability.LoadAsync(false);
        else if (page == Localizer.Wallpapers && Settings.CommunityWallpapers.Count == 0)
            await Settings.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void SetLanguage(string lang)
    {
        // Values other than the three known codes are ignored.
        if (lang == Localizer.IT || lang == Localizer.EN || lang == Localizer.RU)
            L.Language = lang;
    }

    [RelayCommand]
    private void OpenSettings() => Page = Localizer.Settings;

    /// <summary>Propaga a mudança de idioma para as propriedades dependentes do idioma.</summary>
    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Localizer.Language))
        {
            OnPropertyChanged(nameof(IsItalian));
            OnPropertyChanged(nameof(IsEnglish));
            OnPropertyChanged(nameof(IsRussian));
            OnPropertyChanged(nameof(LanguageIndicatorOffset));
            // L is re-announced as well, so bindings that go through it re-read their localized
            // strings.
            OnPropertyChanged(nameof(L));
        }
    }

    private void OnStateTimerTick(object? sender, EventArgs e)
    {
        // Publishes on every tick, which is every five seconds while the timer runs.
        PublishLiveState();
    }
}
