namespace BelsaLia.Licensing;

public static class LicenseTierExtensions
{
    /// <summary>A higher tier includes the lower ones: Tier 3 allows an app that requires Tier 2.</summary>
    public static bool Allows(this LicenseTier entitled, LicenseTier required) => entitled >= required;

    /// <summary>"Tier2", "tier2" or "2" give Tier2; anything else, including undefined numbers, gives None.</summary>
    public static LicenseTier ParseOrNone(this string? wire)
    {
        return Enum.TryParse<LicenseTier>(wire?.Trim(), ignoreCase: true, out var tier) && Enum.IsDefined(typeof(LicenseTier), tier)
            ? tier
            : LicenseTier.None;
    }
}
