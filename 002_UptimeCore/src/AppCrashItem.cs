namespace Uptime.Core;

/// <summary>
/// Value equality compares all four fields, so identical reports compare equal.
/// </summary>
public sealed record AppCrashItem(
    DateTime Time,
    string AppName,
    string Kind,
    string ModuleName
);

/// <summary>
/// The kinds of app termination that <see cref="AppCrashItem.Kind"/> holds.
/// </summary>
public static class AppCrashKind
{
    public const string Crash = "Crash";
    public const string Hang = "Hang";
}
