/*
 * Covers the media-player view model, fed by the harness's fake media service, and the local HTTP
 * bridge server, which hands out delete tokens and applies community wallpapers. The player tests
 * publish a track, let the dispatcher run, and compare the formatted fields and the recorded
 * control calls. The bridge test uploads items to the wallpaper backend double and starts the
 * server over the settings view model. It then checks the status code of each route and the status
 * text that results.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Uptime.Core;
using Uptime.Infrastructure;
using Uptime.Presentation.Services;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class SpotifyTests
{
    [AvaloniaFact]
    public void A_track_from_the_media_service_fills_the_player()
    {
        using var h = new AppHarness();
        var spotify = h.Build().Spotify!;
        Assert.Equal((false, "Nessuna riproduzione"), (spotify.HasTrack, spotify.Title));
        // The position as the track first sets it: the one-second timer may tick before the asserts.
        (string Text, double Value)? position = null;
        spotify.PropertyChanged += (_, e) =>
        {
            // The ??= keeps only the first change, so the values recorded are the ones the
            // published track set, not those from a later timer tick.
            if (e.PropertyName == nameof(spotify.PositionText)) position ??= (spotify.PositionText, spotify.ProgressValue);
        };

        h.Media.Publish(new MediaTrackInfo(true, "Song", "Band", "Album", true, "Spotify.exe", TestImages.Png,
            TimeSpan.FromSeconds(75), TimeSpan.FromSeconds(3725), IsLooping: true));
        // The track is delivered through the dispatcher, so pending jobs must run before the
        // player fields are read.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal((true, "Song", "Band", "Album", true, true), (spotify.HasTrack, spotify.Title, spotify.Artist, spotify.Album, spotify.IsPlaying, spotify.IsLooping));
        // 75 seconds is shown as 1:15, and 3725 seconds as 62:05, because minutes above 59 are not
        // folded into hours.
        Assert.Equal(("1:15", 75d, "62:05", 3725d), (position?.Text, position?.Value, spotify.DurationText, spotify.ProgressMax));
        Assert.NotNull(spotify.CoverImage);
    }

    [AvaloniaFact]
    public async Task Each_control_calls_the_media_service()
    {
        using var h = new AppHarness();
        // Publishing before Build means the view model starts with a track playing at 5 s of 3
        // min.
        h.Media.Publish(new MediaTrackInfo(true, "Song", "Band", "", false, "Spotify.exe", null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(3)));
        var spotify = h.Build().Spotify!;

        await spotify.TogglePlayPauseCommand.ExecuteAsync(null);
        await spotify.SkipNextCommand.ExecuteAsync(null);
        await spotify.SkipPreviousCommand.ExecuteAsync(null);
        // From 5 s, seeking back by 10 clamps to 0:00, and seeking forward from there gives 0:10.
        await spotify.SeekBackward10Command.ExecuteAsync(null);
        Assert.Equal("0:00", spotify.PositionText);
        await spotify.SeekForward10Command.ExecuteAsync(null);
        Assert.Equal("0:10", spotify.PositionText);
        await spotify.ToggleLoopCommand.ExecuteAsync(null);

        // Each command records exactly one call in order, and the seek calls carry their signed
        // number of seconds.
        Assert.Equal(new[] { "playpause", "next", "previous", "seek -10", "seek 10", "loop" }, h.Media.Calls);
    }
}

public class BridgeServerTests
{
    private static readonly HttpClient Http = new();

    [AvaloniaFact]
    public async Task The_local_bridge_serves_tokens_applies_wallpapers_and_refuses_the_rest()
    {
        WallpaperStub.Configure();
        var backend = new SupabaseWallpaperService();
        using var h = new AppHarness();
        var vm = h.Build(backend);
        var item = await backend.UploadWallpaperAsync(TestImages.Write("bridge.png"), "Bridge", "Windows Team", "1x1", "tag");
        // The gallery's start-up load would clear the status after the apply: let it be done first.
        await vm.Settings.RefreshCommunityWallpapersCommand.ExecuteAsync(null);
        await AppHarness.Until(() => !vm.Settings.IsCommunityBusy);
        // The server works on the same backend and settings view model as the app, and disposing
        // it at the end stops it listening.
        using var server = new LocalWallpaperBridgeServer(backend, vm.Settings);
        server.Start();

        using var tokensResponse = await Http.GetAsync("http://127.0.0.1:47621/tokens");
        var tokens = JsonSerializer.Deserialize<Dictionary<string, string>>(await tokensResponse.Content.ReadAsStringAsync())!;
        // The tokens route returns the delete tokens saved locally at upload, keyed by item id.
        Assert.Equal(SupabaseWallpaperService.GetSavedDeleteTokens()[item.Id], tokens[item.Id]);
        // Browsers let only the community website read them.
        Assert.Equal("https://wallpapers.example", Assert.Single(tokensResponse.Headers.GetValues("Access-Control-Allow-Origin")));

        // Posts a JSON body with the uploaded item's id and author, plus the image URL to apply,
        // and returns only the status code.
        async Task<HttpStatusCode> Apply(string imageUrl)
        {
            var body = JsonSerializer.Serialize(new { id = item.Id, author = item.Author, imageUrl });
            using var response = await Http.PostAsync("http://127.0.0.1:47621/apply", new StringContent(body, Encoding.UTF8, "application/json"));
            return response.StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Apply(item.ImageUrl));
        // The apply finishes after the HTTP reply has been sent, so the test waits for the
        // background image before it checks the status.
        await AppHarness.Until(() => vm.Settings.HasCustomBackgroundImage);
        Assert.Equal("Applicato lo sfondo di Windows Team", vm.Settings.CommunityStatus);

        // An image that does not decode is answered as a failure, not as applied.
        var broken = Path.Combine(TestEnvironment.Root, "broken.png");
        File.WriteAllText(broken, "not an image");
        var brokenItem = await backend.UploadWallpaperAsync(broken, "Broken", "Windows Team", "1x1", "tag");
        // Text saved under an image name is uploaded as an item, so the failure comes from
        // decoding, and the status shows the gallery error.
        Assert.Equal(HttpStatusCode.InternalServerError, await Apply(brokenItem.ImageUrl));
        Assert.Equal("Errore della galleria: Community Wallpaper", vm.Settings.CommunityStatus);

        // A file-scheme URL and a string that is not a URL are both rejected with 400 before any
        // download is tried.
        Assert.Equal(HttpStatusCode.BadRequest, await Apply("file:///etc/passwd"));
        Assert.Equal(HttpStatusCode.BadRequest, await Apply("not a url"));
        using var unknown = await Http.GetAsync("http://127.0.0.1:47621/other");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
