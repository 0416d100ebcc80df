namespace Uptime.Core;

/// <summary>Battery information.</summary>
public sealed record BatteryInfo(
    bool HasBattery,
    int Percent,
    bool IsCharging,
    int? HealthPercent,
    int? DesignCapacityMWh,
    int? FullChargeCapacityMWh,
    int? CycleCount,
    string PowerStatusText);
