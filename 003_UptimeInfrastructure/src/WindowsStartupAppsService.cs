using Microsoft.Win32;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class WindowsStartupAppsService : IStartupAppsService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const long HighImpactBytes = 50L * 1024 * 1024;
    private const long MediumImpactBytes = 10L * 1024 * 1024;

    /// <summary>
    /// The Run entries of this user and of the machine, then the shortcuts in both Startup
    /// folders. Location names where each entry lives.
    /// </summary>
    public IReadOnlyList<StartupAppItem> GetStartupApps()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<StartupAppItem>();
        }

        var items = new List<StartupAppItem>();
        AddRunEntries(items, Registry.CurrentUser, @"HKCU\" + RunKeyPath);
        AddRunEntries(items, Registry.LocalMachine, @"HKLM\" + RunKeyPath);
        AddStartupFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        AddStartupFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
        return items;
    }

    private static void AddRunEntries(List<StartupAppItem> items, RegistryKey hive, string location)
    {
        try
        {
            using var runKey = hive.OpenSubKey(RunKeyPath);
            if (runKey is null)
            {
                return;
            }

            foreach (var name in runKey.GetValueNames())
            {
                if (runKey.GetValue(name) is string command && !string.IsNullOrWhiteSpace(command))
                {
                    items.Add(new StartupAppItem(name, command, ImpactOf(ExecutableOf(command)), location));
                }
            }
        }
        catch
        {
            // A key this user may not read is left out.
        }
    }

    private static void AddStartupFolder(List<StartupAppItem> items, string folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(folder))
            {
                // desktop.ini is the folder's own settings file, not something that starts.
                if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var target = Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShortcutTarget(file)
                    : file;
                items.Add(new StartupAppItem(Path.GetFileNameWithoutExtension(file), target ?? file, ImpactOf(target), folder));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The impact rule: the bigger the program that starts, the more the sign-in has to load.
    /// An executable of 50 MB or more is High, 10 MB or more is Medium, and a smaller or
    /// unreadable one is Low.
    /// </summary>
    private static StartupImpactLevel ImpactOf(string? executable)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            {
                return StartupImpactLevel.Low;
            }

            var size = new FileInfo(executable).Length;
            return size >= HighImpactBytes ? StartupImpactLevel.High
                : size >= MediumImpactBytes ? StartupImpactLevel.Medium
                : StartupImpactLevel.Low;
        }
        catch
        {
            return StartupImpactLevel.Low;
        }
    }

    /// <summary>
    /// The program a Run command starts: the quoted path, else everything up to ".exe".
    /// </summary>
    private static string ExecutableOf(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            return end > 1 ? text[1..end] : text.Trim('"');
        }

        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? text[..(exe + 4)] : text;
    }

    private static string? ShortcutTarget(string shortcutPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return null;
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            string? target = shell?.CreateShortcut(shortcutPath).TargetPath as string;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch
        {
            // Shell automation not available in this context.
            return null;
        }
    }
}
