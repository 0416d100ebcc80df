/*
 * Avalonia code-behind that loads the control's markup and passes the auto-start toggle's state to
 * the OperationsViewModel in its DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class OperationsView : UserControl
{
    public OperationsView()
    {
        InitializeComponent();
    }

    private async void BtnCreateBackup_OnClick(object? sender, RoutedEventArgs e)
    {
    }

    private void ToggleAutoStart_OnChanged(object? sender, RoutedEventArgs e)
    {
        // With no OperationsViewModel as DataContext, the toggle change is ignored.
        if (DataContext is not OperationsViewModel vm)
        {
            return;
        }

        if (sender is ToggleSwitch toggleSwitch)
        {
            // IsChecked is nullable, so an unset or indeterminate state counts as off.
            vm.SetRunAtStartup(toggleSwitch.IsChecked == true);
        }
    }
}
