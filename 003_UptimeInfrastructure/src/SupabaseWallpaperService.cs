/*
 * Lists, uploads, downloads and deletes community wallpapers through a Supabase project's REST and
 * storage endpoints. Every request that carries the key is built by Request, which throws
 * InvalidOperationException before sending anything when either setting is blank, and adds the key
 * both as apikey and as a Bearer token. An upload stores the image first, then inserts its row and
 * saves the row's random delete token to a JSON file in the app's data folder. A delete succeeds
 * only with that token and then drops it from the file. That file is read and rewritten under one
 * static lock, and one static HttpClient serves all instances.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Uptime.Core;

namespace Uptime.Infrastructure;

/// <summary>
/// The community wallpaper gallery on a Supabase project: rows in the "wallpapers" table through
/// the REST API, image files in the public "wallpapers" storage bucket, and the
/// increment_downloads function for the download counter. The project's address and key come
/// from the UPTIME_SUPABASE_URL and UPTIME_SUPABASE_KEY settings.
/// </summary>
public sealed class SupabaseWallpaperService : ICommunityWallpaperService
{
    private const string Table = "wallpapers";
    private const string Bucket = "wallpapers";
    private const string Columns = "id,title,author,resolution,theme_tag,image_url,downloads,created_at";
    private const string TokensFileName = "wallpaper-delete-tokens.json";

    /// <summary>
    /// One client shared by all instances; a request, including a whole image transfer, that takes
    /// longer than 60 seconds is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly object TokensGate = new();

    private readonly string? _baseUrl;
    private readonly string? _key;

    public SupabaseWallpaperService()
    {
        // Trailing slashes are trimmed so the joins in Request and ImageUrl produce a single
        // slash. An unset variable leaves null, which makes IsConfigured false.
        _baseUrl = Environment.GetEnvironmentVariable("UPTIME_SUPABASE_URL")?.Trim().TrimEnd('/');
        _key = Environment.GetEnvironmentVariable("UPTIME_SUPABASE_KEY")?.Trim();
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl) && !string.IsNullOrWhiteSpace(_key);

    private static string TokensPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        UptimePaths.Folder,
        TokensFileName);

    public async Task<IReadOnlyList<CommunityWallpaperItem>> GetWallpapersAsync(CancellationToken cancellationToken = default)
    {
        // Newest first by created_at. The select list leaves out delete_token, so listed rows
        // never carry it.
        using var request = Request(HttpMethod.Get, $"rest/v1/{Table}?select={Columns}&order=created_at.desc");
        using var response = await Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A null JSON body counts as no wallpapers.
        var rows = await response.Content.ReadFromJsonAsync<List<Row>>(cancellationToken) ?? [];
        return rows.Select(r => r.ToItem()).ToList();
    }

    /// <summary>
    /// Stores the file under a fresh name, then inserts its row with a random delete token. Only
    /// this machine keeps the token, so only it can delete the wallpaper later.
    /// </summary>
    public async Task<CommunityWallpaperItem> UploadWallpaperAsync(
        string filePath,
        string title,
        string author,
        string resolution,
        string themeTag,
        CancellationToken cancellationToken = default)
    {
        // The extension is lowercased for both the object name and the content type below, so .PNG
        // still maps to image/png.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // A fresh 32-hex-character GUID name means two uploads with the same file name do not
        // share an object name.
        var objectName = Guid.NewGuid().ToString("N") + extension;
        using (var upload = Request(HttpMethod.Post, $"storage/v1/object/{Bucket}/{objectName}"))
        {
            upload.Content = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, cancellationToken));
            // Any extension not listed, including .jpg, .jpeg or none, is sent as image/jpeg.
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue(extension switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                _ => "image/jpeg",
            });
            using var uploaded = await Http.SendAsync(upload, cancellationToken);
            uploaded.EnsureSuccessStatusCode();
        }

        // 16 random bytes give a 32-character uppercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var insert = Request(HttpMethod.Post, $"rest/v1/{Table}");
        // return=representation makes the server send the inserted row back, carrying the id it
        // was given along with the other stored values.
        insert.Headers.Add("Prefer", "return=representation");
        insert.Content = JsonContent.Create(new[]
        {
            new Row
            {
                Title = title,
                Author = author,
                Resolution = resolution,
                ThemeTag = themeTag,
                ImageUrl = $"{_baseUrl}/storage/v1/object/public/{Bucket}/{objectName}",
                DeleteToken = token,
            }
        });
        using var response = await Http.SendAsync(insert, cancellationToken);
        response.EnsureSuccessStatusCode();
        var rows = await response.Content.ReadFromJsonAsync<List<Row>>(cancellationToken);
        // An empty reply is an error, since the token could not be tied to an id.
        var item = (rows?.FirstOrDefault() ?? throw new InvalidOperationException("The wallpaper row was not returned.")).ToItem();
        // The token is saved only once the row exists, keyed by the id the server returned.
        UpdateTokens(tokens => tokens[item.Id] = token);
        return item;
    }

    /// <summary>
    /// Any http(s) image URL can be fetched; the project's key is only sent to the project.
    /// </summary>
    public async Task<string> DownloadWallpaperToTempAsync(
        CommunityWallpaperItem item,
        bool countDownload = true,
        CancellationToken cancellationToken = default)
    {
        // The image is fetched and written before the counter call, so a failing count throws
        // while the file is already on disk.
        var bytes = await Http.GetByteArrayAsync(item.ImageUrl, cancellationToken);
        // The extension comes from the URL path without its query string; when there is none, .jpg
        // is used.
        var extension = Path.GetExtension(new Uri(item.ImageUrl).AbsolutePath);
        // Only letters, digits, - and _ are kept, so the id cannot add path parts: an id of
        // a1/../b gives the name uptime-wallpaper-a1b. The same id always maps to the same temp
        // file, which a repeat download overwrites.
        var safeId = new string(item.Id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        var path = Path.Combine(Path.GetTempPath(), $"uptime-wallpaper-{safeId}{(string.IsNullOrEmpty(extension) ? ".jpg" : extension)}");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);

        if (countDownload)
        {
            using var count = Request(HttpMethod.Post, "rest/v1/rpc/increment_downloads");
            // The database function receives the id as its wallpaper_id argument.
            count.Content = JsonContent.Create(new Dictionary<string, string> { ["wallpaper_id"] = item.Id });
            using var counted = await Http.SendAsync(count, cancellationToken);
            counted.EnsureSuccessStatusCode();
        }

        return path;
    }

    /// <summary>
    /// The row goes only when both the id and its token match; a wrong token deletes nothing and
    /// gives false.
    /// </summary>
    public async Task<bool> DeleteWallpaperAsync(string wallpaperId, string token, CancellationToken cancellationToken = default)
    {
        // Both values are URI-escaped and matched with eq filters, so a row that matches only one
        // of them is not deleted.
        using var request = Request(HttpMethod.Delete,
            $"rest/v1/{Table}?id=eq.{Uri.EscapeDataString(wallpaperId)}&delete_token=eq.{Uri.EscapeDataString(token)}");
        // Because the deleted rows are returned, an empty list shows that nothing matched; that
        // gives false and leaves the saved tokens untouched.
        request.Headers.Add("Prefer", "return=representation");
        using var response = await Http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var deleted = await response.Content.ReadFromJsonAsync<List<Row>>(cancellationToken);
        if (deleted is not { Count: > 0 })
        {
            return false;
        }

        UpdateTokens(tokens => tokens.Remove(wallpaperId));
        return true;
    }

    /// <summary>
    /// The delete tokens of the wallpapers this machine uploaded, by wallpaper id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetSavedDeleteTokens()
    {
        lock (TokensGate)
        {
            // Each call reads the file afresh and returns a new dictionary, so later changes do
            // not show through it.
            return ReadTokens();
        }
    }

    private static Dictionary<string, string> ReadTokens()
    {
        try
        {
            return File.Exists(TokensPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(TokensPath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or invalid file counts as no tokens, and the next UpdateTokens
            // then writes only the changed set over it.
            return new();
        }
    }

    private static void UpdateTokens(Action<Dictionary<string, string>> change)
    {
        // Read, change and write happen under one lock, so two updates in this process cannot drop
        // each other's entry.
        lock (TokensGate)
        {
            var tokens = ReadTokens();
            change(tokens);
            Directory.CreateDirectory(Path.GetDirectoryName(TokensPath)!);
            File.WriteAllText(TokensPath, JsonSerializer.Serialize(tokens));
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string relativeUrl)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException("The community wallpaper service is not configured.");
        }

        var request = new HttpRequestMessage(method, $"{_baseUrl}/{relativeUrl}");
        request.Headers.Add("apikey", _key);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        return request;
    }

    private sealed class Row
    {
        /// <summary>
        /// Id and DeleteToken are left out when null, and Downloads and CreatedAt when at their
        /// defaults, so the insert body carries only the fields UploadWallpaperAsync sets.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Id { get; set; }

        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("author")] public string Author { get; set; } = "";
        [JsonPropertyName("resolution")] public string Resolution { get; set; } = "";
        [JsonPropertyName("theme_tag")] public string ThemeTag { get; set; } = "";
        [JsonPropertyName("image_url")] public string ImageUrl { get; set; } = "";

        [JsonPropertyName("downloads")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Downloads { get; set; }

        [JsonPropertyName("created_at")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public DateTimeOffset CreatedAt { get; set; }

        [JsonPropertyName("delete_token")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DeleteToken { get; set; }

        /// <summary>
        /// A missing id becomes an empty string.
        /// </summary>
        public CommunityWallpaperItem ToItem() =>
            new(Id ?? "", Title, Author, Resolution, ThemeTag, ImageUrl, Downloads, CreatedAt);
    }
}
