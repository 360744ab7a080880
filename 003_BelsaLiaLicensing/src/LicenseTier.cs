namespace BelsaLia.Licensing;

/// <summary>
/// Subscription tier.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// None is 0, the default for an unset or unparsed tier.
    /// </summary>
    None = 0,
    Tier1 = 1,
    Tier2 = 2,
    Tier3 = 3
}
