using System;
using System.Linq;
using Avalonia;
using Uptime.Infrastructure;

namespace Uptime.Presentation;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The Run entry that WindowsWorkspaceRestoreService leaves at a restart starts the app
        // with this argument; the saved workspace is reopened before the app itself comes up.
        if (args.Contains("--restore-workspace"))
        {
            new WindowsWorkspaceRestoreService().RestoreWorkspaceIfPending();
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
