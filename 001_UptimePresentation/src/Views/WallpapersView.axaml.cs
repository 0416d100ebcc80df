/*
 * Code-behind for a wallpapers settings view. It adds more cards to an endless list as the user
 * scrolls down, and it lets the user pick one local image to upload. Both handlers act only when
 * the DataContext is a SettingsViewModel, and they hand the work to its AppendCommunityLoopBatch
 * and SetPendingUploadImage methods.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Uptime.Core;
using Uptime.Presentation.Localization;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class WallpapersView : UserControl
{
    public WallpapersView()
    {
        InitializeComponent();
        // RootScrollViewer is assigned by InitializeComponent, so the subscription must come after
        // it.
        RootScrollViewer.ScrollChanged += OnRootScrollChanged;
    }

    /// <summary>
    /// Endless scroll: scrolling down to within one screen of the end appends the next batch of
    /// cards.
    /// </summary>
    private void OnRootScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var scroller = RootScrollViewer;
        // Only downward scrolls count, and only when at most one viewport of content lies below.
        // For example, with Extent 3000 and Viewport 800, offset 1400 gives 1400+1600=3000 and
        // appends, while offset 1300 gives 2900 and does not.
        if (e.OffsetDelta.Y > 0
            && DataContext is SettingsViewModel vm
            && scroller.Offset.Y + 2 * scroller.Viewport.Height >= scroller.Extent.Height)
        {
            vm.AppendCommunityLoopBatch();
        }
    }

    private async void OnPickImageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        try
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Localizer.Instance["settings.wallpapers.browse"],
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType(Localizer.Instance["settings.wallpapers.each"])
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"]
                    }
                ]
            });

            // A cancelled dialog yields null or an empty list, and both return without changing
            // anything.
            var selection = files?.FirstOrDefault();
            if (selection is null)
            {
                return;
            }

            // TryGetLocalPath returns null for items without a file-system path, and the existence
            // check then skips them.
            var localPath = selection.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(localPath) && System.IO.File.Exists(localPath))
            {
                vm.SetPendingUploadImage(localPath);
            }
        }
        catch (Exception ex)
        {
            // Because the handler is async void, failures are logged here instead of escaping to
            // the UI thread.
            Log.Write("WallpapersView.OnPickImageClick", "File picker failed.", ex);
        }
    }
}
