/*
 * Contract reading memory status and trimming the working sets of background processes.
 */
namespace Uptime.Core;

public interface IMemoryService
{
    MemoryStatusInfo GetStatus();
    MemoryTrimResult TrimBackgroundWorkingSets();
}
