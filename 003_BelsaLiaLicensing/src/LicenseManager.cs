/*
 * Decides whether this installation may run by checking a signed entitlement token kept in local
 * state and, when needed, syncing with a license server. EvaluateAsync loads the persisted state,
 * records the clock for rollback detection and verifies the token through ReadLocalToken. It calls
 * TrySyncOnlineWithRetryAsync when the token is not valid, a refresh is due, the clock went
 * backward or the caller forces it. The online path tries key activation, then token refresh, then
 * a free trial, and ApplyTokenResult persists a returned token only after it verifies and names
 * this device. The outcome is a LicenseEvaluation chosen from tier, offline grace and server
 * codes; other members open the pricing page, launch the updater and store the subscription key.
 */
using System.Diagnostics;
using System.Windows.Forms;
using BelsaLia.Updates;

namespace BelsaLia.Licensing;

public sealed class LicenseManager
{
    /// <summary>
    /// Pause before each retry in TrySyncOnlineWithRetryAsync; with two retries, a sync that keeps
    /// failing temporarily runs three times with two 450 ms waits.
    /// </summary>
    private static readonly TimeSpan OnlineRetryDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// Tolerance for clock comparisons: a rollback is flagged only when now is more than 120 s
    /// behind MaxSeenUtc, and not-before and expiry checks are widened by the same 120 s.
    /// </summary>
    private const long AllowedClockSkewSeconds = 120;
    /// <summary>
    /// If the token expires within this many seconds (one hour), NeedsOnlineRefresh asks for a sync
    /// even when the refresh interval has not yet elapsed.
    /// </summary>
    private const long RefreshLeadSeconds = 3600;
    private const long AffiliateClaimPromptCooldownSeconds = 43200;
    /// <summary>
    /// Retries after the first attempt, not the total number of attempts.
    /// </summary>
    private const int OnlineRetryAttempts = 2;

    private readonly LicenseBootstrapOptions _options;
    private readonly LicenseStateStore _stateStore;
    private readonly SubscriptionKeyStore _keyStore;
    private readonly AffiliateAttributionStore _affiliateStore;
    private readonly PendingInstallAttributionStore _pendingInstallStore;
    private readonly LicenseApiClient _apiClient;
    /// <summary>
    /// Computed once per manager; every API call sends it and every token must name it as its
    /// subject, otherwise the token reads as DeviceMismatch.
    /// </summary>
    private readonly string _deviceId;

    public LicenseManager(LicenseBootstrapOptions options)
    {
        _options = options;
        // Validate is called before any store or the API client is built from these options.
        _options.Validate();
        _deviceId = DeviceFingerprint.GetDeviceId();
        _stateStore = new LicenseStateStore(_options.AppId);
        _keyStore = new SubscriptionKeyStore(_options.AppId);
        _affiliateStore = new AffiliateAttributionStore();
        _pendingInstallStore = new PendingInstallAttributionStore();
        _apiClient = new LicenseApiClient(_options);
    }

    /// <summary>
    /// TrySyncOnlineAsync reads the key from the same store on every sync, so a key saved here is
    /// used by the next evaluation.
    /// </summary>
    public bool TryGetStoredSubscriptionKey(out string key) => _keyStore.TryLoad(out key);

    public void SaveSubscriptionKey(string key) => _keyStore.Save(key);

    /// <summary>
    /// Prefers the upgrade URL last sent by the server, saved by ApplyAffiliateAttributionHints,
    /// over the configured PricingUrl; UseShellExecute lets the shell open the URL in the default
    /// browser, and any exception is swallowed, so a failure shows nothing.
    /// </summary>
    public void OpenPricingPage()
    {
        try
        {
            var latest = _affiliateStore.Load(_deviceId);
            var upgradeUrl = !string.IsNullOrWhiteSpace(latest.LatestUpgradeUrl)
                ? latest.LatestUpgradeUrl
                : _options.PricingUrl;

            Process.Start(new ProcessStartInfo
            {
                FileName = upgradeUrl,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when an update exists and the updater was launched; every other outcome
    /// shows a message box and returns false. ConfigureAwait(true) resumes on the captured context
    /// where those message boxes are shown.
    /// </summary>
    public async Task<bool> TryLaunchAvailableUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.CanCheckForUpdates)
        {
            MessageBox.Show("Updates are not configured for this installation.", _options.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        UpdateCheckResult update;
        try
        {
            var updateService = new UpdateCheckService(_options.CreateUpdateOptions());
            update = await updateService.CheckForUpdateAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Could not check for updates right now:\n{ex.Message}",
                _options.ProductDisplayName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        // An available update is handled before Error is looked at, so a result carrying both
        // still launches the updater.
        if (update.UpdateAvailable)
        {
            if (UpdaterLauncher.TryLaunch(_options.CreateUpdateOptions(), out var error))
            {
                return true;
            }

            MessageBox.Show(
                $"A newer version is available, but the updater could not be opened:\n{error}",
                _options.ProductDisplayName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        if (update.Error != null)
        {
            MessageBox.Show(
                $"Could not check for updates right now:\n{update.Error.Message}",
                _options.ProductDisplayName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        MessageBox.Show("You already have the latest version installed.", _options.ProductDisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Steps: stamp the clock into state, read the local token, sync online if required, then pick
    /// a grant or denial. A valid token with a sufficient tier is granted even when the sync
    /// failed, as long as offline grace holds.
    /// </summary>
    public async Task<LicenseEvaluation> EvaluateAsync(bool forceOnline, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var state = _stateStore.LoadOrCreate(_deviceId, now);
        // Example: MaxSeenUtc 1,000,000 and now 999,800 gives 999,920 < 1,000,000, so a rollback
        // is flagged; now 999,900 gives 1,000,020 and is tolerated. A MaxSeenUtc of 0 means no
        // earlier run and never flags.
        var clockRollbackDetected = state.MaxSeenUtc > 0 && now + AllowedClockSkewSeconds < state.MaxSeenUtc;

        state.LastSeenUtc = now;
        // MaxSeenUtc only grows, so setting the clock back cannot lower the reference; the state
        // is saved before any network call, so the mark survives a failed or cancelled sync.
        state.MaxSeenUtc = Math.Max(state.MaxSeenUtc, now);
        if (!string.Equals(state.DeviceId, _deviceId, StringComparison.Ordinal))
        {
            state.DeviceId = _deviceId;
        }
        _stateStore.Save(state);

        var snapshot = ReadLocalToken(state.EntitlementToken, now);
        // Any one of four triggers forces a sync; a valid, fresh token with an undisturbed clock
        // skips the network entirely.
        var shouldDoOnlineCheck = forceOnline || clockRollbackDetected || snapshot.Status != LocalTokenStatus.Valid || NeedsOnlineRefresh(state, snapshot.Claims, now);

        LicenseApiResult? onlineResult = null;
        if (shouldDoOnlineCheck)
        {
            onlineResult = await TrySyncOnlineWithRetryAsync(state, snapshot, cancellationToken).ConfigureAwait(false);
            if (onlineResult.Success)
            {
                // Hints are applied only on success. The token is read again because
                // ApplyTokenResult wrote the new token into state.EntitlementToken; it is checked
                // against the same now taken at the start.
                ApplyAffiliateAttributionHints(onlineResult);
                snapshot = ReadLocalToken(state.EntitlementToken, now);
            }
        }

        if (snapshot.Status == LocalTokenStatus.Valid && snapshot.Claims is not null)
        {
            var claims = snapshot.Claims;
            // The tier check comes before any grant, so even a fully valid token is denied when
            // its tier does not cover RequiredTier.
            if (!claims.EntitledTier.Allows(_options.RequiredTier))
            {
                var upgradeMessage = BuildTierRequiredMessage(_options.RequiredTier);
                var remainingText = BuildRemainingText(claims, now);
                return LicenseEvaluation.Denied(
                    code: "tier_not_included",
                    title: "This tier does not include this app",
                    message: upgradeMessage,
                    remainingText: remainingText);
            }

            // A zero claim means the date is absent and is passed on as null.
            var trialEnd = claims.EffectiveTrialEnd > 0 ? DateTimeOffset.FromUnixTimeSeconds(claims.EffectiveTrialEnd) : (DateTimeOffset?)null;
            var subscriptionExpiry = claims.ExpiresAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt) : (DateTimeOffset?)null;
            var remainingTextValue = BuildRemainingText(claims, now);

            // Grace applies only when a sync was attempted and failed; when no sync was needed,
            // the normal grant below is returned.
            if (shouldDoOnlineCheck && onlineResult is { Success: false })
            {
                if (!IsWithinOfflineGrace(state, now))
                {
                    return LicenseEvaluation.Denied(
                        code: "online_required",
                        title: "Internet check needed",
                        message: "Please reconnect to the internet to continue using this software.",
                        remainingText: remainingTextValue);
                }

                return LicenseEvaluation.Granted(
                    isTrial: claims.IsTrial,
                    offlineGrace: true,
                    entitledTier: claims.EntitledTier,
                    trialEndsAt: trialEnd,
                    expiresAt: subscriptionExpiry,
                    message: "Access granted in offline grace mode. Reconnect soon to refresh your access token.",
                    remainingText: remainingTextValue);
            }

            return LicenseEvaluation.Granted(
                isTrial: claims.IsTrial,
                offlineGrace: false,
                entitledTier: claims.EntitledTier,
                trialEndsAt: trialEnd,
                expiresAt: subscriptionExpiry,
                message: "Your access is active.",
                remainingText: remainingTextValue);
        }

        // Reached only without a usable valid token; a rollback is reported ahead of any server
        // error code.
        if (clockRollbackDetected)
        {
            return LicenseEvaluation.Denied(
                code: "clock_rollback",
                title: "Clock check failed",
                message: "System time appears to have moved backward. Reconnect to the internet and try again.",
                remainingText: string.Empty);
        }

        // Specific server codes are matched first, then temporary failures, and only then the
        // server's own message is passed through with a generic fallback.
        if (onlineResult is { Success: false })
        {
            if (onlineResult.Code.Equals("trial_expired", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseEvaluation.Denied(
                    code: "trial_expired",
                    title: "Free trial ended",
                    message: "Your free trial has ended. Enter a subscription key to continue.",
                    remainingText: string.Empty);
            }

            if (onlineResult.Code.Equals("requires_subscription", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseEvaluation.Denied(
                    code: "requires_subscription",
                    title: "Subscription needed",
                    message: "Enter a subscription key to continue with this app.",
                    remainingText: string.Empty);
            }

            if (onlineResult.TemporaryFailure)
            {
                return LicenseEvaluation.Denied(
                    code: "network_error",
                    title: "Could not verify access",
                    message: "We could not reach the license server right now. Check your internet connection and try again.",
                    remainingText: string.Empty);
            }

            return LicenseEvaluation.Denied(
                code: onlineResult.Code,
                title: "Access check failed",
                message: string.IsNullOrWhiteSpace(onlineResult.Message) ? "We could not validate access." : onlineResult.Message,
                remainingText: string.Empty);
        }

        // A non-valid token always triggers a sync and every failed sync returns above, so this
        // point is reached only after a successful sync still left a non-valid token, such as an
        // expired one that ApplyTokenResult accepted.
        if (snapshot.Status == LocalTokenStatus.Expired)
        {
            if (snapshot.Claims?.IsTrial == true)
            {
                return LicenseEvaluation.Denied(
                    code: "trial_expired",
                    title: "Free trial ended",
                    message: "Your free trial has ended. Enter a subscription key to continue.",
                    remainingText: BuildRemainingText(snapshot.Claims, now));
            }
        }

        // Fallback for all other cases, including an expired paid token or an accepted token that
        // is not valid yet.
        return LicenseEvaluation.Denied(
            code: "not_activated",
            title: "Access required",
            message: "Start with the free trial online or enter a subscription key to continue.",
            remainingText: string.Empty);
    }

    public async Task<LicenseEvaluation> ActivateWithKeyAsync(string subscriptionKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(subscriptionKey))
        {
            return LicenseEvaluation.Denied(
                code: "missing_key",
                title: "Subscription key required",
                message: "Paste your subscription key and try again.",
                remainingText: string.Empty);
        }

        // The trimmed key is saved before the server sees it, so a rejected key stays stored and
        // is sent again on later syncs.
        SaveSubscriptionKey(subscriptionKey.Trim());
        // Forcing online makes the new key reach the server even when the current token is still
        // valid and fresh.
        return await EvaluateAsync(forceOnline: true, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the device has never synced, when the refresh interval has passed since the last
    /// success, or when the token expires within RefreshLeadSeconds.
    /// </summary>
    private bool NeedsOnlineRefresh(LocalLicenseState state, TokenClaims? claims, long unixNowSeconds)
    {
        if (state.LastOnlineSuccessUtc <= 0)
        {
            return true;
        }

        var sinceLastOnline = unixNowSeconds - state.LastOnlineSuccessUtc;
        if (sinceLastOnline >= (long)_options.OnlineRefreshInterval.TotalSeconds)
        {
            return true;
        }

        // The pattern binds expiresAt only when ExpiresAt is positive; example: expiry at now +
        // 3,000 gives 3,000 ≤ 3,600, so a refresh is due.
        if (claims?.ExpiresAt is > 0 and var expiresAt)
        {
            var remaining = expiresAt - unixNowSeconds;
            if (remaining <= RefreshLeadSeconds)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A device that has never synced gets no grace; the bound is inclusive, so exactly
    /// OfflineGracePeriod after the last success still counts as inside.
    /// </summary>
    private bool IsWithinOfflineGrace(LocalLicenseState state, long unixNowSeconds)
    {
        if (state.LastOnlineSuccessUtc <= 0)
        {
            return false;
        }

        var sinceLastOnline = unixNowSeconds - state.LastOnlineSuccessUtc;
        return sinceLastOnline <= (long)_options.OfflineGracePeriod.TotalSeconds;
    }

    /// <summary>
    /// Runs a cascade of key activation, token refresh and trial start, returning at the first step
    /// whose token ApplyTokenResult accepts. lastResult is overwritten by each failed step, so the
    /// caller sees the failure of the last step tried. The pending install affiliate token is sent
    /// with every call.
    /// </summary>
    private async Task<LicenseApiResult> TrySyncOnlineAsync(
        LocalLicenseState state,
        TokenSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var storedKey = _keyStore.TryLoad(out var keyValue) ? keyValue : string.Empty;
        var pendingInstallAffiliateToken = GetPendingInstallAffiliateToken();

        LicenseApiResult lastResult;
        if (!string.IsNullOrWhiteSpace(storedKey))
        {
            var activation = await _apiClient.ActivateAsync(_options.AppId, _deviceId, storedKey, pendingInstallAffiliateToken, cancellationToken).ConfigureAwait(false);
            if (activation.Success)
            {
                return ApplyTokenResult(state, activation);
            }

            lastResult = activation;
        }
        else
        {
            lastResult = LicenseApiResult.Fail("no_stored_key", null);
        }

        if (!string.IsNullOrWhiteSpace(state.EntitlementToken))
        {
            var refreshResult = await _apiClient.RefreshAsync(_options.AppId, _deviceId, state.EntitlementToken, storedKey, pendingInstallAffiliateToken, cancellationToken).ConfigureAwait(false);
            if (refreshResult.Success)
            {
                return ApplyTokenResult(state, refreshResult);
            }

            lastResult = refreshResult;
        }

        // Uses the snapshot taken before the sync: a trial is requested only for a missing or
        // expired token or empty stored text, not for tokens that are invalid, revoked or tied to
        // another device.
        if (snapshot.Status is LocalTokenStatus.Missing or LocalTokenStatus.Expired || string.IsNullOrWhiteSpace(state.EntitlementToken))
        {
            var startTrialResult = await _apiClient.StartTrialAsync(_options.AppId, _deviceId, pendingInstallAffiliateToken, cancellationToken).ConfigureAwait(false);
            if (startTrialResult.Success)
            {
                return ApplyTokenResult(state, startTrialResult);
            }

            lastResult = startTrialResult;
        }

        return lastResult;
    }

    /// <summary>
    /// Retries only temporary failures; success or a permanent failure returns at once. Each retry
    /// reruns the whole cascade, activation included, and a cancelled token makes Task.Delay throw
    /// instead of returning a result.
    /// </summary>
    private async Task<LicenseApiResult> TrySyncOnlineWithRetryAsync(
        LocalLicenseState state,
        TokenSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var result = await TrySyncOnlineAsync(state, snapshot, cancellationToken).ConfigureAwait(false);
        if (result.Success || !result.TemporaryFailure)
        {
            return result;
        }

        for (var attempt = 0; attempt < OnlineRetryAttempts; attempt++)
        {
            await Task.Delay(OnlineRetryDelay, cancellationToken).ConfigureAwait(false);
            result = await TrySyncOnlineAsync(state, snapshot, cancellationToken).ConfigureAwait(false);
            if (result.Success || !result.TemporaryFailure)
            {
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Verifies the server token with a fresh clock before storing it. Expired tokens are accepted
    /// so an ended trial can be stored and reported; any other non-valid status becomes
    /// token_rejected. Only here are EntitlementToken and LastOnlineSuccessUtc written, and the
    /// latter drives both refresh timing and offline grace.
    /// </summary>
    private LicenseApiResult ApplyTokenResult(LocalLicenseState state, LicenseApiResult result)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var tokenSnapshot = ReadLocalToken(result.Token, now);
        if (tokenSnapshot.Status is not LocalTokenStatus.Valid and not LocalTokenStatus.Expired)
        {
            return LicenseApiResult.Fail("token_rejected", "Server returned an entitlement token that the client could not verify.");
        }

        if (tokenSnapshot.Claims is null || !string.Equals(tokenSnapshot.Claims.SubjectDeviceId, _deviceId, StringComparison.Ordinal))
        {
            return LicenseApiResult.Fail("device_mismatch", "Token does not belong to this machine.");
        }

        state.EntitlementToken = result.Token;
        state.LastOnlineSuccessUtc = now;
        _stateStore.Save(state);
        return result;
    }

    /// <summary>
    /// The upgrade URL is saved whenever the server sends one. On a "linked" status the affiliate
    /// code is stored upper-cased, claim prompt fields are reset and the pending install
    /// attribution is cleared, so it is no longer sent with later calls.
    /// </summary>
    private void ApplyAffiliateAttributionHints(LicenseApiResult result)
    {
        var current = _affiliateStore.Load(_deviceId);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (!string.IsNullOrWhiteSpace(result.UpgradeUrl))
        {
            current.LatestUpgradeUrl = result.UpgradeUrl.Trim();
            current.LastUpgradeUrlSavedUtc = now;
        }

        if (string.Equals(result.AffiliateAttributionStatus, "linked", StringComparison.OrdinalIgnoreCase))
        {
            current.LinkedAffiliateCode = result.AffiliateCode?.Trim().ToUpperInvariant() ?? string.Empty;
            current.LinkedAtUtc = now;
            current.LastAffiliateClaimUrl = string.Empty;
            current.LastAffiliateClaimPromptUtc = 0;
            _pendingInstallStore.Clear();
            _affiliateStore.Save(current);
            return;
        }

        _affiliateStore.Save(current);
    }

    private string GetPendingInstallAffiliateToken()
    {
        var pending = _pendingInstallStore.Load();
        // Trimmed and upper-cased; with no pending token an empty string is returned and passed to
        // the API as is.
        return pending.AttributionToken?.Trim().ToUpperInvariant() ?? string.Empty;
    }

    /// <summary>
    /// Checks run in a fixed order: signature, audience, scope, device, revocation, not-before,
    /// expiry, and the first failure decides. So an expired token issued for another device reads
    /// as DeviceMismatch, not Expired. Empty input becomes Missing rather than Invalid, which lets
    /// TrySyncOnlineAsync start a trial.
    /// </summary>
    private TokenSnapshot ReadLocalToken(string rawToken, long unixNowSeconds)
    {
        if (!SignedEntitlementToken.TryReadAndVerify(rawToken, _options, out var token, out var reason) || token is null)
        {
            if (string.IsNullOrWhiteSpace(rawToken))
            {
                return TokenSnapshot.Create(LocalTokenStatus.Missing, claims: null, code: "token_missing");
            }
            return TokenSnapshot.Create(LocalTokenStatus.Invalid, claims: null, code: reason);
        }

        var claims = token.Claims;
        // An empty Audience or SuiteScope in the options skips that comparison.
        if (!string.IsNullOrWhiteSpace(_options.Audience)
            && !string.Equals(claims.Audience, _options.Audience, StringComparison.OrdinalIgnoreCase))
        {
            return TokenSnapshot.Create(LocalTokenStatus.Invalid, claims, "audience_mismatch");
        }

        if (!string.IsNullOrWhiteSpace(_options.SuiteScope)
            && !string.Equals(claims.Scope, _options.SuiteScope, StringComparison.OrdinalIgnoreCase))
        {
            return TokenSnapshot.Create(LocalTokenStatus.Invalid, claims, "scope_mismatch");
        }

        if (!string.Equals(claims.SubjectDeviceId, _deviceId, StringComparison.Ordinal))
        {
            return TokenSnapshot.Create(LocalTokenStatus.DeviceMismatch, claims, "device_mismatch");
        }

        // Only tokens issued before the revocation time are revoked, so a token reissued later
        // passes; a zero in either field disables the check.
        if (claims.RevokedSince > 0 && claims.IssuedAt > 0 && claims.IssuedAt < claims.RevokedSince)
        {
            return TokenSnapshot.Create(LocalTokenStatus.Revoked, claims, "revoked");
        }

        // Example: not-before at now + 100 passes because now + 120 is not below it; not-before at
        // now + 200 gives NotYetValid.
        if (claims.NotBefore > 0 && unixNowSeconds + AllowedClockSkewSeconds < claims.NotBefore)
        {
            return TokenSnapshot.Create(LocalTokenStatus.NotYetValid, claims, "not_before");
        }

        // Example: expiry at now − 100 is still valid since now − 120 is earlier; expiry at
        // exactly now − 120 reads as Expired.
        if (claims.ExpiresAt > 0 && unixNowSeconds - AllowedClockSkewSeconds >= claims.ExpiresAt)
        {
            return TokenSnapshot.Create(LocalTokenStatus.Expired, claims, "expired");
        }

        return TokenSnapshot.Create(LocalTokenStatus.Valid, claims, "ok");
    }

    /// <summary>
    /// Result of ReadLocalToken; claims are kept for most non-valid statuses, so callers can still
    /// read trial details from an expired token.
    /// </summary>
    private sealed class TokenSnapshot
    {
        public LocalTokenStatus Status { get; init; }

        public TokenClaims? Claims { get; init; }

        public string Code { get; init; } = string.Empty;

        public static TokenSnapshot Create(LocalTokenStatus status, TokenClaims? claims, string code)
        {
            return new TokenSnapshot
            {
                Status = status,
                Claims = claims,
                Code = code
            };
        }
    }

    /// <summary>
    /// Only Valid lets EvaluateAsync grant access; ApplyTokenResult also accepts Expired, and
    /// Missing or Expired lead TrySyncOnlineAsync to request a trial.
    /// </summary>
    private enum LocalTokenStatus
    {
        Missing,
        Invalid,
        DeviceMismatch,
        Revoked,
        NotYetValid,
        Expired,
        Valid
    }

    /// <summary>
    /// Any required tier other than Tier2 or Tier3 gets the generic message.
    /// </summary>
    private static string BuildTierRequiredMessage(LicenseTier requiredTier)
    {
        return requiredTier switch
        {
            LicenseTier.Tier2 => "This app requires Tier 2 or Tier 3.",
            LicenseTier.Tier3 => "This app requires a Tier 3 subscription.",
            _ => "This app is not included in your current tier."
        };
    }

    /// <summary>
    /// Empty for paid tokens or a trial without an end. Units round up: 90,000 s is 1.04 days and
    /// reads "2 day(s)"; 5,400 s reads "2 hour(s)"; 30 s reads "1 minute(s)".
    /// </summary>
    private static string BuildRemainingText(TokenClaims claims, long unixNowSeconds)
    {
        if (!claims.IsTrial)
        {
            return string.Empty;
        }

        var endsAt = claims.EffectiveTrialEnd;
        if (endsAt <= 0)
        {
            return string.Empty;
        }

        var remainingSeconds = endsAt - unixNowSeconds;
        if (remainingSeconds <= 0)
        {
            return "Free trial ended.";
        }

        var remaining = TimeSpan.FromSeconds(remainingSeconds);
        if (remaining.TotalDays >= 1)
        {
            return $"{Math.Ceiling(remaining.TotalDays)} day(s) left in your free trial.";
        }

        if (remaining.TotalHours >= 1)
        {
            return $"{Math.Ceiling(remaining.TotalHours)} hour(s) left in your free trial.";
        }

        return $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} minute(s) left in your free trial.";
    }
}
