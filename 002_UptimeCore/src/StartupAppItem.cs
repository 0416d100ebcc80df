namespace Uptime.Core;

/// <summary>
/// An auto-start app item.
/// </summary>
public sealed record StartupAppItem(
    string Name,
    string Command,
    StartupImpactLevel Impact,
    string Location);
