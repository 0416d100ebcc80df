/*
 * Contract switching keep-awake mode, with an option to keep the display on, and checking whether
 * a named process is running.
 */
namespace Uptime.Core;

public interface IKeepAwakeService
{
    bool IsActive { get; }
    void SetAwake(bool enabled, bool keepDisplayOn = true);
    bool IsProcessRunning(string processName);
}
