/*
 * Builds, in code, one theme tile for the settings view: a fixed-size button whose nested borders
 * preview a theme's background, surface, accent and text brushes. The command, the brushes and the
 * selected state are all bindings resolved against the tile's data context, which must be a
 * ThemeItemViewModel. The two outline colours instead come from app resources by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class SettingsView : UserControl
{
    // The tile's style class, its binding paths into ThemeItemViewModel and its resource keys.
    private const string ThemeTileClass = "theme-tile";
    /// <summary>
    /// The paths use nameof, so renaming a view model property breaks compilation here instead of
    /// leaving a binding that fails quietly at runtime.
    /// </summary>
    private const string SelectCommandPath = nameof(ThemeItemViewModel.SelectCommand);
    private const string BackgroundPath = nameof(ThemeItemViewModel.BgBrush);
    private const string SurfacePath = nameof(ThemeItemViewModel.SurfaceBrush);
    private const string AccentPath = nameof(ThemeItemViewModel.AccentBrush);
    private const string ForegroundPath = nameof(ThemeItemViewModel.TextBrush);
    private const string IsSelectedPath = nameof(ThemeItemViewModel.IsSelected);
    private const string TileBorderBrushKey = "ColorBorder";
    private const string SelectedBorderBrushKey = "AccentBrush";
    private const string CheckMarkText = "✓";

    /// <summary>
    /// Each call returns a new tree. Its bindings stay unresolved until the tile gets a
    /// ThemeItemViewModel as its data context.
    /// </summary>
    private static Control BuildThemeTile()
    {
        var button = new Button();
        button.Classes.Add(ThemeTileClass);
        button.Bind(Button.CommandProperty, new Binding(SelectCommandPath));
        button.Width = 78;
        button.Height = 52;

        var frame = new Border();
        button.Content = frame;
        frame.CornerRadius = new CornerRadius(8);
        frame.Bind(Border.BackgroundProperty, new Binding(BackgroundPath));
        // A dynamic resource keeps the outline in step when the brush stored under this key is
        // replaced at runtime.
        frame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(TileBorderBrushKey));
        frame.BorderThickness = new Thickness(1);
        frame.ClipToBounds = true;

        // This Grid has no rows or columns, so its children share one cell, and the selection
        // frame added later draws over the surface.
        var layers = new Grid();
        frame.Child = layers;

        var surface = new Border();
        layers.Children.Add(surface);
        surface.Margin = new Thickness(5);
        surface.CornerRadius = new CornerRadius(5);
        surface.Bind(Border.BackgroundProperty, new Binding(SurfacePath));

        var content = new Grid();
        surface.Child = content;
        content.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        content.Margin = new Thickness(6, 0, 6, 0);
        content.VerticalAlignment = VerticalAlignment.Center;

        var accentDot = new Border();
        content.Children.Add(accentDot);
        accentDot.Width = 14;
        accentDot.Height = 14;
        // A radius of half the 14-pixel size makes the dot a circle.
        accentDot.CornerRadius = new CornerRadius(7);
        accentDot.Bind(Border.BackgroundProperty, new Binding(AccentPath));
        accentDot.VerticalAlignment = VerticalAlignment.Center;

        var checkMark = new TextBlock();
        accentDot.Child = checkMark;
        checkMark.Bind(Visual.IsVisibleProperty, new Binding(IsSelectedPath));
        checkMark.Text = CheckMarkText;
        checkMark.FontSize = 9;
        checkMark.FontWeight = FontWeight.Bold;
        checkMark.HorizontalAlignment = HorizontalAlignment.Center;
        checkMark.VerticalAlignment = VerticalAlignment.Center;
        // The check mark is drawn in the theme's background brush on top of its accent dot.
        checkMark.Bind(TextBlock.ForegroundProperty, new Binding(BackgroundPath));
        checkMark.Margin = new Thickness(0, -1, 0, 0);

        var lines = new StackPanel();
        content.Children.Add(lines);
        Grid.SetColumn(lines, 1);
        lines.Spacing = 3;
        lines.VerticalAlignment = VerticalAlignment.Center;
        lines.HorizontalAlignment = HorizontalAlignment.Right;

        var textLine = new Border();
        lines.Children.Add(textLine);
        textLine.Width = 22;
        textLine.Height = 3;
        textLine.CornerRadius = new CornerRadius(1.5);
        textLine.Bind(Border.BackgroundProperty, new Binding(ForegroundPath));

        var accentLine = new Border();
        lines.Children.Add(accentLine);
        accentLine.Width = 14;
        accentLine.Height = 2;
        accentLine.CornerRadius = new CornerRadius(1);
        accentLine.Bind(Border.BackgroundProperty, new Binding(AccentPath));
        accentLine.HorizontalAlignment = HorizontalAlignment.Right;

        // The selection frame matches the outer 8-pixel radius and shows only while IsSelected is
        // true. It uses the resource behind the AccentBrush key, not the item's own accent.
        var selectionFrame = new Border();
        layers.Children.Add(selectionFrame);
        selectionFrame.CornerRadius = new CornerRadius(8);
        selectionFrame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(SelectedBorderBrushKey));
        selectionFrame.BorderThickness = new Thickness(2);
        selectionFrame.Bind(Visual.IsVisibleProperty, new Binding(IsSelectedPath));

        // The outer button is returned, so the command binding and the theme-tile class sit on the
        // root element.
        return button;
    }
}
