using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Media;
using Uptime.Presentation;

[assembly: AvaloniaTestApplication(typeof(Uptime.Tests.Support.TestApp))]

namespace Uptime.Tests.Support;

/// <summary>
/// The program's own App on the headless platform, with a log sink that keeps every binding
/// warning or error so a test can fail on them, and a list of the open windows.
/// </summary>
public static class TestApp
{
    public static List<string> BindingErrors { get; } = new();

    /// <summary>Every window opened and not yet closed.</summary>
    public static List<Window> OpenWindows { get; } = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        Logger.Sink = new BindingErrorSink();
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Add((Window)s!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Remove((Window)s!));
        // Skia draws as in the program, with the Inter font Program.BuildAvaloniaApp adds. The
        // headless platform has no system fonts, so Inter stands in as the default family that
        // a missing font falls back to.
        return AppBuilder.Configure<Uptime.Presentation.App>()
            .UseSkia()
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    private sealed class BindingErrorSink : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area))
            {
                lock (BindingErrors)
                {
                    BindingErrors.Add($"{source}: {messageTemplate} {string.Join(" | ", propertyValues)}");
                }
            }
        }
    }
}
