/*
 * Contract reading recent critical and error system events since a time, capped by count.
 */
namespace Uptime.Core;

public interface ISystemIncidentLogService
{
    IReadOnlyList<SystemEventLogItem> ReadRecentCriticalAndErrorEvents(DateTime sinceLocal, int maxItems = 25);
}
