namespace CalsaZa.Core.Memory;

/// <summary>
/// A snapshot of this process's memory, in bytes.
///
/// PrivateWorkingSetBytes is nullable: a caller that has no value passes null
/// rather than a sentinel such as -1.
/// </summary>
public readonly record struct MemorySample(
    long WorkingSetBytes,
    long? PrivateWorkingSetBytes,
    long PrivateBytes);
