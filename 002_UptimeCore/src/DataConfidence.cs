/*
 * Enumerations grading how far collected data can be relied on, and how healthy the system looks.
 */
namespace Uptime.Core;

public enum DataConfidence { Verified, LimitedSample, InsufficientData }

public enum HealthLevel { Good, Attention, Maintenance }
