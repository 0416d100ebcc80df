namespace Uptime.Infrastructure;

/// <summary>
/// Tells which media session belongs to the music player the app follows.
/// </summary>
public static class SpotifyMediaDetector
{
    /// <summary>
    /// Fragment of the player's media-session app id (for example "Spotify.exe" or the Store
    /// package "SpotifyAB.SpotifyMusic_…!Spotify"); WindowsMediaService matches it
    /// case-insensitively.
    /// </summary>
    public const string SpotifyNeedle = "Spotify";
}
