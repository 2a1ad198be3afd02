namespace CalsaZa.Core.Licensing;

/// <summary>What <see cref="InstallationAnchor.Check"/> found.</summary>
public enum InstallationState
{
    /// <summary>Both sources hold the same identity.</summary>
    Intact,

    /// <summary>Neither source held one; a new identity was minted.</summary>
    FirstRun,

    /// <summary>One source was lost or disagreed, and was restored from the other.</summary>
    Reinstalled,
}
