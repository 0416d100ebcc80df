/*
 * Code-behind for the settings view that wires UI events to a SettingsViewModel taken from
 * DataContext. Two buttons page the theme strip sideways in steps of 240, a file picker sets a
 * custom background image path, and a double tap clears that background.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Linq;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Every ThemeItemViewModel item gets a tile built by BuildThemeTile, and the template's
        // arguments are ignored.
        ThemesItems.ItemTemplate = new FuncDataTemplate<ThemeItemViewModel>((_, _) => BuildThemeTile());
    }

    private void OnPreviousCyclesClick(object? sender, RoutedEventArgs e)
    {
        var scroller = this.FindControl<ScrollViewer>("ThemesScrollViewer");
        if (scroller != null)
        {
            // The offset is clamped at zero, so from X = 100 it goes to 0, not -140; Y is always
            // reset to 0.
            scroller.Offset = new Avalonia.Vector(Math.Max(0, scroller.Offset.X - 240), 0);
        }
    }

    private void OnNextCyclesClick(object? sender, RoutedEventArgs e)
    {
        var scroller = this.FindControl<ScrollViewer>("ThemesScrollViewer");
        if (scroller != null)
        {
            // No upper bound is applied here.
            scroller.Offset = new Avalonia.Vector(scroller.Offset.X + 240, 0);
        }
    }

    private async void OnBrowseBackgroundClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleccionar imagen de fondo",
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
        });

        // A null or empty result, as when the picker is cancelled, fails this pattern and leaves
        // the path unchanged.
        if (files is { Count: > 0 } && DataContext is SettingsViewModel vm)
        {
            vm.CustomBackgroundPath = files[0].Path.LocalPath;
        }
    }

    private void OnBackgroundDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops it bubbling to handlers on parent controls.
        e.Handled = true;
        if (DataContext is SettingsViewModel vm)
        {
            vm.ClearCustomBackground();
        }
    }
}
