/*
 * Fixed outcome of a licence check, created only through Denied and Granted; the private
 * constructor and setters keep callers from building other combinations. Null texts become empty
 * strings, so the prompt can show them without checks.
 */
namespace BelsaLia.Licensing;

/// <summary>
/// The gate's answer: granted (possibly as a trial or in offline grace) or denied with a code and
/// the texts the prompt shows.
/// </summary>
public sealed class LicenseEvaluation
{
    private LicenseEvaluation()
    {
    }

    public bool IsGranted { get; private set; }

    public string Code { get; private set; } = string.Empty;

    public string Title { get; private set; } = string.Empty;

    public string Message { get; private set; } = string.Empty;

    public string RemainingText { get; private set; } = string.Empty;

    public bool IsTrial { get; private set; }

    public bool IsOfflineGrace { get; private set; }

    public LicenseTier EntitledTier { get; private set; }

    public DateTimeOffset? TrialEndsAt { get; private set; }

    public DateTimeOffset? ExpiresAt { get; private set; }

    /// <summary>
    /// A denial leaves IsGranted, IsTrial and IsOfflineGrace false, EntitledTier at its default
    /// value and both dates null.
    /// </summary>
    public static LicenseEvaluation Denied(string code, string title, string message, string remainingText) => new()
    {
        Code = code ?? string.Empty,
        Title = title ?? string.Empty,
        Message = message ?? string.Empty,
        RemainingText = remainingText ?? string.Empty
    };

    /// <summary>
    /// Code follows offlineGrace, offline_grace when true and active otherwise, and the title is
    /// always Access granted.
    /// </summary>
    public static LicenseEvaluation Granted(
        bool isTrial,
        bool offlineGrace,
        LicenseTier entitledTier,
        DateTimeOffset? trialEndsAt,
        DateTimeOffset? expiresAt,
        string message,
        string remainingText) => new()
    {
        IsGranted = true,
        Code = offlineGrace ? "offline_grace" : "active",
        Title = "Access granted",
        Message = message ?? string.Empty,
        RemainingText = remainingText ?? string.Empty,
        IsTrial = isTrial,
        IsOfflineGrace = offlineGrace,
        EntitledTier = entitledTier,
        TrialEndsAt = trialEndsAt,
        ExpiresAt = expiresAt
    };
}
