using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using BelsaLia.Tests;
using Xunit;

namespace BelsaLia.Licensing.Tests;

internal static class WinFormsContext
{
    /// <summary>
    /// The gate's dialogs open on thread-pool threads here; none of them may install a WinForms
    /// context there that nobody pumps. The per-user folders are pinned by licensing.runsettings.
    /// </summary>
    [ModuleInitializer]
    internal static void Pin() => WindowsFormsSynchronizationContext.AutoInstall = false;
}

[Collection("stand-in server")]
public sealed class LicenseCheckTests
{
    private readonly StandInServer server;

    public LicenseCheckTests(StandInServer server) => this.server = server;

    private LicenseBootstrapOptions Options(string appId, string? apiUrl = null) => new()
    {
        AppId = appId + "-" + Guid.NewGuid().ToString("N"),
        ProductDisplayName = "Trade Video Cutter",
        RequiredTier = LicenseTier.Tier2,
        LicenseApiBaseUrl = apiUrl ?? server.BaseUrl + "api/license"
    };

    private static Button ButtonOf(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public async Task The_gate_shows_the_refusal_keeps_asking_for_a_key_and_exits_false()
    {
        using var dialogs = new DialogAnswerer((form, text) =>
        {
            if (text.Contains("Subscription needed"))
            {
                form.Controls.OfType<TextBox>().Single().Text = "  ";
                ButtonOf(form, "Activate").PerformClick();
            }
            else
            {
                ButtonOf(form, "Exit").PerformClick();
            }
        });

        var granted = await LicenseGate.EnsureAccessAsync(Options("gate"));

        Assert.False(granted);
        Assert.Equal(2, dialogs.Seen.Count);
        Assert.Contains("Enter a subscription key to continue with this app.", dialogs.Seen[0]);
        Assert.Contains("Subscription key required", dialogs.Seen[1]);
    }

    [Fact]
    public async Task The_server_refusal_becomes_the_matching_denial()
    {
        var evaluation = await new LicenseManager(Options("refusal")).EvaluateAsync(forceOnline: false);

        Assert.False(evaluation.IsGranted);
        Assert.Equal("requires_subscription", evaluation.Code);
        Assert.Equal("Subscription needed", evaluation.Title);
    }

    [Fact]
    public async Task No_server_gives_a_network_error_after_the_retries()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var evaluation = await new LicenseManager(Options("offline", $"http://127.0.0.1:{closedPort}/api/license")).EvaluateAsync(forceOnline: false);

        Assert.Equal("network_error", evaluation.Code);
        Assert.Equal("Could not verify access", evaluation.Title);
    }

    [Fact]
    public async Task A_clock_moved_back_behind_the_highest_time_seen_is_refused()
    {
        var options = Options("rollback");
        var store = new LicenseStateStore(options.AppId);
        var state = store.LoadOrCreate(DeviceFingerprint.GetDeviceId(), 0);
        state.MaxSeenUtc = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        store.Save(state);

        var evaluation = await new LicenseManager(options).EvaluateAsync(forceOnline: false);

        Assert.Equal("clock_rollback", evaluation.Code);
    }

    [Fact]
    public async Task A_token_that_fails_the_local_checks_is_rejected_and_never_stored()
    {
        using var rsa = RSA.Create();
        string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var signed = Part(@"{""alg"":""RS256"",""typ"":""JWT""}") + "." +
                     Part($@"{{""sub"":""another-device"",""tier"":""Tier3"",""exp"":{DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()}}}");
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var forged = signed + "." + Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var fake = new HttpListener();
        fake.Prefixes.Add($"http://127.0.0.1:{port}/");
        fake.Start();
        _ = Task.Run(async () =>
        {
            while (fake.IsListening)
            {
                var context = await fake.GetContextAsync();
                var body = Encoding.UTF8.GetBytes($@"{{""success"":true,""token"":""{forged}""}}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        var options = Options("forged", $"http://127.0.0.1:{port}/api/license");

        var evaluation = await new LicenseManager(options).EvaluateAsync(forceOnline: false);

        Assert.False(evaluation.IsGranted);
        Assert.Equal("token_rejected", evaluation.Code);
        Assert.Equal(string.Empty, new LicenseStateStore(options.AppId).LoadOrCreate("x", 0).EntitlementToken);
    }

    [Fact]
    public async Task Activation_needs_a_key_and_keeps_the_key_for_the_next_start()
    {
        var options = Options("activate");

        var blank = await new LicenseManager(options).ActivateWithKeyAsync(" ");
        var refused = await new LicenseManager(options).ActivateWithKeyAsync(" SUB-KEY-1 ");

        Assert.Equal("missing_key", blank.Code);
        Assert.Equal("requires_subscription", refused.Code);
        Assert.True(new LicenseManager(options).TryGetStoredSubscriptionKey(out var stored));
        Assert.Equal("SUB-KEY-1", stored);
        var keyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaLia", "Licensing", options.AppId + ".key");
        Assert.DoesNotContain("SUB-KEY-1", File.ReadAllText(keyFile));
    }
}

public sealed class LicenseTierTests
{
    [Theory]
    [InlineData(LicenseTier.Tier3, LicenseTier.Tier2, true)]
    [InlineData(LicenseTier.Tier2, LicenseTier.Tier2, true)]
    [InlineData(LicenseTier.Tier1, LicenseTier.Tier2, false)]
    [InlineData(LicenseTier.None, LicenseTier.None, true)]
    public void A_higher_tier_includes_the_lower_ones(LicenseTier entitled, LicenseTier required, bool expected)
        => Assert.Equal(expected, entitled.Allows(required));

    [Theory]
    [InlineData("tier2", LicenseTier.Tier2)]
    [InlineData(" Tier3 ", LicenseTier.Tier3)]
    [InlineData("1", LicenseTier.Tier1)]
    [InlineData("7", LicenseTier.None)]
    [InlineData("pro", LicenseTier.None)]
    [InlineData(null, LicenseTier.None)]
    public void Wire_tiers_parse_to_a_defined_tier_or_none(string? wire, LicenseTier expected)
        => Assert.Equal(expected, wire.ParseOrNone());
}
