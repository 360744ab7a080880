namespace BelsaLia.Licensing;

/// <summary>Per-app licence state; times are unix seconds, 0 meaning never.</summary>
internal sealed class LocalLicenseState
{
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>The last server token that passed the local checks; empty when none.</summary>
    public string EntitlementToken { get; set; } = string.Empty;

    public long LastSeenUtc { get; set; }

    /// <summary>The highest clock value ever seen, for rollback detection.</summary>
    public long MaxSeenUtc { get; set; }

    public long LastOnlineSuccessUtc { get; set; }
}

internal sealed class LicenseStateStore
{
    private readonly string _path;

    public LicenseStateStore(string appId)
    {
        _path = LicensingFiles.PathOf(SubscriptionKeyStore.MakeSafeFileName(appId) + ".state.json");
    }

    public LocalLicenseState LoadOrCreate(string deviceId, long unixNow)
    {
        var state = LicensingFiles.Load<LocalLicenseState>(_path) ?? new LocalLicenseState { DeviceId = deviceId, LastSeenUtc = unixNow };
        state.DeviceId ??= deviceId;
        state.EntitlementToken ??= string.Empty;
        return state;
    }

    public void Save(LocalLicenseState state) => LicensingFiles.Save(_path, state);
}
