/*
 * Code-behind of the main window; InitializeComponent loads its markup.
 */
using Avalonia.Controls;

namespace Uptime.Presentation.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
