/*
 * Code-behind for a small floating window that the user drags from any area outside a button,
 * switches between an expanded and a compact layout, and partly fades while pinned. Three flags
 * hold the state: pointer and pin handlers change them and then recompute opacity, while the
 * compact toggle swaps content visibility, size and corner radius together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Uptime.Presentation.Localization;

namespace Uptime.Presentation.Views;

public partial class MiniHudWindow : Window
{
    private bool _compact;
    /// <summary>
    /// Starts true, so the window shows faded until the pointer first enters it.
    /// </summary>
    private bool _pinned = true;
    private bool _hovered;

    public MiniHudWindow()
    {
        InitializeComponent();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Walks up from the event source to the window; a press inside any Button returns early,
        // so clicking a button never starts a move drag.
        for (var source = e.Source as Avalonia.Visual; source is not null && !ReferenceEquals(source, this); source = source.GetVisualParent())
        {
            if (source is Button) return;
        }
        BeginMoveDrag(e);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        for (var source = e.Source as Avalonia.Visual; source is not null && !ReferenceEquals(source, this); source = source.GetVisualParent())
        {
            if (source is Button) return;
        }
        ToggleCompact();
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _hovered = true;
        UpdateOpacity();
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _hovered = false;
        UpdateOpacity();
    }

    private void OnPin(object? sender, RoutedEventArgs e)
    {
        _pinned = !_pinned;
        PinButton.Classes.Set("accent", _pinned);
        UpdateOpacity();
    }

    private void OnCompact(object? sender, RoutedEventArgs e) => ToggleCompact();

    private void ToggleCompact()
    {
        _compact = !_compact;
        ExpandedContent.IsVisible = !_compact;
        CompactContent.IsVisible = _compact;
        if (_compact)
        {
            Width = 276;
            Height = 42;
            // A radius of 21 is half the 42 height, which rounds both ends fully.
            RootBorder.CornerRadius = new CornerRadius(21);
        }
        else
        {
            Width = 384;
            Height = 188;
            RootBorder.CornerRadius = new CornerRadius(16);
        }
    }

    private void UpdateOpacity()
    {
        // Only the pinned and not-hovered case gives 0.72; hovering or unpinning makes it fully
        // opaque.
        RootBorder.Opacity = _hovered || !_pinned ? 1.0 : 0.72;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
