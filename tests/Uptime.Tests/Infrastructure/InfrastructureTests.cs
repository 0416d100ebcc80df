using System.Globalization;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Tests.Support;

namespace Uptime.Tests.Infrastructure;

public class InfrastructureTests
{
    [Fact]
    public void Uptime_is_the_time_since_the_system_booted()
    {
        // /proc/uptime holds the seconds since boot on this (Linux) machine.
        var procUptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);

        var uptime = new Win32UptimeProvider().GetUptime();

        Assert.InRange(uptime.TotalSeconds, procUptime - 2, procUptime + 2);
    }

    [Fact]
    public async Task The_watchdog_counts_checks_against_its_target_and_sees_it_online()
    {
        var watchdog = new WindowsNetworkWatchdogService();
        Assert.Equal(0, watchdog.GetSnapshot().CheckCount);

        await watchdog.ProbeAsync();
        var snapshot = await watchdog.ProbeAsync();

        Assert.Equal("127.0.0.1", snapshot.Target);
        Assert.True(snapshot.IsOnline);
        Assert.NotNull(snapshot.LastLatencyMs);
        Assert.Equal((2, 0), (snapshot.CheckCount, snapshot.DropCount));
        Assert.Empty(snapshot.RecentDrops);
        Assert.Equal(2, watchdog.GetSnapshot().CheckCount);
    }
}

public class SupabaseWallpaperServiceTests
{
    private static async Task<(SupabaseWallpaperService Service, CommunityWallpaperItem Item)> UploadAsync(string title)
    {
        WallpaperStub.Configure();
        var service = new SupabaseWallpaperService();
        return (service, await service.UploadWallpaperAsync(TestImages.Write(title + ".png"), title, "tester", "1x1", "tag"));
    }

    [Fact]
    public async Task Uploads_are_listed_newest_first_and_download_counts_only_when_asked()
    {
        var (service, first) = await UploadAsync("first");
        var (_, second) = await UploadAsync("second");

        var list = await service.GetWallpapersAsync();
        Assert.Equal(new[] { second.Id, first.Id }, list.Take(2).Select(i => i.Id));
        Assert.Equal(("first", "tester", "1x1", "tag", 0), (first.Title, first.Author, first.Resolution, first.ThemeTag, first.Downloads));

        var path = await service.DownloadWallpaperToTempAsync(first, countDownload: false);
        Assert.Equal(TestImages.Png, await File.ReadAllBytesAsync(path));
        Assert.Equal(0, (await service.GetWallpapersAsync()).Single(i => i.Id == first.Id).Downloads);

        await service.DownloadWallpaperToTempAsync(first);
        Assert.Equal(1, (await service.GetWallpapersAsync()).Single(i => i.Id == first.Id).Downloads);
    }

    [Fact]
    public async Task Delete_needs_the_token_kept_at_upload()
    {
        var (service, item) = await UploadAsync("to-delete");
        var token = SupabaseWallpaperService.GetSavedDeleteTokens()[item.Id];

        Assert.False(await service.DeleteWallpaperAsync(item.Id, "wrong"));
        Assert.Contains(await service.GetWallpapersAsync(), i => i.Id == item.Id);

        Assert.True(await service.DeleteWallpaperAsync(item.Id, token));
        Assert.DoesNotContain(await service.GetWallpapersAsync(), i => i.Id == item.Id);
        Assert.False(SupabaseWallpaperService.GetSavedDeleteTokens().ContainsKey(item.Id));
    }

    [Fact]
    public async Task Without_its_settings_the_service_is_not_configured()
    {
        var url = Environment.GetEnvironmentVariable("UPTIME_SUPABASE_URL");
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
