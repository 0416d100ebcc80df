/*
 * Collects the constant strings the Stability page writes with. They are string-table keys under
 * the stability. prefix, .NET custom date formats, #RRGGBB colour strings, CSV punctuation, and
 * the literal names used for logging and for property-change notifications. Only the keys go
 * through the string table; every other value is used exactly as written, in every language.
 */
namespace Uptime.Presentation.ViewModels;

/// <summary>
/// What the Stability page looks up: string-table keys (Format keys note their arguments), the
/// date formats, colours and separators it writes with, and the names it logs and listens under.
/// </summary>
public static class L10n
{
    /// <summary>
    /// Item[] is the property name for indexer changes. LocalizerPropertyName follows any rename of
    /// StabilityViewModel.L through nameof.
    /// </summary>
    public const string IndexerName = "Item[]";
    public const string LocalizerPropertyName = nameof(StabilityViewModel.L);
    /// <summary>
    /// Plain English log category and message, not string-table keys.
    /// </summary>
    public const string ErrStability = "Stability";
    public const string ErrMsgLoadFailed = "Reading the event log failed";

    /// <summary>
    /// Colours are kept as #RRGGBB text rather than as colour objects.
    /// </summary>
    public const string StGreenHex = "#10b981";
    public const string StAlertHex = "#f59e0b";
    public const string StOrangeHex = "#f97316";
    public const string StNeutralHex = "#7f948b";

    public const string StUnknown = "—";
    /// <summary>
    /// MMM and MMMM give the current culture's abbreviated and full month names, so these formats
    /// change with the language. CsvDateFormat uses only numbers in year-first order, so its values
    /// sort correctly as text.
    /// </summary>
    public const string StDatetimeFormat = "dd MMM HH:mm";
    public const string StMonthFormat = "d MMMM";
    public const string StNetworkDropTimeFormat = "dd MMM HH:mm:ss";
    public const string CsvDateFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Joins several event ids into one text, giving for example 1 + 2.
    /// </summary>
    public const string StEventIdJoin = " + ";
    public const string StNetworkEventLabel = "ID ";
    /// <summary>
    /// StCsvSeparator and StCsvHeaderSuffix build the unquoted header line, which the newline ends.
    /// </summary>
    public const string StCsvSeparator = ",";
    public const string StCsvHeaderSuffix = "\n";
    /// <summary>
    /// For quoted rows, the separator closes one field, writes the comma and opens the next, and
    /// CsvQuotedNewline closes the last field and ends the row. After an opening quote, fields a
    /// and b come out as "a","b" followed by a newline.
    /// </summary>
    public const string CsvQuotedSeparator = "\",\"";
    public const string CsvQuotedNewline = "\"\n";

    public const string StNeverChecked = "stability.network.neverChecked";
    public const string StOnline = "stability.network.online";
    public const string StOffline = "stability.network.offline";
    /// <summary>{0} the pinged host.</summary>
    public const string StNetworkTarget = "stability.network.target";
    /// <summary>{0} the number of drops.</summary>
    public const string StNetworkDrops = "stability.network.drops";
    public const string StConfidenceInsufficient = "stability.confidence.insufficient";
    public const string StConfidenceLimited = "stability.confidence.limited";
    public const string StConfidenceFull = "stability.confidence.verified";
    /// <summary>{0} clean sessions, {1} judged sessions.</summary>
    public const string StSummaryFormat = "stability.summary";
    public const string StNoTrackedSessions = "stability.summary.none";
    public const string StOutcomeClean = "stability.outcome.clean";
    public const string StOutcomeUnexpected = "stability.outcome.unexpected";
    public const string StOutcomeUnknown = "stability.outcome.unknown";
    public const string StOutcomeOngoing = "stability.outcome.ongoing";
    public const string StSeverityConfirmed = "stability.incident.confirmed";
    public const string StSeverityReconstructed = "stability.incident.reconstructed";
    /// <summary>{0} time, {1} event ids, {2} severity.</summary>
    public const string StIncidentFormat = "stability.incident.summary";
    public const string StAppHung = "stability.app.hung";
    public const string StAppCrashed = "stability.app.crashed";
    /// <summary>{0} the faulting module.</summary>
    public const string StModule = "stability.app.module";
    public const string StToday = "stability.timeline.today";
    public const string StCsvHeaderStart = "stability.csv.start";
    public const string StCsvHeaderOutcome = "stability.csv.outcome";
    public const string StCsvHeaderDuration = "stability.csv.duration";
    /// <summary>{0} days, {1} hours.</summary>
    public const string StDurationDaysHours = "stability.duration.daysHours";
    /// <summary>{0} hours, {1} minutes.</summary>
    public const string StDurationHoursMinutes = "stability.duration.hoursMinutes";
    /// <summary>{0} minutes.</summary>
    public const string StDurationMinutes = "stability.duration.minutes";
}
