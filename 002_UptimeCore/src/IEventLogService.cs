/*
 * Contract reading log events recorded since a given local time.
 */
namespace Uptime.Core;

public interface IEventLogService
{
    IReadOnlyList<LogEvent> ReadEvents(DateTime sinceLocal);
}
