/*
 * Code-behind of the widget view; InitializeComponent loads its markup.
 */
using Avalonia.Controls;

namespace Uptime.Presentation.Views;

public partial class SpotifyWidgetView : UserControl
{
    public SpotifyWidgetView()
    {
        InitializeComponent();
    }
}
