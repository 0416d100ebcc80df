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
