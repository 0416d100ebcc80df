namespace Uptime.Core;

/// <summary>
/// Stability summary over a lookback window.
/// </summary>
/// <param name="Sessions">Boot-to-boot sessions.</param>
/// <param name="Incidents">Correlated abnormal restarts.</param>
/// <param name="CleanCount">Sessions ended by a clean shutdown.</param>
/// <param name="UnexpectedCount">Sessions ended without a clean shutdown.</param>
/// <param name="ScorePercent">
/// Session-based stability percentage. Null when no sessions were measured.
/// </param>
/// <param name="Confidence">Reliability of the underlying evidence.</param>
/// <param name="Longest">Longest single session.</param>
public sealed record StabilityReport(
    IReadOnlyList<BootSession> Sessions,
    IReadOnlyList<Incident> Incidents,
    int CleanCount,
    int UnexpectedCount,
    double? ScorePercent,
    DataConfidence Confidence,
    TimeSpan Longest);
