/*
 * Immutable snapshot of media playback state; when omitted, position and duration default to zero
 * and looping to false.
 */
using System;

namespace Uptime.Core;

public sealed record MediaTrackInfo(
  bool HasTrack,
  string? Title,
  string? Artist,
  string? Album,
  bool IsPlaying,
  string? SourceApp,
  byte[]? ThumbnailBytes,
  TimeSpan Position = default,
  TimeSpan Duration = default,
  bool IsLooping = false
);
