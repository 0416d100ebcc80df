/*
 * Code-behind click handlers for a settings view that act on the SettingsViewModel in DataContext:
 * copying a path to the clipboard, exporting the log file to a user-chosen JSON file, and picking
 * a background image. Each handler returns quietly when the DataContext is not that view model or
 * no top-level window is reachable. The platform work runs inside try blocks that write failures
 * to Log, so exceptions never escape the async void handlers.
 */
using System;
using System.IO;
using Uptime.Presentation.ViewModels;
using Uptime.Core;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Platform.Storage;

namespace Uptime.Presentation.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Builds a new panel on every call, so callers never share one instance between parents.
    /// </summary>
    private static StackPanel CreateHorizontalPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
    }

    private async void CopyLiveStatePath_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        // The clipboard is reached through the hosting top level, which is null while the view is
        // detached from a window.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(vm.LiveStateFilePath);
            // The success status is set only after the clipboard write completes; on failure the
            // status is left unchanged and the error is only logged.
            vm.BridgeActionStatus = Localizer.Instance["settings.actions.copy_live_state.success"];
        }
        catch (Exception ex)
        {
            Log.Write(nameof(SettingsView), nameof(CopyLiveStatePath_OnClick), ex);
        }
    }

    private async void SaveBackgroundDiagnostics_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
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
            // The suggested name carries a local timestamp in yyyyMMdd-HHmmss form; cancelling the
            // picker yields null, and nothing is written.
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
            {
                SuggestedFileName = $"uptime-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                FileTypeChoices =
                [
                    new FilePickerFileType("JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });

            if (file is not null)
            {
                var stream = await file.OpenWriteAsync();
                try
                {
                    // FileShare.ReadWrite lets the copy proceed while the logger may still hold
                    // the file open, and OpenOrCreate avoids a not-found error when no log exists
                    // yet.
                    await using (var log = File.Open(Log.FilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                    {
                        await log.CopyToAsync(stream);
                    }
                    vm.DiagnosticsStatus = Localizer.Instance["settings.actions.diagnostics.success"];
                    // This entry is written after the copy finishes, so it never appears in the
                    // exported file.
                    Log.Write(nameof(SettingsView), nameof(SaveBackgroundDiagnostics_OnClick), null);
                }
                finally
                {
                    if (stream is not null)
                    {
                        // Disposal in finally closes the destination even if the copy throws; that
                        // exception then reaches the catch, which sets the failed status.
                        await stream.DisposeAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(nameof(SettingsView), nameof(SaveBackgroundDiagnostics_OnClick), ex);
            vm.DiagnosticsStatus = Localizer.Instance["settings.actions.diagnostics.failed"];
        }
    }

    private async void ImportBackground_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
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
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
            {
                Title = Localizer.Instance["settings.background_image.pick"],
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Localizer.Instance["settings.background_image.title"])
                    {
                        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp"]
                    }
                ]
            });

            // Cancelling the dialog gives an empty list.
            if (files is null || files.Count <= 0)
            {
                return;
            }

            var selectedFile = files[0];
            if (selectedFile is null)
            {
                return;
            }

            // Picked items without a local filesystem path give null or empty here and are ignored
            // without any message.
            var path = selectedFile.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                vm.SetCustomBackground(path);
            }
        }
        catch (Exception ex)
        {
            Log.Write(nameof(SettingsView), nameof(ImportBackground_OnClick), ex);
        }
    }
}
