/*
 * Contract for reading app crashes since a local time, capped at a maximum item count.
 */
namespace Uptime.Core;

public interface IAppCrashService
{
    IReadOnlyList<AppCrashItem> ReadRecentAppCrashes(DateTime sinceLocal, int maxItems = 15);
}
