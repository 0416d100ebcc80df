/*
 * Contract exposing the current track, a track-change event and async playback controls.
 */
namespace Uptime.Core;

public interface ISpotifyMediaService
{
    event Action<MediaTrackInfo> TrackChanged;
    MediaTrackInfo CurrentTrack { get; }

    Task TogglePlayPauseAsync();
    Task SkipNextAsync();
    Task SkipPreviousAsync();
    Task SeekBySecondsAsync(int seconds);
    Task ToggleLoopAsync();
}
