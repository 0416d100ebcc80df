using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed partial class WindowsSleepBlockerService : ISleepBlockerService
{
    public async Task<SleepCheckResult> CheckSleepBlockersAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new SleepCheckResult(false, Array.Empty<SleepBlockerItem>(), string.Empty, false);
        }

        bool elevated;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // powercfg /requests needs admin rights; unelevated it prints an error and lists nothing.
        var blockers = ParseRequests(await RunPowercfgAsync("/requests"));
        var lastWake = ParseLastWake(await RunPowercfgAsync("/lastwake"));
        return new SleepCheckResult(blockers.Count > 0, blockers, lastWake, elevated);
    }

    /// <summary>
    /// The output lists each request type as a header line ("DISPLAY:", "SYSTEM:", …), then for
    /// every requester a "[PROCESS] path", "[SERVICE] name" or "[DRIVER] name" line followed by
    /// the reason it gave. A header with no requester shows a localized "None.", which matches
    /// neither pattern and is skipped.
    /// </summary>
    private static List<SleepBlockerItem> ParseRequests(string output)
    {
        var items = new List<SleepBlockerItem>();
        var category = string.Empty;
        var lines = output.Split('\n', StringSplitOptions.TrimEntries);
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (HeaderLine().IsMatch(line))
            {
                category = line.TrimEnd(':');
                continue;
            }

            var requester = RequesterLine().Match(line);
            if (!requester.Success)
            {
                continue;
            }

            var name = requester.Groups["name"].Value.Trim();
            // Processes are given as full device paths; the file name is what the user knows.
            if (requester.Groups["kind"].Value.Equals("PROCESS", StringComparison.OrdinalIgnoreCase))
            {
                name = Path.GetFileName(name.Replace('\\', '/'));
            }

            var detail = i + 1 < lines.Length && !HeaderLine().IsMatch(lines[i + 1]) && !RequesterLine().IsMatch(lines[i + 1])
                ? lines[i + 1]
                : string.Empty;
            items.Add(new SleepBlockerItem(category, name, detail));
        }

        return items;
    }

    /// <summary>
    /// Takes the friendly name of the last wake source, else its type; empty when Windows keeps
    /// no wake history.
    /// </summary>
    private static string ParseLastWake(string output)
    {
        string? type = null;
        foreach (var raw in output.Split('\n', StringSplitOptions.TrimEntries))
        {
            var colon = raw.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var label = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (value.Length == 0)
            {
                continue;
            }

            if (label.Equals("Friendly Name", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            if (label.Equals("Type", StringComparison.OrdinalIgnoreCase))
            {
                type ??= value;
            }
        }

        return type ?? string.Empty;
    }

    private static async Task<string> RunPowercfgAsync(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powercfg.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (process is null)
            {
                return string.Empty;
            }

            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output;
        }
        catch
        {
            return string.Empty;
        }
    }

    [GeneratedRegex(@"^[A-Z]+:$")]
    private static partial Regex HeaderLine();

    [GeneratedRegex(@"^\[(?<kind>[A-Z]+)\]\s*(?<name>.+)$")]
    private static partial Regex RequesterLine();
}
