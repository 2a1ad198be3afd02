namespace CalsaZa.Core.Scrolling;

/// <summary>Where a page stands after a scroll turn, as <see cref="ScrollPacer.Settle"/> reports it.</summary>
public enum SettleState
{
    Pending,
    Settled,
    NoMotion,
    TimedOut,
}

/// <summary>What one injected scroll attempt measured.</summary>
public enum StepOutcome
{
    /// <summary>The page moved.</summary>
    Moved,

    /// <summary>The page was measured and did not move.</summary>
    Zero,

    /// <summary>The attempt measured nothing.</summary>
    Unmeasured,
}

/// <summary>Which vector width the shift estimator's kernels use; Auto picks the widest the CPU accelerates.</summary>
public enum SimdPath
{
    Auto,
    Scalar,
    Vector128,
    Vector256,
}
