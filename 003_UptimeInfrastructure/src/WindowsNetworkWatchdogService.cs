using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Uptime.Core;

namespace Uptime.Infrastructure;

/// <summary>
/// Pings one target and counts the checks and the drops. The target is the host named by the
/// UPTIME_WATCHDOG_TARGET setting, else the default gateway. Ping works on every system, so this
/// service has no Windows guard.
/// </summary>
public sealed class WindowsNetworkWatchdogService : INetworkWatchdogService
{
    private const string TargetVariable = "UPTIME_WATCHDOG_TARGET";
    private const int TimeoutMs = 2000;
    private const int MaxRecentDrops = 20;

    private readonly object _gate = new();
    private readonly List<NetworkDropEvent> _recentDrops = new();
    private string _target = string.Empty;
    private bool _isOnline;
    private long? _lastLatencyMs;
    private int _checkCount;
    private int _dropCount;

    public async Task<NetworkWatchdogSnapshot> ProbeAsync(CancellationToken cancellationToken = default)
    {
        var target = ResolveTarget();
        bool online;
        long? latency = null;
        string reason;
        if (target is null)
        {
            online = false;
            reason = "No default gateway";
        }
        else
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(TimeoutMs), cancellationToken: cancellationToken);
                online = reply.Status == IPStatus.Success;
                latency = online ? reply.RoundtripTime : null;
                reason = reply.Status.ToString();
            }
            catch (PingException ex)
            {
                online = false;
                reason = ex.InnerException?.Message ?? ex.Message;
            }
        }

        lock (_gate)
        {
            _target = target ?? string.Empty;
            // A drop is the change from online to offline; staying offline is not counted again,
            // and a first check that fails is no drop either.
            if (_isOnline && !online)
            {
                _dropCount++;
                _recentDrops.Insert(0, new NetworkDropEvent(DateTime.Now, _target, reason));
                if (_recentDrops.Count > MaxRecentDrops)
                {
                    _recentDrops.RemoveAt(_recentDrops.Count - 1);
                }
            }

            _isOnline = online;
            _lastLatencyMs = latency;
            _checkCount++;
            return Snapshot();
        }
    }

    public NetworkWatchdogSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return Snapshot();
        }
    }

    private NetworkWatchdogSnapshot Snapshot() =>
        new(_target, _isOnline, _lastLatencyMs, _checkCount, _dropCount, _recentDrops.ToArray());

    /// <summary>
    /// Read on every probe, so a changed setting or a new gateway is picked up at the next check.
    /// </summary>
    private static string? ResolveTarget()
    {
        var configured = Environment.GetEnvironmentVariable(TargetVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                ?.ToString();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
