using System.Diagnostics;

namespace Uptime.Tests.Support;

/// <summary>
/// Starts the community backend stand-in (stubs/supabase_stub.py) once for the test run, on a
/// free loopback port, and points UPTIME_SUPABASE_URL/UPTIME_SUPABASE_KEY and UPTIME_BUG_REPORT_URL at it.
/// </summary>
public static class WallpaperStub
{
    public const string Key = "test-key";

    private static readonly Lazy<string> Started = new(Start);

    /// <summary>Where the stand-in keeps what it receives.</summary>
    public static string DataFolder { get; } = Path.Combine(TestEnvironment.Root, "wallpaper-stub");

    /// <summary>The stand-in's base URL; starts it on first use.</summary>
    public static string Url => Started.Value;

    /// <summary>Points the settings at the stand-in (services read them when they are made).</summary>
    public static void Configure()
    {
        Environment.SetEnvironmentVariable("UPTIME_SUPABASE_URL", Url);
        Environment.SetEnvironmentVariable("UPTIME_SUPABASE_KEY", Key);
        Environment.SetEnvironmentVariable("UPTIME_BUG_REPORT_URL", Url + "/api/bug-report");
    }

    private static string Start()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "stubs", "supabase_stub.py")))
        {
            dir = dir.Parent;
        }

        var script = Path.Combine(dir?.FullName ?? throw new InvalidOperationException("stubs/ not found"), "stubs", "supabase_stub.py");
        var process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { script, "--port", "0", "--key", Key, "--data", DataFolder },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
        };
        // The first line is "listening on http://127.0.0.1:PORT".
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stand-in did not start");
        return line[(line.IndexOf("http", StringComparison.Ordinal))..].Trim();
    }
}
