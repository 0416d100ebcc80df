namespace Uptime.Core;

/// <summary>
/// One boot-to-boot interval of the machine's operation.
/// </summary>
/// <param name="Start">Boot time of this session (UTC).</param>
/// <param name="End">
/// End of this session. Null for the current session (still running).
/// </param>
/// <param name="Outcome">How the session ended.</param>
public sealed record BootSession(DateTime Start, DateTime? End, SessionOutcome Outcome)
{
    /// <summary>
    /// Duration using <paramref name="now"/> as end for the current session.
    /// </summary>
    public TimeSpan DurationAt(DateTime now) => (End ?? now) - Start;
}
