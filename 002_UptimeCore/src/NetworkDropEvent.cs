/*
 * Immutable record of one timestamped drop, storing its target and reason as strings.
 */
namespace Uptime.Core;

public sealed record NetworkDropEvent(
    DateTime Time,
    string Target,
    string Reason
);
