/*
 * Immutable record holding one community wallpaper's metadata and download count.
 */
namespace Uptime.Core;

public sealed record CommunityWallpaperItem(
    string Id,
    string Title,
    string Author,
    string Resolution,
    string ThemeTag,
    string ImageUrl,
    int Downloads,
    DateTimeOffset CreatedAt);
