using System.Diagnostics;
using System.Runtime.InteropServices;
using Uptime.Core;

namespace Uptime.Infrastructure;

/// <summary>
/// Memory figures come from kernel32 and psapi calls. Off Windows, or when the status call fails,
/// every figure reads zero.
/// </summary>
public sealed class WindowsMemoryService : IMemoryService
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint PROCESS_SET_QUOTA = 0x0100;
    private const double BytesPerGb = 1024d * 1024 * 1024;

    public MemoryStatusInfo GetStatus()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new MemoryStatusInfo(0, 0, 0, 0);
        }

        // GlobalMemoryStatusEx needs dwLength set to the struct size before the call, or it fails.
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            return new MemoryStatusInfo(0, 0, 0, 0);
        }

        // Used is total minus available. For example, 16 GiB total with 6 GiB available gives 10
        // GiB used.
        var used = status.ullTotalPhys - status.ullAvailPhys;
        // Available memory is reported in whole MiB by integer division: 6442450944 bytes gives
        // 6144.
        return new MemoryStatusInfo(
            (int)status.dwMemoryLoad,
            used / BytesPerGb,
            status.ullTotalPhys / BytesPerGb,
            (long)(status.ullAvailPhys / (1024 * 1024)));
    }

    /// <summary>
    /// Empties the working set of every other process this user may touch. Windows pages the
    /// memory back in as each process needs it, so nothing is lost; protected processes refuse
    /// the handle and are skipped. The freed figure is the rise in available memory, never
    /// below zero.
    /// </summary>
    public MemoryTrimResult TrimBackgroundWorkingSets()
    {
        var before = GetStatus();
        if (!OperatingSystem.IsWindows())
        {
            return new MemoryTrimResult(0, 0, before);
        }

        var trimmed = 0;
        var self = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // This process is never trimmed, and neither is any id of 4 or below.
                if (process.Id == self || process.Id <= 4)
                {
                    continue;
                }

                // EmptyWorkingSet needs the quota right alongside a query right. A zero handle
                // means the request was refused, so the process is skipped.
                var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, false, process.Id);
                if (handle == IntPtr.Zero)
                {
                    continue;
                }

                try
                {
                    if (EmptyWorkingSet(handle))
                    {
                        trimmed++;
                    }
                }
                finally
                {
                    // The handle is closed even when EmptyWorkingSet throws, so the loop leaks
                    // none.
                    CloseHandle(handle);
                }
            }
            catch
            {
                // Skip processes that exit meanwhile.
            }
            finally
            {
                // Each Process from GetProcesses is disposed on every path, the early continues
                // included.
                process.Dispose();
            }
        }

        var after = GetStatus();
        // Other processes can take memory during the loop. For example, 4000 MB before and 3900 MB
        // after reports 0, not -100.
        return new MemoryTrimResult(Math.Max(0, after.AvailableMb - before.AvailableMb), trimmed, after);
    }

    /// <summary>
    /// Field order and types must match the native MEMORYSTATUSEX layout, and sequential layout
    /// keeps that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr process);
}
