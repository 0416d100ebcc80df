/*
 * Power plan kinds, and a contract to read the active plan or set a new one.
 */
namespace Uptime.Core;

public enum PowerPlanKind { Unknown, Balanced, HighPerformance, PowerSaver }

public interface IPowerPlanService
{
    PowerPlanKind GetActivePlan();
    bool SetActivePlan(PowerPlanKind plan);
}
