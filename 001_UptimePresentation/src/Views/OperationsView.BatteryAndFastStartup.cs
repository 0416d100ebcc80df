/*
 * Forwards the fast startup switch's state to the view model, and builds a battery row in code.
 * The row's texts bind by property name to whatever data context it inherits. Its brushes follow
 * theme resources, so colors update when those resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Uptime.Core;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class OperationsView : UserControl
{
    /// <summary>
    /// Exceptions are caught here because an async void handler has no caller to observe them.
    /// Failures are only logged, and the switch is not moved back.
    /// </summary>
    private async void OnFastStartupChanged(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the data context is the view model and the sender is a ToggleSwitch.
        if (DataContext is OperationsViewModel viewModel && sender is ToggleSwitch toggle)
        {
            try
            {
                // IsChecked is nullable, so an indeterminate (null) state counts as off.
                await viewModel.SetFastStartupAsync(toggle.IsChecked == true);
            }
            catch (System.Exception ex)
            {
                Log.Write(nameof(OperationsView), "Fast startup toggle failed", ex);
            }
        }
    }

    private static class TemplateFactory
    {
        public static Control BuildBatteryRow()
        {
            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium
            };
            // The binding names no source, so it resolves against the row's inherited DataContext.
            title.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.BatteryStatusText)));
            // A resource observable, rather than a one-time lookup, keeps the foreground in step
            // when the resource changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));

            var detail = new TextBlock
            {
                FontSize = 11
            };
            detail.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.BatteryDetailsText)));
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondaryBrush"));

            var texts = new StackPanel
            {
                Spacing = 2
            };
            texts.Children.Add(title);
            texts.Children.Add(detail);

            var buttonText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            buttonText.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.BatteryHealthText)));
            buttonText.Bind(TextBlock.ForegroundProperty, buttonText.GetResourceObservable("AccentBrush"));

            var button = new Border
            {
                Background = BadgeBackground,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = buttonText
            };
            // Column 1 is the Auto column, so the badge keeps its natural width and the texts fill
            // the star column.
            Grid.SetColumn(button, 1);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(texts);
            grid.Children.Add(button);

            // A bottom-only border draws a separator line under the row.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6),
                Child = grid
            };
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("LogBorderBrush"));
            return row;
        }
    }
}
