/*
 * Holds the claims of a decoded license token, mapped from short JSON names through
 * System.Text.Json attributes. Time claims are unix seconds, and 0 turns off the check that uses
 * them. The computed properties are excluded from serialization and derive trial status, entitled
 * tier and trial end. IsInTimeWindow applies nbf and exp with a clock skew allowance but does not
 * look at rev.
 */
using System;
using System.Text.Json.Serialization;

namespace BelsaLia.Licensing;

/// <summary>
/// Decoded payload of a license token issued by the backend.
///
/// Time fields are unix seconds. A value of 0 means "not set".
/// </summary>
public sealed class TokenClaims
{
    [JsonPropertyName("iss")] public string Issuer { get; set; } = string.Empty;
    [JsonPropertyName("aud")] public string Audience { get; set; } = string.Empty;

    [JsonPropertyName("iat")] public long IssuedAt { get; set; }
    [JsonPropertyName("nbf")] public long NotBefore { get; set; }
    [JsonPropertyName("exp")] public long ExpiresAt { get; set; }
    [JsonPropertyName("rev")] public long RevokedSince { get; set; }

    [JsonPropertyName("scope")] public string Scope { get; set; } = string.Empty;
    [JsonPropertyName("sub")] public string SubjectDeviceId { get; set; } = string.Empty;
    [JsonPropertyName("mode")] public string Mode { get; set; } = string.Empty;
    [JsonPropertyName("tier")] public string Tier { get; set; } = string.Empty;
    [JsonPropertyName("entitlementId")] public string EntitlementId { get; set; } = string.Empty;
    [JsonPropertyName("keyHash")] public string KeyHash { get; set; } = string.Empty;

    [JsonPropertyName("trialStart")] public long TrialStart { get; set; }
    [JsonPropertyName("trialEnd")] public long TrialEnd { get; set; }

    /// <summary>
    /// Mode matches "trial" ignoring case, and any other value, including empty, is not a trial.
    /// </summary>
    [JsonIgnore]
    public bool IsTrial => string.Equals(Mode, "trial", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tier the user is entitled to, parsed from the wire value.</summary>
    [JsonIgnore]
    public LicenseTier EntitledTier => Tier.ParseOrNone();

    /// <summary>
    /// Falls back to expiry when no trial end is set, e.g. TrialEnd 0 and ExpiresAt 1000 give 1000.
    /// </summary>
    [JsonIgnore]
    public long EffectiveTrialEnd => TrialEnd > 0 ? TrialEnd : ExpiresAt;

    public bool IsInTimeWindow(long unixNowSeconds, long allowedSkewSeconds)
    {
        // Skew widens the window on both sides. With nbf 1000 and skew 60, now 940 passes because
        // 1000 is not below 1000, and 939 fails.
        if (NotBefore > 0 && unixNowSeconds + allowedSkewSeconds < NotBefore)
            return false;

        // Expiry is exclusive. With exp 2000 and skew 60, now 2059 passes at 1999, and 2060 fails
        // at 2000.
        if (ExpiresAt > 0 && unixNowSeconds - allowedSkewSeconds >= ExpiresAt)
            return false;

        return true;
    }
}
