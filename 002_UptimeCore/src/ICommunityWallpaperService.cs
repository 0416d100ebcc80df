/*
 * Contract for listing, uploading, downloading and deleting shared wallpapers through async,
 * cancellable calls.
 */
namespace Uptime.Core;

public interface ICommunityWallpaperService
{
    bool IsConfigured { get; }
    Task<IReadOnlyList<CommunityWallpaperItem>> GetWallpapersAsync(CancellationToken cancellationToken = default);
    Task<CommunityWallpaperItem> UploadWallpaperAsync(
        string filePath,
        string title,
        string author,
        string resolution,
        string themeTag,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// countDownload defaults to true, so callers pass false to avoid counting a download.
    /// </summary>
    Task<string> DownloadWallpaperToTempAsync(
        CommunityWallpaperItem item,
        bool countDownload = true,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion takes a wallpaper id plus a token and returns a bool.
    /// </summary>
    Task<bool> DeleteWallpaperAsync(string wallpaperId, string token, CancellationToken cancellationToken = default);
}
