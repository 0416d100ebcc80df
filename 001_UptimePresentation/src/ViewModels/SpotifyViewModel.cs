/*
 * Mirrors the media service's current track as bindable properties for a Spotify player view and
 * forwards the playback commands back to the service. Service snapshots arrive through
 * TrackChanged, are marshalled to the UI thread, and go through ApplyTrack, which sets the text,
 * the cover and the progress and starts or stops a one-second timer. Between snapshots the timer
 * advances a local position, so the progress bar moves on its own. Seeks update that local
 * position at once and then ask the service to seek. Dispose detaches every handler.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Uptime.Core;

namespace Uptime.Presentation.ViewModels;

public partial class SpotifyViewModel : ObservableObject, IDisposable
{
    private readonly ISpotifyMediaService _media;
    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// Locally estimated playback position. ApplyTrack, the timer and the seek commands read and
    /// change it, and ProgressValue and PositionText are always derived from it.
    /// </summary>
    private TimeSpan _positionBase = TimeSpan.Zero;
    private TimeSpan _durationValue = TimeSpan.Zero;

    public Localizer L => Localizer.Instance;

    [ObservableProperty] private bool _hasTrack;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _artist = "";
    [ObservableProperty] private string _album = "";
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isLooping;

    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private double _progressMax = 100;
    [ObservableProperty] private string _positionText = "0:00";
    [ObservableProperty] private string _durationText = "0:00";

    [ObservableProperty] private Bitmap? _coverImage;
    
    public SpotifyViewModel(ISpotifyMediaService media)
    {
        _media = media;
        _media.TrackChanged += OnTrackChanged;

        Localizer.Instance.PropertyChanged += OnLocalizerPropertyChanged;
        
        // Created stopped; ApplyTrack starts it only while a track is playing.
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _positionTimer.Tick += OnPositionTimerTick;

        ApplyTrack(_media.CurrentTrack);
    }

    private void OnPositionTimerTick(object? sender, EventArgs e)
    {
        // The timer stops itself if the state changed since the last tick, so it never runs while
        // paused.
        if (!HasTrack || !IsPlaying)
        {
            _positionTimer.Stop();
            return;
        }

        // Smooth local progression so the bar moves without spamming the state service.
        _positionBase += TimeSpan.FromSeconds(1);
        // Clamped only when the duration is known. For example, a base of 59 s with a 60 s
        // duration ticks to 60 s and then stays there.
        if (_durationValue > TimeSpan.Zero && _positionBase > _durationValue) _positionBase = _durationValue;
        ProgressValue = _positionBase.TotalSeconds;
        PositionText = Format(_positionBase);
    }

    private void OnTrackChanged(MediaTrackInfo info)
    {
        // Posted to the UI thread because the bound properties must change there, whatever thread
        // raises the event.
        Dispatcher.UIThread.Post(() => ApplyTrack(info));
    }

    private void ApplyTrack(MediaTrackInfo info)
    {
        // Compared before the fields are overwritten. Title may hold the fallback text, which then
        // counts as a change.
        var titleChanged = Title != info.Title || Artist != info.Artist;

        HasTrack = info.HasTrack;
        Title = string.IsNullOrWhiteSpace(info.Title) ? L["NotPlayingFallback"] : info.Title;
        Artist = info.Artist;
        Album = info.Album;
        IsPlaying = info.IsPlaying;
        IsLooping = info.IsLooping;

        _durationValue = info.Duration;
        // At least 1, so an unknown zero duration still gives the bar a non-empty range.
        ProgressMax = Math.Max(1, _durationValue.TotalSeconds);
        DurationText = Format(_durationValue);

        // Keep local base near authoritative state, but avoid snapping while playing.
        if (titleChanged || !info.IsPlaying)
        {
            _positionBase = info.Position;
        }
        else if (Math.Abs((info.Position - _positionBase).TotalSeconds) > 2.5)
        {
            _positionBase = info.Position;
        }

        ProgressValue = _positionBase.TotalSeconds;
        PositionText = Format(_positionBase);

        if (HasTrack && IsPlaying)
        {
            if (!_positionTimer.IsEnabled) _positionTimer.Start();
        }
        else if (_positionTimer.IsEnabled)
        {
            _positionTimer.Stop();
        }

        // Cover art; the old cover is disposed once the new one is set.
        var oldCover = CoverImage;
        var bytes = info.ThumbnailBytes;
        if (bytes is { Length: > 0 })
        {
            try
            {
                // Bytes that fail to decode leave no cover rather than throwing out of ApplyTrack.
                using var ms = new MemoryStream(bytes);
                CoverImage = new Bitmap(ms);
            }
            catch
            {
                CoverImage = null;
            }
        }
        else
        {
            CoverImage = null;
        }
        // Disposed after the replacement is bound, so the view never shows a disposed bitmap.
        oldCover?.Dispose();
    }

    private static string Format(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // For example, 125 s gives "2:05" and 3725 s gives "62:05". Minutes are not wrapped into
        // hours, and negative values show as 0:00.
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    [RelayCommand]
    private async Task TogglePlayPause()
    {
        await _media.TogglePlayPauseAsync();
    }

    [RelayCommand]
    private async Task SkipNext()
    {
        await _media.SkipNextAsync();
    }

    [RelayCommand]
    private async Task SkipPrevious()
    {
        await _media.SkipPreviousAsync();
    }

    [RelayCommand]
    private async Task SeekBackward10()
    {
        // Updated optimistically before the service call and clamped at zero. The next snapshot
        // corrects any difference.
        _positionBase = _positionBase > TimeSpan.FromSeconds(10)
            ? _positionBase - TimeSpan.FromSeconds(10)
            : TimeSpan.Zero;
        ProgressValue = _positionBase.TotalSeconds;
        PositionText = Format(_positionBase);

        await _media.SeekBySecondsAsync(-10);
    }

    [RelayCommand]
    private async Task SeekForward10()
    {
        _positionBase = _positionBase + TimeSpan.FromSeconds(10);
        // Clamped only when the duration is known, as on a timer tick.
        if (_durationValue > TimeSpan.Zero && _positionBase > _durationValue)
            _positionBase = _durationValue;

        ProgressValue = _positionBase.TotalSeconds;
        PositionText = Format(_positionBase);

        await _media.SeekBySecondsAsync(10);
    }

    [RelayCommand]
    private async Task ToggleLoop()
    {
        await _media.ToggleLoopAsync();
    }

    public void Dispose()
    {
        _positionTimer.Stop();
        // Event subscriptions keep this instance referenced by the service and the shared
        // Localizer, so they are removed here.
        _positionTimer.Tick -= OnPositionTimerTick;
        _media.TrackChanged -= OnTrackChanged;
        Localizer.Instance.PropertyChanged -= OnLocalizerPropertyChanged;
        CoverImage?.Dispose();
    }

    private void OnLocalizerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Refresh the "not playing" fallback when the language changes.
        if (e.PropertyName == "Item[]" && string.IsNullOrWhiteSpace(_media.CurrentTrack.Title))
        {
            Title = L["NotPlayingFallback"];
        }
    }
}
