namespace CalsaZa.Core.Diagnostics;

/// <summary>The performance tier: derived from the machine (Auto) or chosen by the user.</summary>
public enum HardwareTier
{
    Auto,
    Light,
    Full,
}
