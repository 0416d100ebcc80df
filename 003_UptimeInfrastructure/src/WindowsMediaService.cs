/*
 * Follows the matching music app's media session through Windows system media transport controls
 * and turns its state into MediaTrackInfo snapshots. The constructor starts initialization without
 * awaiting it. Once the session manager is obtained, its events trigger RefreshAsync, which picks
 * a matching session under a one-slot lock, moves the three session handlers onto it and calls
 * UpdateTrackAsync. Session events then call UpdateTrackAsync directly, which sets CurrentTrack
 * and raises TrackChanged with a full, idle or empty track. The control methods act on the last
 * chosen session, and Dispose unhooks every handler and stops later refreshes.
 */
using Uptime.Core;
using Windows.Media;
using Windows.Media.Control;

namespace Uptime.Infrastructure;

/// <summary>
/// Reads track metadata from the matching music app session via Windows SMTC (CSWinRT projection).
/// </summary>
public sealed class WindowsMediaService : ISpotifyMediaService, IDisposable
{
    /// <summary>
    /// One slot, so only one RefreshAsync picks and rewires a session at a time; manager events can
    /// fire back to back and would otherwise race on _session and its handler subscriptions.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Null until InitializeAsync succeeds; RefreshAsync returns early while it is null, and
    /// Dispose clears it again.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// The session whose three change events are currently hooked; RefreshAsync and Dispose unhook
    /// the old one before replacing or clearing it.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// Set first in Dispose, so a refresh started by a late manager event returns before it reaches
    /// the disposed lock.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Backing delegate for TrackChanged; UpdateTrackAsync invokes it null-conditionally, so having
    /// no subscribers is fine.
    /// </summary>
    private Action<MediaTrackInfo>? _trackChanged;

    public event Action<MediaTrackInfo>? TrackChanged
    {
        add => _trackChanged += value;
        remove => _trackChanged -= value;
    }

    /// <summary>
    /// Starts as an empty, not-found track with zero position and duration, the same shape
    /// UpdateTrackAsync publishes when no session matches or reading fails.
    /// </summary>
    public MediaTrackInfo CurrentTrack { get; private set; } = new(
        false, string.Empty, string.Empty, string.Empty, false, string.Empty, null, default, default, false);

    /// <summary>
    /// Fire-and-forget, so the constructor returns before the manager exists; CurrentTrack stays
    /// empty and the controls do nothing until the first refresh finishes.
    /// </summary>
    public WindowsMediaService() => _ = InitializeAsync();

    private async Task InitializeAsync()
    {
        // Off Windows there are no transport controls, and touching WinRT there leaves a module
        // whose finalizer fails and ends the process.
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            // Awaited before any handler is attached, so manager events cannot arrive while
            // _manager is still null.
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            if (_manager is null)
                return;

            // Re-resolve on both events to coalesce against the freshest session set.
            _manager.CurrentSessionChanged += OnCurrentSessionChanged;
            _manager.SessionsChanged += OnSessionsChanged;
            // Initial pass, so a session that is already playing at startup is picked up without
            // waiting for a manager event.
            await RefreshAsync();
        }
        catch
        {
            // SMTC API not available (e.g. unpackaged Windows App SDK without transport controls).
        }
    }

    /// <summary>
    /// The task is discarded because RefreshAsync catches its own errors and releases the lock
    /// itself.
    /// </summary>
    private void OnCurrentSessionChanged(
        GlobalSystemMediaTransportControlsSessionManager sender,
        CurrentSessionChangedEventArgs args) =>
        _ = RefreshAsync();

    private void OnSessionsChanged(
        GlobalSystemMediaTransportControlsSessionManager sender,
        SessionsChangedEventArgs args) =>
        _ = RefreshAsync();

    /// <summary>
    /// Matches when the session's app user model id contains the shared needle, ignoring case; a
    /// null session or a blank id never matches.
    /// </summary>
    private static bool IsSpotifySession(GlobalSystemMediaTransportControlsSession? session)
    {
        if (session is null)
            return false;

        var appId = session.SourceAppUserModelId;
        if (string.IsNullOrWhiteSpace(appId))
            return false;

        return appId.Contains(SpotifyMediaDetector.SpotifyNeedle, StringComparison.OrdinalIgnoreCase);
    }

    private async Task RefreshAsync()
    {
        if (_disposed || _manager is null)
            return;

        await _refreshLock.WaitAsync();
        try
        {
            // Every matching session, kept in the order the manager returns them.
            var sessions = _manager.GetSessions()
                .Where(IsSpotifySession)
                .ToList();

            // Takes the first matching session that is Playing, else the first match at all; with
            // one paused and one playing match, the playing one wins even if it is listed second.
            var playingSpotify = sessions.FirstOrDefault(s =>
            {
                var info = s.GetPlaybackInfo();
                return info?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            }) ?? sessions.FirstOrDefault();

            // Fall back to the current session when it matches.
            if (playingSpotify is null)
            {
                // Reached only when no listed session matched.
                var current = _manager.GetCurrentSession();
                if (IsSpotifySession(current))
                    playingSpotify = current;
            }

            // Rewires only when a different object is chosen, so a refresh that finds the same
            // session adds no duplicate handlers; when nothing matches, _session becomes null and
            // no session stays hooked.
            if (!ReferenceEquals(_session, playingSpotify))
            {
                if (_session is not null)
                {
                    _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                    _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
                    _session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
                }

                _session = playingSpotify;

                if (_session is not null)
                {
                    _session.MediaPropertiesChanged += OnMediaPropertiesChanged;
                    _session.PlaybackInfoChanged += OnPlaybackInfoChanged;
                    _session.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
                }
            }

            // Runs even when the session is unchanged, so each manager event re-publishes the
            // current state; a null session publishes the empty track.
            await UpdateTrackAsync();
        }
        catch
        {
            // Ignore transient SMTC errors during session swaps.
        }
        finally
        {
            // In finally, so a failing SMTC call cannot leave the lock held and block every later
            // refresh.
            _refreshLock.Release();
        }
    }

    private void OnMediaPropertiesChanged(
        GlobalSystemMediaTransportControlsSession sender,
        MediaPropertiesChangedEventArgs args) =>
        _ = UpdateTrackAsync();

    private void OnPlaybackInfoChanged(
        GlobalSystemMediaTransportControlsSession sender,
        PlaybackInfoChangedEventArgs args) =>
        _ = UpdateTrackAsync();

    /// <summary>
    /// Position ticks arrive often, so reuseThumbnail skips re-reading artwork that is already
    /// cached for the same title and artist.
    /// </summary>
    private void OnTimelinePropertiesChanged(
        GlobalSystemMediaTransportControlsSession sender,
        TimelinePropertiesChangedEventArgs args) =>
        _ = UpdateTrackAsync(reuseThumbnail: true);

    private async Task UpdateTrackAsync(bool reuseThumbnail = false)
    {
        // Rechecks the match because this also runs from session events and control methods,
        // outside RefreshAsync.
        if (_session is null || !IsSpotifySession(_session))
        {
            var emptyTrack = new MediaTrackInfo(
                false, string.Empty, string.Empty, string.Empty, false, string.Empty, null, default, default, false);
            CurrentTrack = emptyTrack;
            _trackChanged?.Invoke(emptyTrack);
            return;
        }

        try
        {
            var props = await _session.TryGetMediaPropertiesAsync();
            var playback = _session.GetPlaybackInfo();
            var isPlaying = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

            // List and Track repeat both count as enabled; None or missing playback info gives
            // false.
            var repeatEnabled = playback?.AutoRepeatMode is
                MediaPlaybackAutoRepeatMode.List or
                MediaPlaybackAutoRepeatMode.Track;

            var timeline = _session.GetTimelineProperties();
            var position = timeline?.Position ?? TimeSpan.Zero;
            var duration = timeline?.EndTime ?? TimeSpan.Zero;
            // The timeline position is only as fresh as LastUpdatedTime, so while playing the
            // elapsed time since then is added: 60 s updated 5 s ago becomes 65 s, capped at the
            // duration when one is known.
            if (isPlaying &&
                timeline is not null &&
                timeline.LastUpdatedTime > DateTimeOffset.MinValue)
            {
                // Clamp stale timeline drift so the estimate stays bounded.
                var drift = DateTimeOffset.UtcNow - timeline.LastUpdatedTime.ToUniversalTime();
                // A negative drift or a drift of four hours or more is ignored, leaving the
                // reported position unchanged.
                if (drift > TimeSpan.Zero && drift < TimeSpan.FromHours(4))
                {
                    position += drift;
                    if (duration > TimeSpan.Zero && position > duration)
                        position = duration;
                }
            }

            // A session with no metadata, or with both title and artist blank, is published as not
            // found but still carries play state, app id, position and repeat.
            if (props is null || (string.IsNullOrWhiteSpace(props.Title) && string.IsNullOrWhiteSpace(props.Artist)))
            {
                var idleTrack = new MediaTrackInfo(
                    false, string.Empty, string.Empty, string.Empty,
                    isPlaying, _session.SourceAppUserModelId ?? string.Empty, null,
                    position, duration, repeatEnabled);
                CurrentTrack = idleTrack;
                _trackChanged?.Invoke(idleTrack);
                return;
            }

            // Reuse the cached artwork while the title and artist stay the same; a new track starts
            // with none.
            byte[]? thumbnailBytes = CurrentTrack.Title == (props.Title ?? string.Empty) &&
                                     CurrentTrack.Artist == (props.Artist ?? string.Empty)
                ? CurrentTrack.ThumbnailBytes
                : null;
            // Timeline events pass reuseThumbnail, so the artwork is not re-read on every position
            // tick. It is still read when nothing is cached yet.
            if (!reuseThumbnail || thumbnailBytes is null)
            {
                // A successful read replaces the cached bytes; when the track has no thumbnail,
                // bytes cached for the same title and artist are kept.
                if (props.Thumbnail is not null)
                {
                    try
                    {
                        // Copied fully into memory, so the published track holds plain bytes after
                        // the WinRT stream is disposed at the end of this block.
                        using var stream = await props.Thumbnail.OpenReadAsync();
                        using var reader = stream.AsStreamForRead();
                        using var memory = new MemoryStream();
                        await reader.CopyToAsync(memory);
                        thumbnailBytes = memory.ToArray();
                    }
                    catch
                    {
                        // Thumbnail streaming may fail for some track sources; keep what we have.
                    }
                }
            }

            var track = new MediaTrackInfo(
                true,
                props.Title ?? string.Empty,
                props.Artist ?? string.Empty,
                props.AlbumTitle ?? string.Empty,
                isPlaying,
                _session.SourceAppUserModelId ?? string.Empty,
                thumbnailBytes,
                position,
                duration,
                repeatEnabled);

            CurrentTrack = track;
            _trackChanged?.Invoke(track);
        }
        catch
        {
            // A failure while reading the session publishes the empty track instead of leaving a
            // stale one in place.
            var errorTrack = new MediaTrackInfo(
                false, string.Empty, string.Empty, string.Empty, false, string.Empty, null, default, default, false);
            CurrentTrack = errorTrack;
            _trackChanged?.Invoke(errorTrack);
        }
    }

    /// <summary>
    /// Like the other controls, this acts on the last chosen session, discards the returned bool
    /// and swallows failures, so callers never see an exception.
    /// </summary>
    public async Task TogglePlayPauseAsync()
    {
        if (_session is null)
            return;
        try
        {
            await _session.TryTogglePlayPauseAsync();
        }
        catch
        {
        }
    }

    public async Task SkipNextAsync()
    {
        if (_session is null)
            return;
        try
        {
            await _session.TrySkipNextAsync();
        }
        catch
        {
        }
    }

    public async Task SkipPreviousAsync()
    {
        if (_session is null)
            return;
        try
        {
            await _session.TrySkipPreviousAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A negative value seeks backward; the target is clamped between 0 and the duration.
    /// </summary>
    public async Task SeekBySecondsAsync(int seconds)
    {
        if (_session is null)
            return;
        try
        {
            var timeline = _session.GetTimelineProperties();
            var currentPosition = timeline?.Position ?? TimeSpan.Zero;

            var playback = _session.GetPlaybackInfo();
            var isPlaying = playback?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // Same drift correction as UpdateTrackAsync, without the cap here; the clamp below
            // bounds the result.
            if (isPlaying &&
                timeline is not null &&
                timeline.LastUpdatedTime > DateTimeOffset.MinValue)
            {
                var drift = DateTimeOffset.UtcNow - timeline.LastUpdatedTime.ToUniversalTime();
                if (drift > TimeSpan.Zero && drift < TimeSpan.FromHours(4))
                    currentPosition += drift;
            }

            // Without a timeline or its end time, one hour is the upper bound for the seek target.
            // The lower bound is always 0, so seeking -45 s from 30 s lands at 0.
            var duration = timeline?.EndTime > TimeSpan.Zero ? timeline.EndTime : TimeSpan.FromHours(1);

            // With the position at 100 s and a duration of 180 s, +30 gives 130 s and +120 gives
            // 180 s.
            var targetSeconds = Math.Clamp(
                currentPosition.TotalSeconds + seconds,
                0,
                Math.Max(0, duration.TotalSeconds));
            // Converted to 100-nanosecond ticks, the unit that TryChangePlaybackPositionAsync
            // takes.
            var ticks = (long)(targetSeconds * TimeSpan.TicksPerSecond);

            await _session.TryChangePlaybackPositionAsync(ticks);

            // Refresh UI immediately so seek feels responsive.
            await UpdateTrackAsync(reuseThumbnail: true);
        }
        catch
        {
        }
    }

    public async Task ToggleLoopAsync()
    {
        if (_session is null)
            return;
        try
        {
            var playback = _session.GetPlaybackInfo();
            // Works as a two-way switch: None becomes Track, and both Track and List become None,
            // so List repeat is switched off rather than moved to Track.
            var nextMode = (playback?.AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None) == MediaPlaybackAutoRepeatMode.None
                ? MediaPlaybackAutoRepeatMode.Track
                : MediaPlaybackAutoRepeatMode.None;

            _ = await _session.TryChangeAutoRepeatModeAsync(nextMode);

            // Force an immediate track update so the loop indicator is responsive.
            await UpdateTrackAsync(reuseThumbnail: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unhooks session handlers, then manager handlers, and nulls both, so the control methods and
    /// RefreshAsync return early afterwards.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        if (_session is not null)
        {
            _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            _session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
            _session = null;
        }

        if (_manager is not null)
        {
            _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
            _manager.SessionsChanged -= OnSessionsChanged;
            _manager = null;
        }

        // Disposed last, after every handler that could start a new refresh has been removed.
        _refreshLock.Dispose();
    }
}
