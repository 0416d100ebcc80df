/*
 * Contract returning the current battery status as a single info object.
 */
namespace Uptime.Core;

public interface IBatteryService
{
    BatteryInfo GetBatteryStatus();
}
