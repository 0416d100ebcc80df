/*
 * Immutable value record pairing a numeric code with its hex text, name, meaning and advice.
 */
namespace Uptime.Core;

public sealed record BsodExplanation(
  long Code,
  string HexCode,
  string Name,
  string Meaning,
  string Advice
);
