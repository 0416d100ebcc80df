/*
 * Immutable record combining trim counts with a nested MemoryStatusInfo snapshot.
 */
namespace Uptime.Core;

public sealed record MemoryTrimResult(
    long FreedMb,
    int TrimmedProcessCount,
    MemoryStatusInfo After
);
