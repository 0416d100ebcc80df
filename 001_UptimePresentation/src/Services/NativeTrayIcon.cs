/*
 * Shows one icon in the Windows notification area and turns mouse activity on it into callbacks.
 * The constructor builds an icon handle from the stream's bytes, registers a uniquely named window
 * class whose procedure is OnMessage, creates a hidden message-only window of that class and adds
 * the icon with NIM_ADD. The shell then posts CallbackMessage to that window. NewData fills each
 * NOTIFYICONDATA from the current _window and _icon with the same uID, so UpdateTooltip's
 * NIM_MODIFY and Dispose's NIM_DELETE address the icon NIM_ADD created. Until a handler is set,
 * its clicks are ignored. Off Windows no window or icon exists and every call returns without
 * effect.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Uptime.Presentation.Services;

/// <summary>
/// A Win32 notification-area icon: Shell_NotifyIcon on a message-only window. A left click calls
/// the click handler; a right click calls the menu handler with the cursor position in physical
/// pixels. Off Windows it does nothing.
/// </summary>
public sealed class NativeTrayIcon : IDisposable
{
    private const int WM_APP = 0x8000;
    /// <summary>
    /// WM_APP + 1 is 0x8001, in the application-private message range, so it cannot clash with a
    /// system message reaching this window.
    /// </summary>
    private const int CallbackMessage = WM_APP + 1;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    // Held in a field so the garbage collector keeps the delegate alive while Windows calls it.
    private readonly WndProc? _wndProc;
    /// <summary>
    /// A fresh GUID per instance keeps the class name unique, since RegisterClassEx fails for a
    /// name that is already registered; two tray icons therefore get two distinct classes.
    /// </summary>
    private readonly string _className = "UptimeTrayIcon" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// _window and _icon stay IntPtr.Zero when the constructor returns early; UpdateTooltip and
    /// Dispose test them to know whether there is anything to touch.
    /// </summary>
    private IntPtr _window;
    private IntPtr _icon;
    private Action? _click;
    private Action<int, int>? _menu;

    public NativeTrayIcon(Stream iconStream, string tooltip)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Windows builds an icon straight from PNG bytes.
        using var buffer = new MemoryStream();
        // The whole stream is copied into memory because CreateIconFromResourceEx takes a byte
        // array together with its length.
        iconStream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        _icon = CreateIconFromResourceEx(bytes, (uint)bytes.Length, true, 0x00030000, 0, 0, 0);

        // The pointer handed to Windows is taken from the delegate the field holds, not from a
        // temporary one.
        _wndProc = OnMessage;
        var windowClass = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            hInstance = GetModuleHandle(null),
            lpszClassName = _className
        };
        // The class must be registered before CreateWindowEx names it; the same module handle is
        // passed to the window.
        RegisterClassEx(ref windowClass);
        // HWND_MESSAGE as the parent makes a message-only window: it is never shown and has no
        // size or position, yet it can receive the shell's CallbackMessage.
        _window = CreateWindowEx(0, _className, string.Empty, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);

        var data = NewData(NIF_MESSAGE | NIF_ICON | NIF_TIP, tooltip);
        // NIF_MESSAGE makes the shell post CallbackMessage to _window; without it, clicks would
        // never reach OnMessage.
        Shell_NotifyIcon(NIM_ADD, ref data);
    }

    public void SetClickHandler(Action handler) => _click = handler;

    public void SetMenuHandler(Action<int, int> handler) => _menu = handler;

    public void UpdateTooltip(string tooltip)
    {
        if (_window == IntPtr.Zero)
        {
            return;
        }

        // Only NIF_TIP is set, so the shell changes the tip and leaves the icon and callback as
        // they were.
        var data = NewData(NIF_TIP, tooltip);
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void Dispose()
    {
        if (_window != IntPtr.Zero)
        {
            // The icon is removed while the window still exists, because hWnd together with uID
            // identifies it to the shell. Zeroing the handles afterwards makes a second Dispose do
            // nothing.
            var data = NewData(0, string.Empty);
            Shell_NotifyIcon(NIM_DELETE, ref data);
            DestroyWindow(_window);
            _window = IntPtr.Zero;
        }

        if (_icon != IntPtr.Zero)
        {
            DestroyIcon(_icon);
            _icon = IntPtr.Zero;
        }
    }

    /// <summary>
    /// uID is always 1, and with hWnd it names the single icon this instance owns. A 200-character
    /// tooltip is cut to its first 127 characters.
    /// </summary>
    private NOTIFYICONDATA NewData(uint flags, string tooltip) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _window,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        // The tip holds at most 127 characters plus the terminator.
        szTip = tooltip.Length > 127 ? tooltip[..127] : tooltip
    };

    private IntPtr OnMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == CallbackMessage)
        {
            // The low word of lParam is the mouse message that happened on the icon.
            switch ((int)(lParam.ToInt64() & 0xFFFF))
            {
                case WM_LBUTTONUP:
                    _click?.Invoke();
                    break;
                case WM_RBUTTONUP:
                    // The position comes from GetCursorPos at the time the message is handled; if
                    // that call fails, no menu handler is called.
                    if (GetCursorPos(out var point))
                    {
                        _menu?.Invoke(point.X, point.Y);
                    }

                    break;
            }

            return IntPtr.Zero;
        }

        // Every message other than the icon callback gets the default window behaviour.
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order and types follow the native structure one to one, and cbSize is filled from
    /// Marshal.SizeOf so the native side can tell which layout it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// szTip's 128 characters set the 127-plus-terminator limit that NewData applies. The later
    /// fields are unused here but keep the structure at its full size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconFromResourceEx(byte[] bits, uint size, bool icon, uint version, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
