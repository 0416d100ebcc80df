using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Uptime.Core;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class OperationsView : UserControl
{
    /// <summary>
    /// Being async void, an exception escaping here would reach the UI dispatcher, so any failure
    /// from the view model call is caught and logged instead.
    /// </summary>
    private async void OnFastStartupChanged(object? sender, RoutedEventArgs e)
    {
        // Does nothing when the DataContext is not an OperationsViewModel or the sender is not a
        // ToggleSwitch.
        if (DataContext is OperationsViewModel viewModel && sender is ToggleSwitch toggle)
        {
            try
            {
                // IsChecked is a nullable bool, so an indeterminate (null) state is passed as
                // false.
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
        public static Control BuildFastStartupBanner()
        {
            var badgeText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold
            };
            // Bindings with no source resolve against the DataContext the control inherits.
            badgeText.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.StatusBadgeText)));
            // Follows the resource lookup, so the brush changes whenever the resource it resolves
            // to changes.
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextOnAccentBrush"));

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF252B35),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0),
                Child = badgeText
            };

            var description = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFD0D5DD),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.FastStartupDescription)));
            Grid.SetColumn(description, 1);

            // Auto gives the badge its own width and the star column takes the rest, so a long
            // description trims with an ellipsis instead of pushing the badge aside.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            grid.Children.Add(badge);
            grid.Children.Add(description);

            return new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1C2027),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 4, 0, 0),
                Child = grid
            };
        }

        public static Control BuildPrimaryActionRow()
        {
            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium
            };
            title.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.PrimaryActionTitle)));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));

            var detail = new TextBlock
            {
                FontSize = 11
            };
            detail.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.PrimaryActionDescription)));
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
            buttonText.Bind(TextBlock.TextProperty, new Binding(nameof(OperationsViewModel.PrimaryActionButtonText)));
            // The button colour comes from the view model, not from a resource like the other
            // texts.
            buttonText.Bind(TextBlock.ForegroundProperty, new Binding(nameof(OperationsViewModel.PrimaryActionButtonForeground)));

            var button = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1D222A),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = buttonText
            };
            Grid.SetColumn(button, 1);

            // The star column lets the texts take whatever space the button's natural width
            // leaves.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            grid.Children.Add(texts);
            grid.Children.Add(button);

            // Only the bottom edge has thickness, which draws a separator under the row.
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
