namespace Uptime.Presentation.ViewModels;

/// <summary>
/// String-table keys of the Settings and Wallpapers pages' status lines (Format keys note their
/// arguments).
/// </summary>
public static class LangKeys
{
    public const string SkinCreated = "settings.bridge.skinCreated";
    public const string SkinCreationFailed = "settings.bridge.skinFailed";
    public const string CommunityNotConfigured = "settings.wallpapers.notConfigured";
    public const string CommunityEmpty = "settings.wallpapers.empty";
    /// <summary>{0} the error message.</summary>
    public const string CommunityFailedFormat = "settings.wallpapers.failed";
    public const string CommunityNoWallpaper = "settings.wallpapers.noWallpaper";
    public const string CommunityPublishing = "settings.wallpapers.publishing";
    public const string CommunityPublished = "settings.wallpapers.published";
    /// <summary>{0} the author; the local bridge server reports an apply with the same key.</summary>
    public const string CommunityApplied = "Community_AppliedBy";
    public const string BugReportValidation = "settings.bugReport.validation";
    public const string BugReportSending = "settings.bugReport.sending";
    public const string BugReportSent = "settings.bugReport.sent";
    public const string BugReportRateLimited = "settings.bugReport.rateLimited";
    /// <summary>{0} the reason.</summary>
    public const string BugReportFailed = "settings.bugReport.failed";
}
