using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Uptime.Presentation.Localization;

namespace Uptime.Presentation.Views;

/// <summary>
/// Frameless, transparent, always-on-top window that shows the Spotify player.
/// Placed at the bottom-right corner of the primary screen's working area and
/// draggable from anywhere outside its buttons.
/// </summary>
public partial class SpotifyWidgetWindow : Window
{
    public event Action? UserDismissed;

    public SpotifyWidgetWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            try
            {
                var screen = Screens.Primary;
                if (screen is null)
                {
                    // Without a primary screen the window keeps its default position.
                    return;
                }

                var wa = screen.WorkingArea;
                var scale = screen.Scaling;
                // Width and Height are device-independent while Position is in physical pixels; at
                // 1.5 scaling 408×138 becomes 612×207 px with a 36 px margin.
                var w = (int)Math.Ceiling(Width * scale);
                var h = (int)Math.Ceiling(Height * scale);
                var margin = (int)(24 * scale);
                Position = new PixelPoint(wa.Right - w - margin, wa.Bottom - h - margin);
            }
            catch
            {
            }
        };
    }

    private void OnTopBarPress(object? sender, PointerPressedEventArgs e)
    {
        // Drag from anywhere except on a button.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var src = e.Source as Visual;
        // A Button anywhere between the pressed element and the window keeps the press for that
        // button instead of starting a drag.
        while (src is not null && src != this)
        {
            if (src is Button)
            {
                return;
            }

            src = src.GetVisualParent();
        }

        BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Raised only from this click, not on other closes.
        UserDismissed?.Invoke();
        Close();
    }
}
