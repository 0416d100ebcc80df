using System.Diagnostics;
using Microsoft.Win32;
using Uptime.Core;

namespace Uptime.Infrastructure;

/// <summary>
/// Power actions through shutdown.exe and the fast-startup switch in the registry. A failure is
/// thrown as Win32Exception (shutdown.exe could not start) or InvalidOperationException (it
/// refused, or this is not Windows), the two that the Operations page reports.
/// </summary>
public sealed class Win32PowerService : IPowerService
{
    private const string PowerKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    private const string HiberbootValue = "HiberbootEnabled";

    public void CleanReboot() => RunShutdown("/r /t 0");

    /// <summary>
    /// Without /hybrid, shutdown.exe shuts down fully, so the next boot is a cold one even with
    /// fast startup on.
    /// </summary>
    public void FullShutdown() => RunShutdown("/s /t 0");

    /// <summary>
    /// /fw restarts into the firmware (UEFI) setup; Windows refuses it without admin rights or on
    /// legacy BIOS machines, and the refusal surfaces as a non-zero exit code.
    /// </summary>
    public void RebootToUefi() => RunShutdown("/r /fw /t 0");

    public void StartShutdownTimer(int minutes, string comment)
    {
        // Quotes inside the comment would end the /c argument early.
        var safeComment = comment.Replace("\"", "'");
        RunShutdown($"/s /t {minutes * 60} /c \"{safeComment}\"");
    }

    public void CancelShutdownTimer() => RunShutdown("/a");

    public bool? IsFastStartupEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PowerKeyPath);
            // A missing value (hibernation removed) counts as unreadable, not as off.
            return key?.GetValue(HiberbootValue) is int value ? value != 0 : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writing under HKLM needs admin rights, so an unelevated run returns false.
    /// </summary>
    public bool SetFastStartup(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PowerKeyPath, writable: true);
            if (key is null)
            {
                return false;
            }

            key.SetValue(HiberbootValue, enabled ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void RunShutdown(string arguments)
    {
        // Other systems have a shutdown command of their own that would read these switches
        // differently, so nothing is started there.
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("Power actions are only available on Windows.");
        }

        // Process.Start throws Win32Exception when shutdown.exe cannot be started.
        using var process = Process.Start(new ProcessStartInfo("shutdown.exe", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException("shutdown.exe did not start.");
        process.WaitForExit(10_000);
        if (process.HasExited && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"shutdown.exe {arguments} exited with code {process.ExitCode}.");
        }
    }
}
