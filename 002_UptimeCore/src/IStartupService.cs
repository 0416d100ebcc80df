/*
 * Contract reading and setting whether startup is enabled.
 */
namespace Uptime.Core;

public interface IStartupService
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}
