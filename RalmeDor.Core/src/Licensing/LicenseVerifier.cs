using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalmeDor.Core.Licensing;

/// <summary>
/// Checks a license token of the form base64url(payload JSON) + "." + base64url(ECDSA P-256 /
/// SHA-256 signature over the payload bytes). Without a verification key every token is refused.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>PEM of the public key that signs tokens. None is configured.</summary>
    private const string VerificationKeyPem = "";

    public bool TryVerify(string token, out LicenseToken? verified, out string reason)
    {
        verified = null;
        reason = string.Empty;

        var parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            reason = "Token format is not recognised.";
            return false;
        }

        byte[] payload;
        byte[] signature;
        try
        {
            payload = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            reason = "Token is not valid base64url.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(VerificationKeyPem))
        {
            reason = "No license verification key is configured, so the token signature cannot be checked.";
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(VerificationKeyPem);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                reason = "Token signature is invalid.";
                return false;
            }

            var parsed = JsonSerializer.Deserialize<LicenseToken>(Encoding.UTF8.GetString(payload));
            if (parsed is null)
            {
                reason = "Token payload is empty.";
                return false;
            }

            verified = parsed;
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException)
        {
            reason = "Token could not be verified: " + ex.Message;
            return false;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4)
        {
            case 2: b64 += "=="; break;
            case 3: b64 += "="; break;
        }
        return Convert.FromBase64String(b64);
    }
}
