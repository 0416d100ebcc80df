namespace Uptime.Core;

/// <summary>
/// One abnormal restart derived from one or more correlated event-log markers.
/// </summary>
/// <param name="Time">Representative time of the incident (UTC).</param>
/// <param name="EventIds">Event IDs corroborating it (e.g. 41, 6008).</param>
/// <param name="Confidence">Corroboration level of the evidence.</param>
/// <param name="BugcheckCode">
/// Stop code when a kernel bugcheck (41) carries one; null otherwise.
/// </param>
/// <param name="Explanation">
/// What the code probably means (see <see cref="BsodExplainer"/>); null when
/// there is no code to explain.
/// </param>
public sealed record Incident(
    DateTime Time,
    IReadOnlyList<int> EventIds,
    IncidentConfidence Confidence,
    long? BugcheckCode = null,
    BsodExplanation? Explanation = null);
