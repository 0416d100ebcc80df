using Avalonia.Media;

namespace Uptime.Presentation.ViewModels
{
    /// <summary>
    /// One autostart entry for the registered-apps list.
    /// </summary>
    public sealed record StartupAppRow(string Name, string Command, string ImpactText, IBrush ImpactBrush, string Location);
}
