namespace Uptime.Core;

/// <summary>
/// A sleep blocker item.
/// </summary>
public sealed record SleepBlockerItem(string Category, string Name, string Detail);

/// <summary>
/// Sleep blocker scan result.
/// </summary>
public sealed record SleepCheckResult(
    bool HasBlockers,
    IReadOnlyList<SleepBlockerItem> Blockers,
    string LastWakeReason,
    bool IsElevated);
