/*
 * Popup window that binds to a monitor view model and runs caller-supplied dashboard, settings and
 * exit actions, closing itself before each one and whenever it loses focus.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class TrayMenuWindow : Window
{
    /// <summary>
    /// No-op defaults, so the handlers still have something to invoke when the parameterless
    /// constructor is used.
    /// </summary>
    private Action _open = () => { };
    private Action _settings = () => { };
    private Action _exit = () => { };

    public TrayMenuWindow()
    {
        InitializeComponent();
    }

    public TrayMenuWindow(MonitorViewModel monitor, Action open, Action settings, Action exit) : this()
    {
        DataContext = monitor;
        _open = open;
        _settings = settings;
        _exit = exit;
        Deactivated += OnDeactivated;
    }

    private void OnDeactivated(object? sender, EventArgs e) => Close();

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOpenDashboard(object? sender, RoutedEventArgs e)
    {
        // The popup closes before the action runs.
        Close();
        _open();
    }

    private void OnOpenSettings(object? sender, RoutedEventArgs e)
    {
        Close();
        _settings();
    }

    private void OnExit(object? sender, RoutedEventArgs e)
    {
        Close();
        _exit();
    }
}
