/*
 * Contract for reboot, shutdown, shutdown-timer and fast-startup controls.
 */
namespace Uptime.Core;

public interface IPowerService
{
    void CleanReboot();
    void FullShutdown();
    void RebootToUefi();
    void StartShutdownTimer(int minutes, string comment);
    void CancelShutdownTimer();

    /// <summary>
    /// The result is nullable, so callers must handle null as well as true and false.
    /// </summary>
    bool? IsFastStartupEnabled();
    bool SetFastStartup(bool enabled);
}
