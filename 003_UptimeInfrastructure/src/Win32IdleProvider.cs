using System.Runtime.InteropServices;
using Uptime.Core;

namespace Uptime.Infrastructure;

public sealed class Win32IdleProvider : IIdleProvider
{
    public TimeSpan GetIdleTime()
    {
        if (!OperatingSystem.IsWindows())
        {
            return TimeSpan.Zero;
        }

        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info))
            {
                return TimeSpan.Zero;
            }

            // dwTime is the 32-bit tick count of the last keyboard or mouse input. Comparing it
            // with the low 32 bits of the current tick count in unsigned arithmetic stays right
            // across the 49.7-day wrap of the 32-bit counter.
            var now = unchecked((uint)Environment.TickCount64);
            return TimeSpan.FromMilliseconds(unchecked(now - info.dwTime));
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
}
