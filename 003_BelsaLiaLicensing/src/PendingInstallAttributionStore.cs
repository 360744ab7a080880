namespace BelsaLia.Licensing;

internal sealed class PendingInstallAttribution
{
    public string? AttributionToken { get; set; }
}

/// <summary>
/// The affiliate token an installer leaves in pending-install.json; it is sent with every licence
/// request until the server confirms the link.
/// </summary>
internal sealed class PendingInstallAttributionStore
{
    private readonly string _path = LicensingFiles.PathOf("pending-install.json");

    public PendingInstallAttribution Load() => LicensingFiles.Load<PendingInstallAttribution>(_path) ?? new PendingInstallAttribution();

    public void Clear() => LicensingFiles.Delete(_path);
}
