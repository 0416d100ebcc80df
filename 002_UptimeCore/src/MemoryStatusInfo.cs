/*
 * Immutable record holding one memory reading; record equality compares all four values.
 */
namespace Uptime.Core;

public sealed record MemoryStatusInfo(
    int UsedPercent,
    double UsedGb,
    double TotalGb,
    long AvailableMb
);
