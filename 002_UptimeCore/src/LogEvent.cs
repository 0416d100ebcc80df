namespace Uptime.Core;

/// <summary>Single Windows Event Log row with the few fields the UI really needs.</summary>
public sealed record LogEvent(
    DateTime Time,
    int      Id,
    string   Provider,
    long?    BugcheckCode = null);
