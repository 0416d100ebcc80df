/*
 * Starts the desktop app and keeps it running in the tray. Initialize loads the XAML, applies a
 * theme saved in a local settings file, logs startup, hooks crash logging for three sources of
 * unhandled exceptions, and creates a native tray icon whose click and menu callbacks are posted
 * onto the UI thread. OnFrameworkInitializationCompleted builds the main view model from platform
 * services and starts a local wallpaper bridge server that is disposed on exit. It also turns
 * closing the main window into hiding it. Tray clicks restore the main window, and the tray menu
 * opens a popup near the icon whose exit action is the only path that sets the flag letting the
 * app shut down.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Uptime.Infrastructure;
using Uptime.Core;
using Uptime.Presentation.Services;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation;

public class App : Application
{
    /// <summary>
    /// Set only by the exit action. While it is false, the main window's Closing handler cancels
    /// the close and hides the window.
    /// </summary>
    private bool _isExitRequested;
    private NativeTrayIcon? _trayIcon;
    /// <summary>
    /// The open tray menu popup, if any. Opening a new menu closes the previous one, so at most one
    /// is tracked here.
    /// </summary>
    private Views.TrayMenuWindow? _trayMenuWindow;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Any failure here (missing folder, unreadable file, bad JSON, a ThemeId that is not a
        // string) is swallowed, and the app starts with the theme declared in App.axaml.
        try
        {
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UptimeMac");
            var settingsPath = Path.Combine(appDataDir, "settings.json");
            if (File.Exists(settingsPath))
            {
                var json = File.ReadAllText(settingsPath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("ThemeId", out var themeProp))
                {
                    var savedTheme = themeProp.GetString();
                    if (!string.IsNullOrWhiteSpace(savedTheme))
                    {
                        ThemeManager.ApplyTheme(savedTheme);
                    }
                }
            }
        }
        catch { }

        Log.Write("Startup", $"UptimeMac cliente iniciado — v{typeof(App).Assembly.GetName().Version} — {Environment.OSVersion} — lang:{Localizer.Instance.Language}", null);

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            Log.Write("Crash", $"UnhandledException (isTerminating:{e.IsTerminating})", e.ExceptionObject as Exception);
        };
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            Log.Write("Crash", "UnobservedTaskException", e.Exception);
            // Marks the exception as observed after logging, so the runtime treats it as handled.
            e.SetObserved();
        };
        Dispatcher.UIThread.UnhandledException += (s, e) =>
        {
            Log.Write("Crash", "DispatcherUIThreadUnhandled", e.Exception);
        };

        // The asset stream is disposed as soon as the NativeTrayIcon constructor returns.
        using (var stream = AssetLoader.Open(new Uri("avares://Uptime.Presentation/Assets/tray-icon.png")))
        {
            _trayIcon = new NativeTrayIcon(stream, Localizer.Instance["TrayTooltip"]);
        }
        // Both handlers only queue their work on the UI dispatcher and do not touch windows
        // directly.
        _trayIcon.SetClickHandler(OnTrayIconActivated);
        _trayIcon.SetMenuHandler(OnTrayMenuPositionReceived);
        Localizer.Instance.PropertyChanged += OnLocalizerPropertyChanged;
        UpdateTrayTooltip();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown the app keeps running with no visible window, until
            // desktop.Shutdown is called in the exit path.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // One wallpaper service instance is passed to both the view model and the bridge
            // server.
            var supabaseWallpaperService = new SupabaseWallpaperService();
            var viewModel = new MainViewModel(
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
                supabaseWallpaperService);

            var bridgeServer = new LocalWallpaperBridgeServer(supabaseWallpaperService, viewModel.Settings);
            bridgeServer.Start();

            desktop.Exit += (_, _) => bridgeServer.Dispose();

            desktop.MainWindow = new Views.MainWindow
            {
                DataContext = viewModel
            };

            // Unless exit was requested, the close is cancelled and the window is hidden, leaving
            // the tray icon as the way back to it.
            desktop.MainWindow.Closing += (_, e) =>
            {
                if (!_isExitRequested)
                {
                    e.Cancel = true;
                    desktop.MainWindow.Hide();
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnTrayIconClicked(object? sender, EventArgs e)
    {
        // Any open tray menu is closed first. Setting WindowState to Normal also restores a
        // minimized window.
        _trayMenuWindow?.Close();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow is { } mainWindow)
        {
            mainWindow.Show();
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        }
    }

    private void OnExitButtonClicked(object? sender, EventArgs e)
    {
        _isExitRequested = true;
        DisposeTrayIconResources();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    private void OnTrayMenuRequested(PixelPoint position)
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        if (desktop.MainWindow is not { } mainWindow
            || mainWindow.DataContext is not MainViewModel viewModel)
        {
            return;
        }

        _trayMenuWindow?.Close();

        var trayMenuWindow = new Views.TrayMenuWindow(
            viewModel.Monitor,
            () => OnTrayIconClicked(this, EventArgs.Empty),
            OpenSettings,
            () => OnExitButtonClicked(this, EventArgs.Empty));

        // Position is in physical pixels, so the menu's size is scaled and the menu is placed up
        // and to the left of the click. For example, at width 240, height 300, scaling 1.5 and a
        // click at (1900,1070), menuWidth is 360 and menuHeight is 450, giving x = 1900−360+12 =
        // 1552 and y = 1070−450−12 = 608.
        var screen = mainWindow.Screens.ScreenFromPoint(position);
        var scaling = screen?.Scaling ?? 1;
        // If no screen contains the point, this is null and the position is used unclamped.
        var availableBounds = screen?.WorkingArea;
        var menuWidth = (int)Math.Ceiling(trayMenuWindow.Width * scaling);
        var menuHeight = (int)Math.Ceiling(trayMenuWindow.Height * scaling);
        var x = position.X - menuWidth + (int)(8 * scaling);
        var y = position.Y - menuHeight - (int)(8 * scaling);

        if (availableBounds is { } bounds)
        {
            // Math.Max(0, …) keeps each maximum at or above the area's start when the menu is
            // larger than the area, so Math.Clamp never gets min greater than max, which would
            // throw.
            var maxX = bounds.X + Math.Max(0, bounds.Width - menuWidth);
            var maxY = bounds.Y + Math.Max(0, bounds.Height - menuHeight);
            x = Math.Clamp(x, bounds.X, maxX);

            // When the menu would go above the top of the working area, it is flipped to open 8
            // scaled pixels below the click point instead.
            if (y < bounds.Y)
            {
                y = Math.Min(position.Y + (int)(8 * scaling), maxY);
            }

            y = Math.Clamp(y, bounds.Y, maxY);
        }

        trayMenuWindow.Position = new PixelPoint(x, y);
        trayMenuWindow.Closed += (_, _) =>
        {
            // An older menu that closes after a newer one has been stored must not clear the
            // reference to the newer one.
            if (ReferenceEquals(_trayMenuWindow, trayMenuWindow))
            {
                _trayMenuWindow = null;
            }
        };

        _trayMenuWindow = trayMenuWindow;
        trayMenuWindow.Show();
        trayMenuWindow.Activate();
    }

    private void OpenSettings()
    {
        // The main window is restored before the settings command runs.
        OnTrayIconClicked(this, EventArgs.Empty);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is { DataContext: MainViewModel viewModel })
        {
            viewModel.OpenSettingsCommand.Execute(null);
        }
    }

    private void DisposeTrayIconResources()
    {
        // Runs before Shutdown so the native icon is released while the app is still running.
        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    private void OnLocalizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // "Item[]" is the property name raised when the localizer's indexer values change, which
        // means the tooltip text may be different.
        if (e.PropertyName == "Item[]")
        {
            UpdateTrayTooltip();
        }
    }

    private void UpdateTrayTooltip()
    {
        if (_trayIcon != null)
        {
            _trayIcon.UpdateTooltip(Localizer.Instance["TrayTooltip"]);
        }
    }

    private void OnTrayIconActivated()
    {
        // Posting puts the window work on the UI thread, whatever thread the native click callback
        // ran on.
        Dispatcher.UIThread.Post(ShowMainWindowFromTray);
    }

    private void ShowMainWindowFromTray()
    {
        OnTrayIconClicked(this, EventArgs.Empty);
    }

    private void OnTrayMenuPositionReceived(int x, int y)
    {
        // The raw coordinates are captured and turned into a PixelPoint when the posted call runs
        // on the UI thread.
        Dispatcher.UIThread.Post(() => OnTrayMenuRequested(new PixelPoint(x, y)));
    }
}
