using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelsaLia.Licensing;

/// <summary>
/// A licence token as the server issues it: compact JWS (base64url header.payload.signature) signed
/// RS256. Only the public half of the signing key ships with the library, so only the licence
/// server can issue a token that verifies.
/// </summary>
public sealed class SignedEntitlementToken
{
    private const string VerificationKeyModulus =
        "l2xqBHOvDVUoFZPHUNiEVCO3VDLeCYQnECmgnwAPC6n88LIzDmCOEbsz24QzDd4KC9yQyC3nW2/04R7oZc9+aX5x4nDCvLmxnTiWZfNY5o5rWmKJ" +
        "zOVDg6t5UOYKGmeFQxLphTlFuxv576qKyNJX5YHBnOZ6SKhGAHn0a+ahNiuZiffbu+APBv/netqCgBOFczfeNcnYZZdV4jmQzGzMiRZ4jCQ80eYs" +
        "21/bLn7JwImo2bqA7YxKpiQqE8Sv4clpDk7UUb/cvx09khUhB0nOFYAHw5Acs6j/kH/18BYo1ql5nxTtmODdNfe332La5XeICbNGau3R5a7F5aix" +
        "FAhMsw==";

    private const string VerificationKeyExponent = "AQAB";

    private SignedEntitlementToken(TokenClaims claims)
    {
        Claims = claims;
    }

    public TokenClaims Claims { get; }

    /// <summary>
    /// Checks the form and the signature and reads the claims; audience, scope, device and time are
    /// the caller's checks. The reason says why a token failed.
    /// </summary>
    public static bool TryReadAndVerify(string rawToken, LicenseBootstrapOptions options, out SignedEntitlementToken? token, out string reason)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            reason = "token_missing";
            return false;
        }

        try
        {
            var parts = rawToken.Trim().Split('.');
            if (parts.Length != 3)
            {
                reason = "malformed";
                return false;
            }

            using var header = JsonDocument.Parse(FromBase64Url(parts[0]));
            if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "RS256")
            {
                reason = "unsupported_algorithm";
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(VerificationKeyModulus),
                Exponent = Convert.FromBase64String(VerificationKeyExponent)
            });
            var signedBytes = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!rsa.VerifyData(signedBytes, FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                reason = "bad_signature";
                return false;
            }

            var claims = JsonSerializer.Deserialize<TokenClaims>(FromBase64Url(parts[1]));
            if (claims == null)
            {
                reason = "malformed";
                return false;
            }

            token = new SignedEntitlementToken(claims);
            reason = "ok";
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            reason = "malformed";
            return false;
        }
    }

    private static byte[] FromBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
