/*
 * Code-behind for a view that saves the bound view model's export as a JSON or CSV file. Both
 * button handlers pass an extension to one shared save routine, which opens the platform save
 * picker and writes the view model's text to the chosen file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class StabilityView : UserControl
{
    public StabilityView()
    {
        InitializeComponent();
    }

    private async void OnSaveJsonClick(object? sender, RoutedEventArgs e)
    {
        await SaveAsync("json");
    }

    private async void OnSaveCsvClick(object? sender, RoutedEventArgs e)
    {
        await SaveAsync("csv");
    }

    private async Task SaveAsync(string extension)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Saving needs both a StabilityViewModel as DataContext and an attached top-level window,
        // whose storage provider supplies the picker.
        if (DataContext is not StabilityViewModel vm || topLevel is null) return;

        // Errors are logged here rather than rethrown, since the async void callers cannot observe
        // them.
        try
        {
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = "syberel-crashes." + extension,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = new[] { "*." + extension } },
                }
            });
            // A null file means the picker was cancelled.
            if (file is null) return;
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            // Only "json" selects the JSON export; any other extension writes CSV.
            await writer.WriteAsync(extension == "json" ? vm.ExportJson() : vm.ExportCsv());
        }
        catch (Exception ex)
        {
            global::Uptime.Core.Log.Write("StabilityView", "Save failed: " + extension, ex);
        }
    }
}
