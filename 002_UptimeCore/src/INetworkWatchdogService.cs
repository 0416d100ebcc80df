/*
 * Contract offering an async, cancellable probe and a synchronous snapshot read.
 */
namespace Uptime.Core;

public interface INetworkWatchdogService
{
    Task<NetworkWatchdogSnapshot> ProbeAsync(CancellationToken cancellationToken = default);
    NetworkWatchdogSnapshot GetSnapshot();
}
