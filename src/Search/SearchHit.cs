/*
 * Immutable value record carrying a path, a timestamp and a tags string.
 */
namespace CalsaZa.Core.Search;

public sealed record SearchHit(string Path, DateTime Time, string Tags);
