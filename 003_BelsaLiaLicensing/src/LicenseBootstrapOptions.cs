using BelsaLia.Updates;

namespace BelsaLia.Licensing;

/// <summary>
/// What an app tells the licence gate about itself. Only AppId is required; the update fields feed
/// the "Update now" choice through <see cref="CreateUpdateOptions"/>.
/// </summary>
public sealed class LicenseBootstrapOptions
{
    private const string DefaultLicenseApiBaseUrl = "https://licensing.example/api/license";

    public string AppId { get; set; } = string.Empty;

    public string ProductDisplayName { get; set; } = "BelsaLia";

    public LicenseTier RequiredTier { get; set; } = LicenseTier.Tier1;

    public string UpdateInstallRoot { get; set; } = string.Empty;

    public string UpdateCurrentVersion { get; set; } = string.Empty;

    public string UpdateProductDisplayName { get; set; } = string.Empty;

    public string PricingUrl { get; set; } = "https://belsalia.example/pricing";

    /// <summary>Checked against the token's "aud" only when set.</summary>
    public string Audience { get; set; } = string.Empty;

    /// <summary>Checked against the token's "scope" only when set.</summary>
    public string SuiteScope { get; set; } = string.Empty;

    /// <summary>Base URL of the licence API; the environment variable BELSALIA_LICENSE_API_URL overrides the default.</summary>
    public string LicenseApiBaseUrl { get; set; } = ResolveDefaultLicenseApiBaseUrl();

    public TimeSpan OnlineRefreshInterval { get; set; } = TimeSpan.FromHours(24);

    public TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromDays(7);

    public bool CanCheckForUpdates =>
        !string.IsNullOrWhiteSpace(UpdateInstallRoot) && !string.IsNullOrWhiteSpace(UpdateCurrentVersion);

    public UpdateBootstrapOptions CreateUpdateOptions() => new()
    {
        AppId = AppId,
        ProductDisplayName = string.IsNullOrWhiteSpace(UpdateProductDisplayName) ? ProductDisplayName : UpdateProductDisplayName,
        InstallRoot = UpdateInstallRoot,
        CurrentVersion = UpdateCurrentVersion
    };

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(AppId))
        {
            throw new InvalidOperationException("LicenseBootstrapOptions.AppId is required.");
        }

        if (!Uri.TryCreate(LicenseApiBaseUrl, UriKind.Absolute, out var api) || (api.Scheme != Uri.UriSchemeHttp && api.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("LicenseBootstrapOptions.LicenseApiBaseUrl must be an absolute http(s) URL.");
        }

        if (OnlineRefreshInterval <= TimeSpan.Zero || OfflineGracePeriod < TimeSpan.Zero)
        {
            throw new InvalidOperationException("LicenseBootstrapOptions intervals must be positive.");
        }
    }

    private static string ResolveDefaultLicenseApiBaseUrl()
    {
        var value = Environment.GetEnvironmentVariable("BELSALIA_LICENSE_API_URL")?.Trim();
        return string.IsNullOrWhiteSpace(value) ? DefaultLicenseApiBaseUrl : value!;
    }
}
