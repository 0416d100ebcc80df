namespace Uptime.Core;

/// <summary>
/// Names of the app's data folder (under LocalApplicationData) and the files it keeps there.
/// </summary>
public static class UptimePaths
{
    public const string Folder = "UptimeMac";
    public const string SettingsFile = "settings.json";
    public const string LiveStateFile = "live-state.json";
    public const string RainmeterIniFile = "live-state.ini";
    public const string LogFile = "uptime.log";
}
