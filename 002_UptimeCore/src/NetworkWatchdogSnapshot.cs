/*
 * Immutable record of a target's online state, latency and drops.
 */
namespace Uptime.Core;

public sealed record NetworkWatchdogSnapshot(
    string Target,
    bool IsOnline,
    long? LastLatencyMs,
    int CheckCount,
    int DropCount,
    IReadOnlyList<NetworkDropEvent> RecentDrops);
