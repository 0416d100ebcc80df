/*
 * Runs the real Windows services on the local machine: the network watchdog probing its loopback
 * target, the lookup of a running process by name, and the wallpaper service with its URL variable
 * removed.
 */
using System.Diagnostics;
using Uptime.Core;
using Uptime.Infrastructure;

namespace Uptime.Tests.Infrastructure;

public class InfrastructureTests
{
    [Fact]
    public async Task The_watchdog_counts_checks_against_its_target_and_sees_it_online()
    {
        var watchdog = new WindowsNetworkWatchdogService();
        Assert.Equal(0, watchdog.GetSnapshot().CheckCount);

        await watchdog.ProbeAsync();
        var snapshot = await watchdog.ProbeAsync();

        // Loopback answers, so two probes give two checks and no drops, and the service's own
        // snapshot agrees.
        Assert.Equal("127.0.0.1", snapshot.Target);
        Assert.True(snapshot.IsOnline);
        Assert.NotNull(snapshot.LastLatencyMs);
        Assert.Equal((2, 0), (snapshot.CheckCount, snapshot.DropCount));
        Assert.Empty(snapshot.RecentDrops);
        Assert.Equal(2, watchdog.GetSnapshot().CheckCount);
    }

    [Fact]
    public void Keep_awake_finds_a_running_program_by_its_name_with_or_without_exe()
    {
        var keepAwake = new WindowsKeepAwakeService();
        var own = Process.GetCurrentProcess().ProcessName;

        Assert.True(keepAwake.IsProcessRunning(own));
        // Surrounding spaces and the ".exe" suffix are stripped before comparing. A bare extension
        // leaves no name and matches nothing.
        Assert.True(keepAwake.IsProcessRunning($" {own}.exe "));
        Assert.False(keepAwake.IsProcessRunning(".exe"));
    }
}

public class SupabaseWallpaperServiceTests
{
    [Fact]
    public async Task Without_its_settings_the_service_is_not_configured()
    {
        var url = Environment.GetEnvironmentVariable("UPTIME_SUPABASE_URL");
        // The variable is cleared before the service is built and restored in finally, so later
        // tests see the original value.
        Environment.SetEnvironmentVariable("UPTIME_SUPABASE_URL", null);
        try
        {
            var service = new SupabaseWallpaperService();
            Assert.False(service.IsConfigured);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetWallpapersAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("UPTIME_SUPABASE_URL", url);
        }
    }
}
