using Avalonia.Media;

namespace Uptime.Presentation.ViewModels;

/// <summary>One row in the session history list.</summary>
public sealed record SessionRow(
    string DateText,
    string OutcomeText,
    IBrush OutcomeBrush,
    string DurationText);

/// <summary>One incident row in the Past Incidents list, pre-formatted for
/// the view.</summary>
public sealed record IncidentRow(
    string DateText,
    string EventSummary,
    string ConfidenceText,
    bool HasExplanation,
    string BugcheckName,
    string BugcheckHex,
    string Meaning,
    string Advice);

/// <summary>One raw System event log row.</summary>
public sealed record SystemEventLogRow(
    string DateText,
    string EventIdText,
    string LevelText,
    IBrush LevelBrush,
    string Provider,
    string Message);

/// <summary>One application termination (crash or hang).</summary>
public sealed record AppCrashRow(
    string DateText,
    string AppName,
    string KindText,
    IBrush KindBrush,
    string ModuleText);

/// <summary>One network blip / DNS failure.
/// Shows timestamp + the target that failed.</summary>
public sealed record NetworkDropRow(
    string TimeText,
    string Target,
    string Reason);
