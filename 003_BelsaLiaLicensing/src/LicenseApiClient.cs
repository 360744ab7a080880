/*
 * Client for the licence server's three POST endpoints. Each public method builds a string
 * dictionary payload and goes through PostAsync, which turns every outcome into a
 * LicenseApiResult: 5xx, 429 and thrown exceptions become network_error with TemporaryFailure set,
 * unreadable bodies become bad_response, and a parsed reply counts as success only with a 2xx
 * status, success true and a non-blank token. Only cancellation of the caller's token is rethrown.
 * One static HttpClient with a 15-second timeout serves all instances.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelsaLia.Licensing;

/// <summary>A licence API reply; camelCase JSON on the wire.</summary>
internal sealed class LicenseApiResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }

    /// <summary>Set by the client for connection errors, timeouts, 5xx and 429: worth a retry.</summary>
    [JsonIgnore] public bool TemporaryFailure { get; set; }

    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
    [JsonPropertyName("upgradeUrl")] public string? UpgradeUrl { get; set; }
    [JsonPropertyName("affiliateAttributionStatus")] public string? AffiliateAttributionStatus { get; set; }
    [JsonPropertyName("affiliateCode")] public string? AffiliateCode { get; set; }

    /// <summary>
    /// Builds a non-success result with TemporaryFailure false; Temporary sets that flag
    /// afterwards.
    /// </summary>
    public static LicenseApiResult Fail(string code, string? message) => new() { Code = code, Message = message };
}

/// <summary>
/// POSTs JSON to {LicenseApiBaseUrl}/activate, /refresh and /trial. It never throws for network
/// faults: they come back as temporary failures, and a refusal carries the server's code and message.
/// </summary>
internal sealed class LicenseApiClient
{
    /// <summary>
    /// Shared by all instances and calls, so the timeout applies to every request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _baseUrl;

    public LicenseApiClient(LicenseBootstrapOptions options)
    {
        // Trailing slashes are trimmed so a base URL with or without one gives base/endpoint.
        _baseUrl = options.LicenseApiBaseUrl.TrimEnd('/');
    }

    public Task<LicenseApiResult> ActivateAsync(string appId, string deviceId, string subscriptionKey, string affiliateToken, CancellationToken ct)
        => PostAsync("activate", new Dictionary<string, string>
        {
            ["appId"] = appId, ["deviceId"] = deviceId, ["subscriptionKey"] = subscriptionKey, ["affiliateToken"] = affiliateToken
        }, ct);

    public Task<LicenseApiResult> RefreshAsync(string appId, string deviceId, string entitlementToken, string subscriptionKey, string affiliateToken, CancellationToken ct)
        => PostAsync("refresh", new Dictionary<string, string>
        {
            ["appId"] = appId, ["deviceId"] = deviceId, ["entitlementToken"] = entitlementToken,
            ["subscriptionKey"] = subscriptionKey, ["affiliateToken"] = affiliateToken
        }, ct);

    public Task<LicenseApiResult> StartTrialAsync(string appId, string deviceId, string affiliateToken, CancellationToken ct)
        => PostAsync("trial", new Dictionary<string, string>
        {
            ["appId"] = appId, ["deviceId"] = deviceId, ["affiliateToken"] = affiliateToken
        }, ct);

    private async Task<LicenseApiResult> PostAsync(string endpoint, Dictionary<string, string> payload, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(_baseUrl + "/" + endpoint, content, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // These statuses are answered before the body is read, so their reply is never parsed.
            if (status >= 500 || status == 429)
            {
                return Temporary($"The license server answered {status}.");
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            LicenseApiResult? result;
            try
            {
                // Both invalid JSON and a literal null body end as bad_response below.
                result = JsonSerializer.Deserialize<LicenseApiResult>(body);
            }
            catch (JsonException)
            {
                result = null;
            }

            if (result == null)
            {
                return LicenseApiResult.Fail("bad_response", $"The license server answered {status} without a readable reply.");
            }

            // A reply with explicit null code or token is reset to empty before the checks.
            result.Code ??= string.Empty;
            result.Token ??= string.Empty;
            // Example: a 200 reply with success true but an empty token is turned into a failure,
            // which then gets request_failed if the server sent no code.
            result.Success = response.IsSuccessStatusCode && result.Success && !string.IsNullOrWhiteSpace(result.Token);
            if (!result.Success && string.IsNullOrWhiteSpace(result.Code))
            {
                result.Code = "request_failed";
            }

            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A timeout also raises OperationCanceledException, but with the caller's token not
            // cancelled it reaches the general catch and is reported as temporary.
            throw;
        }
        catch (Exception ex)
        {
            return Temporary(ex.Message);
        }
    }

    private static LicenseApiResult Temporary(string message)
    {
        var result = LicenseApiResult.Fail("network_error", message);
        result.TemporaryFailure = true;
        return result;
    }
}
