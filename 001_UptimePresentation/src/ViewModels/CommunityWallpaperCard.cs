using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http;
using Uptime.Core;

namespace Uptime.Presentation.ViewModels;

/// <summary>
/// Lightweight card view-model for a single community wallpaper, with an
/// asynchronously-loaded (and cached) thumbnail.
/// </summary>
public sealed partial class CommunityWallpaperCard : ObservableObject
{
    private static readonly HttpClient ThumbnailHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Bound the expensive part of thumbnail loading. A user can have hundreds of
    // cached cards; capping BOTH downloads and decoding/cache I/O keeps quick
    // search/category switches responsive while preserving local thumbnails.
    private static readonly SemaphoreSlim DownloadGate = new(8, 8);
    private static readonly SemaphoreSlim DecodeGate = new(4, 4);

    /// <summary>Local thumbnail cache so re-opening the gallery is instant.</summary>
    private static readonly string ThumbnailCacheRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WallpaperBed", "thumbnails");

    // Icon bitmaps shared across all cards, each decoded once on first use.
    private static readonly Lazy<Bitmap?> RedditIconBitmap = new(() => LoadBundledIcon("avares://Uptime.Presentation/Assets/Icons/reddit.png"));
    private static readonly Lazy<Bitmap?> WindowsIconBitmap = new(() => LoadBundledIcon("avares://Uptime.Presentation/Assets/Icons/windows.png"));

    private static Bitmap? LoadBundledIcon(string uriString)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(uriString));
            return new Bitmap(stream);
        }
        catch
        {
            // A missing or undecodable asset gives null, so no icon is shown, and Lazy keeps that
            // null for later calls.
            return null;
        }
    }

    public CommunityWallpaperCard(CommunityWallpaperItem item, Bitmap? cachedThumbnail = null)
    {
        Item = item;
        Thumbnail = cachedThumbnail;
    }

    public CommunityWallpaperItem Item { get; }

    public string Title => Item.Title;

    public string Author => Item.Author;

    public string Resolution => Item.Resolution;

    /// <summary>The shared small role icon for Reddit/Windows authors, or null for anyone else (no icon rendered).</summary>
    public Bitmap? RoleIcon
    {
        get
        {
            // Collapses any whitespace run to one space, trims and lowercases, e.g. "  Windows
            // Team " becomes "windows team".
            var normalized = string.Join(' ', (Author ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
            return normalized switch
            {
                "reddit" => RedditIconBitmap.Value,
                "windows" or "windows team" => WindowsIconBitmap.Value,
                _ => null,
            };
        }
    }

    public bool HasRoleIcon => RoleIcon is not null;

    public string RoleTooltip
    {
        get
        {
            // Uses the same normalization as RoleIcon so the tooltip and the icon always agree.
            var normalized = string.Join(' ', (Author ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
            return normalized switch
            {
                "reddit" => "Reddit",
                "windows" or "windows team" => "Windows",
                _ => string.Empty,
            };
        }
    }

    [ObservableProperty]
    public partial Bitmap? Thumbnail { get; set; }

    private static string CachePathFor(string id)
    {
        // Keeps only letters, digits, '-' and '_', e.g. "ab/12.c" becomes "ab12c".
        var safeName = new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (string.IsNullOrEmpty(safeName))
        {
            safeName = Math.Abs(id.GetHashCode()).ToString();
        }

        return Path.Combine(ThumbnailCacheRoot, safeName + ".jpg");
    }

    public async Task LoadThumbnailAsync()
    {
        // Nothing is loaded for a card that already has a thumbnail or has no image URL.
        if (Thumbnail is not null || string.IsNullOrWhiteSpace(Item.ImageUrl))
        {
            return;
        }

        var cachePath = CachePathFor(Item.Id);

        // A cache hit is decoded under the decode gate only, so reopening never waits on download
        // slots; if decoding throws, the gate is released and the item is downloaded again.
        if (File.Exists(cachePath))
        {
            await DecodeGate.WaitAsync();
            try
            {
                // Re-checked after each gate wait because another call for this card may have set
                // the thumbnail while this one was queued.
                if (Thumbnail is not null)
                {
                    return;
                }

                var cached = await Task.Run(() =>
                {
                    using var fs = File.OpenRead(cachePath);
                    return new Bitmap(fs);
                });
                Thumbnail = cached;
                return;
            }
            catch
            {
                // Corrupt cache entry — fall through to re-download below.
            }
            finally
            {
                DecodeGate.Release();
            }
        }

        // Copy out the remote source (cheap), then release the download gate
        // promptly. The expensive decode/filesystem work happens below, where
        // its own SEPARATE, also-limited gate bounds CPU + memory — so
        // download gate (8) and decode gate (4) never contend with each other
        // as the same shared finite resource.
        byte[]? remoteBytes;
        await DownloadGate.WaitAsync();
        try
        {
            if (Thumbnail is not null)
            {
                return;
            }

            remoteBytes = await ThumbnailHttp.GetByteArrayAsync(Item.ImageUrl);
        }
        catch
        {
            // A failed or timed-out download leaves Thumbnail null, so a later call tries again.
            return;
        }
        finally
        {
            DownloadGate.Release();
        }

        await DecodeGate.WaitAsync();
        try
        {
            if (Thumbnail is not null)
            {
                return;
            }

            var bitmap = await Task.Run(() =>
            {
                using var source = new MemoryStream(remoteBytes);
                // Decodes straight to a width of 488 pixels with the aspect ratio kept, so
                // full-size images never sit in memory as thumbnails.
                var decoded = Bitmap.DecodeToWidth(source, 488, BitmapInterpolationMode.HighQuality);

                // Persist a thumbnail-sized copy so reopening the gallery is instant.
                try
                {
                    Directory.CreateDirectory(ThumbnailCacheRoot);
                    // Saving to a ".tmp" file and then moving it means cachePath only ever holds a
                    // fully written file; an interrupted save leaves just the ".tmp" behind.
                    var tmpPath = cachePath + ".tmp";
                    decoded.Save(tmpPath);
                    File.Move(tmpPath, cachePath, overwrite: true);
                }
                catch
                {
                    // Cache write is best-effort.
                }

                return decoded;
            });
            Thumbnail = bitmap;
        }
        catch
        {
            // Thumbnail failure must never break the list itself.
        }
        finally
        {
            DecodeGate.Release();
        }
    }
}
