/*
 * Keeps Windows from sleeping, and optionally keeps the display on, through the kernel32
 * SetThreadExecutionState call, and records in IsActive whether the request succeeded. IsActive
 * ends up false on non-Windows, on disable, or on any failure. It also checks whether a process
 * with a given name is running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class WindowsKeepAwakeService : IKeepAwakeService
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    public bool IsActive { get; private set; }

    public void SetAwake(bool enabled, bool keepDisplayOn = true)
    {
        if (!OperatingSystem.IsWindows())
        {
            IsActive = false;
            return;
        }

        try
        {
            if (enabled)
            {
                var flags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED;
                if (keepDisplayOn)
                {
                    flags |= ES_DISPLAY_REQUIRED;
                }

                var result = SetThreadExecutionState(flags);
                // SetThreadExecutionState returns the previous state, or 0 on failure, so a
                // nonzero result means the request took effect.
                IsActive = result != 0;
            }
            else
            {
                // Passing ES_CONTINUOUS alone clears the system and display requirements set by an
                // earlier call.
                _ = SetThreadExecutionState(ES_CONTINUOUS);
                IsActive = false;
            }
        }
        catch
        {
            IsActive = false;
        }
    }

    public bool IsProcessRunning(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        // User may enter "Outlook" or "Outlook.exe"; Process.GetProcessesByName takes base name only
        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // The range drops the last four characters, so "Outlook.exe" becomes "Outlook".
            name = name[..^4];
        }

        // Catches input that was only ".exe".
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        Process[]? list = null;
        try
        {
            list = Process.GetProcessesByName(name);
            return list.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Each returned Process is disposed even after the return, and a failing Dispose is
            // ignored so it cannot replace the result.
            if (list is not null)
            {
                foreach (var p in list)
                {
                    try
                    {
                        p.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);
}
