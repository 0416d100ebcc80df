/*
 * Immutable outcome of a store load: value, status, quarantined paths.
 */
namespace Uptime.Core;

public sealed record LoadResult<T>(T? Value, LoadStatus Status, IReadOnlyList<string> QuarantinedFiles)
    where T : class;
