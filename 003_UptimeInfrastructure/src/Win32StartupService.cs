using Microsoft.Win32;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class Win32StartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Uptime";

    /// <summary>
    /// True when the HKCU Run key starts this executable at sign-in.
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            try
            {
                using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return runKey?.GetValue(ValueName) is string command && !string.IsNullOrWhiteSpace(command);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Registry failures are left to the caller, which reports them and reads IsEnabled back.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            var processPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("The path of the running executable is unknown.");
            // Quoted so a path with spaces stays one command.
            runKey.SetValue(ValueName, $"\"{processPath}\"");
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
