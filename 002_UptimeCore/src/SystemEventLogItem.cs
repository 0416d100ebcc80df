/*
 * Immutable record of one timestamped log entry, with a numeric ID and text fields.
 */
namespace Uptime.Core;

public sealed record SystemEventLogItem(
    DateTime Time,
    int EventId,
    string Level,
    string Provider,
    string Message
);
