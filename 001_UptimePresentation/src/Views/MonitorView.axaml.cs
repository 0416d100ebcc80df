/*
 * Code-behind for a monitor view. Its button handlers read a MonitorViewModel from DataContext to
 * copy timer text to the clipboard or to open one floating HUD window that shares that view model.
 * Other handlers ask the main window's MainViewModel to switch to stand-by or settings. The only
 * state kept is the HUD window reference, set when a window is shown and cleared by its Closed
 * event. Failures in the async void handlers are logged instead of propagating.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System;
using System.Threading.Tasks;
using Uptime.Core;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class MonitorView : UserControl
{
    // Floating HUD window; reused while it is open and cleared once it closes.
    private MiniHudWindow? _hudWindow;

    public MonitorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Joins the primary, secondary and status texts with " • " separators. Nothing is copied
    /// unless DataContext is a MonitorViewModel.
    /// </summary>
    private async void OnCopyPrimaryClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is MonitorViewModel viewModel)
            {
                await CopyTextAsync($"{viewModel.PrimaryText} • {viewModel.SecondaryText} • {viewModel.StatusText}");
            }
        }
        catch (Exception ex)
        {
            Log.Write("MonitorView.OnCopyPrimaryClick", "Failed to copy primary timer text", ex);
        }
    }

    private async void OnCopyAllTimersClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is MonitorViewModel viewModel)
            {
                await CopyTextAsync(viewModel.ClipboardText);
            }
        }
        catch (Exception ex)
        {
            Log.Write("MonitorView.OnCopyAllTimersClick", "Failed to copy all timers text", ex);
        }
    }

    /// <summary>
    /// Gets the clipboard through the view's top-level window. If the view is not attached to one,
    /// topLevel is null and nothing is copied. Errors are logged here, so callers' catch blocks
    /// only see failures outside this call.
    /// </summary>
    private async Task CopyTextAsync(string? text)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            IClipboard? clipboard = topLevel?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch (Exception ex)
        {
            Log.Write("MonitorView.CopyTextAsync", "Failed to set clipboard text", ex);
        }
    }

    private void OnOpenMiniClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as MonitorViewModel;
        if (viewModel == null) return;

        // Re-use the existing window if one is open: bring it to the
        // foreground instead of stacking duplicates.
        if (_hudWindow != null && _hudWindow.IsVisible)
        {
            if (_hudWindow.WindowState == WindowState.Minimized)
            {
                _hudWindow.WindowState = WindowState.Normal;
            }
            _hudWindow.Activate();
            return;
        }

        // The HUD receives the same view model instance, so both show the same timer state.
        _hudWindow = new MiniHudWindow
        {
            DataContext = viewModel
        };
        // Subscribing before Show lets the close handler clear the field, so the next click builds
        // a fresh window instead of reusing a closed one.
        _hudWindow.Closed += OnHudWindowClosed;
        _hudWindow.Show();
    }

    private void OnHudWindowClosed(object? sender, EventArgs e)
    {
        _hudWindow = null;
    }

    private void OnStandByClick(object? sender, RoutedEventArgs e)
    {
        // Stand-by and settings are reached through the main window's view model. If the view's
        // top level is not a MainWindow with a MainViewModel, the click is ignored.
        if (TopLevel.GetTopLevel(this) is Views.MainWindow window &&
            window.DataContext is MainViewModel vm)
        {
            vm.OpenStandByMode();
        }
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Views.MainWindow window &&
            window.DataContext is MainViewModel vm)
        {
            vm.OpenSettingsCommand.Execute(null);
        }
    }
}
