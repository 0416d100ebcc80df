/*
 * Runs a small HTTP server on the loopback address so that a page in the browser can read the
 * saved delete tokens and ask the running app to apply a community wallpaper. Start registers the
 * prefix and starts a background accept loop, and each accepted request is handled on its own
 * task. The handler answers preflight OPTIONS with 204, GET /tokens with a JSON list, and POST
 * /apply by downloading the image and setting it as the background on the UI thread; anything else
 * gets 404. Dispose cancels the shared token source, which aborts in-flight downloads, and then
 * stops the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Services;

public sealed class LocalWallpaperBridgeServer : IDisposable
{
    /// <summary>
    /// The prefix is bound to the loopback address, so only requests sent to that address on this
    /// machine match it.
    /// </summary>
    private const string Prefix = "http://127.0.0.1:47621/";
    // The community website (Settings → Open the website) is the only page a browser lets read the
    // answers, so no other site can read the saved delete tokens.
    private const string WebsiteOrigin = "https://wallpapers.example";

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Shared by the accept loop and every download, so one Cancel in Dispose reaches both.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly ICommunityWallpaperService _wallpaperService;
    private readonly SettingsViewModel _settings;

    public LocalWallpaperBridgeServer(
        ICommunityWallpaperService wallpaperService,
        SettingsViewModel settings)
    {
        _wallpaperService = wallpaperService;
        _settings = settings;
    }

    /// <summary>
    /// Failures such as a port already in use are only logged, so the app keeps running without the
    /// bridge.
    /// </summary>
    public void Start()
    {
        try
        {
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            // The loop runs on the thread pool, so Start returns as soon as the listener is up.
            _ = Task.Run(ListenLoopAsync);
        }
        catch (Exception ex)
        {
            Log.Write("BRIDGE", "Start", ex);
        }
    }

    private async Task ListenLoopAsync()
    {
        while (!_cts.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                // GetContextAsync throws once Dispose stops or closes the listener, and that ends
                // the loop; any other failure here also ends it, and nothing restarts it.
                break;
            }

            // Each request runs on its own task so that a slow download does not hold up accepting
            // the next request.
            _ = Task.Run(() => HandleRequestAsync(ctx));
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext ctx)
    {
        var request  = ctx.Request;
        var response = ctx.Response;

        // The headers are set before any branch, so every answer carries them, including 204, 400,
        // 404 and 500.
        SetCorsHeaders(response);

        try
        {
            if (request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 204;
                response.Close();
                return;
            }

            if (request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                request.Url?.AbsolutePath.TrimEnd('/') == "/tokens")
            {
                var tokens = Uptime.Infrastructure.SupabaseWallpaperService.GetSavedDeleteTokens();
                var json = JsonSerializer.Serialize(tokens);
                var bytes = Encoding.UTF8.GetBytes(json);
                response.StatusCode = 200;
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(bytes);
                response.Close();
                return;
            }

            if (request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                request.Url?.AbsolutePath.TrimEnd('/') == "/apply")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();

                // Matching ignores case, so "imageUrl" and "ImageUrl" both bind; malformed JSON
                // throws and ends in the catch below with 500 rather than 400.
                var payload = JsonSerializer.Deserialize<ApplyPayload>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A body of "null", a blank or relative URL, or any scheme other than http or
                // https, such as file, gets 400.
                if (payload == null || string.IsNullOrWhiteSpace(payload.ImageUrl) ||
                    !Uri.TryCreate(payload.ImageUrl, UriKind.Absolute, out var imageUri) ||
                    (imageUri.Scheme != Uri.UriSchemeHttps && imageUri.Scheme != Uri.UriSchemeHttp))
                {
                    response.StatusCode = 400;
                    response.Close();
                    return;
                }

                // Missing fields get defaults; a blank Id becomes a new GUID in 32 hex digits
                // without dashes.
                var item = new CommunityWallpaperItem(
                    Id:         string.IsNullOrWhiteSpace(payload.Id) ? Guid.NewGuid().ToString("N") : payload.Id,
                    Title:      payload.Title      ?? "Community Wallpaper",
                    Author:     payload.Author     ?? "anonymous",
                    Resolution: payload.Resolution ?? "Unknown",
                    ThemeTag:   payload.ThemeTag   ?? "uptime.desktop.wallpaper",
                    ImageUrl:   payload.ImageUrl,
                    Downloads:  payload.Downloads,
                    CreatedAt:  DateTimeOffset.UtcNow);

                // If Dispose cancels the shared token while this runs, the exception lands in the
                // catch below.
                var localPath = await _wallpaperService.DownloadWallpaperToTempAsync(
                    item, countDownload: false, _cts.Token);

                // The settings view model is changed on the UI thread, and the success flag is
                // carried back to this task.
                var applied = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var ok = _settings.SetCustomBackground(localPath);
                    _settings.CommunityStatus = ok
                        ? Localizer.Instance.Format(LangKeys.CommunityApplied, item.Author)
                        : Localizer.Instance.Format(LangKeys.CommunityFailedFormat, item.Title);
                    return ok;
                });

                // The body is {"ok":true} with 200 or {"ok":false} with 500.
                var okBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = applied }));
                response.StatusCode = applied ? 200 : 500;
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(okBytes);
                response.Close();
                return;
            }

            response.StatusCode = 404;
            response.Close();
        }
        catch (Exception ex)
        {
            Log.Write("BRIDGE", "Handle", ex);
            // Setting the status or closing can throw once the response is already closed; the
            // inner catch keeps the handler task from faulting.
            try { response.StatusCode = 500; response.Close(); } catch { }
        }
    }

    private static void SetCorsHeaders(HttpListenerResponse resp)
    {
        resp.Headers["Access-Control-Allow-Origin"]  = WebsiteOrigin;
        resp.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        resp.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        // Lets the browser cache the preflight answer for 86400 seconds, one day.
        resp.Headers["Access-Control-Max-Age"]       = "86400";
    }

    public void Dispose()
    {
        // Cancel comes first so the loop condition and any download see it before the listener
        // goes away.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        try { _listener.Close(); } catch { }
        _cts.Dispose();
    }

    /// <summary>
    /// Mirrors the POST body: absent strings stay null and take the defaults above, and absent
    /// Downloads stays 0.
    /// </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = true)]
    private sealed class ApplyPayload
    {
        public string? Id         { get; set; }
        public string? Title      { get; set; }
        public string? Author     { get; set; }
        public string? Resolution { get; set; }
        public string? ThemeTag   { get; set; }
        public string? ImageUrl   { get; set; }
        public int     Downloads  { get; set; }
    }
}
