/*
 * Enumerations for session outcome, load status and incident confidence levels.
 */
namespace Uptime.Core;

public enum SessionOutcome { Clean, Unexpected, Unknown, InProgress }
public enum LoadStatus { Ok, Missing, RecoveredFromBackup, Unrecoverable }
public enum IncidentConfidence { Medium, High }
