namespace BelsaLia.Licensing;

internal sealed class AffiliateAttributionState
{
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>The server's latest upgrade link; the pricing page opens it instead of the default.</summary>
    public string LatestUpgradeUrl { get; set; } = string.Empty;

    public long LastUpgradeUrlSavedUtc { get; set; }

    public string LinkedAffiliateCode { get; set; } = string.Empty;

    public long LinkedAtUtc { get; set; }

    public string LastAffiliateClaimUrl { get; set; } = string.Empty;

    public long LastAffiliateClaimPromptUtc { get; set; }
}

/// <summary>Suite-wide affiliate data, kept per device: a state saved on another device reads as fresh.</summary>
internal sealed class AffiliateAttributionStore
{
    private readonly string _path = LicensingFiles.PathOf("affiliate.json");

    public AffiliateAttributionState Load(string deviceId)
    {
        var state = LicensingFiles.Load<AffiliateAttributionState>(_path);
        return state != null && string.Equals(state.DeviceId, deviceId, StringComparison.Ordinal)
            ? state
            : new AffiliateAttributionState { DeviceId = deviceId };
    }

    public void Save(AffiliateAttributionState state) => LicensingFiles.Save(_path, state);
}
