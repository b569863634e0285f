using System;
using System.Security.Cryptography;
using System.Text;

namespace RalmeDor.Core.Security
{
    /// <summary>
    /// Symmetric at-rest encryption helper based on Windows Data Protection API (DPAPI).
    /// The ciphertext is bound to the current OS user profile - no key material needs to be stored.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// Marker that tells a stored encrypted value apart from plaintext; Decrypt strips exactly
        /// this many characters before Base64 decoding.
        /// </summary>
        private const string Prefix = "ENCRYPTED::";

        /// <summary>Encrypts a UTF-8 string; returns an empty string when the input is null or empty.</summary>
        public static string Encrypt(string plain)
        {
            // Null or empty input yields an empty string with no prefix, so IsEncrypted on the
            // result is false and Decrypt returns it unchanged.
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            try
            {
                // CurrentUser scope ties the ciphertext to this Windows user; another account or
                // machine cannot unprotect it.
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                RalmeDor.Core.Services.LoggerService.LogError("Crypto", "Encrypt failed. Secret was not stored.", ex);
                throw;
            }
        }

        /// <summary>Decrypts a payload encrypted with <see cref="Encrypt"/>; throws if the user profile changed.</summary>
        public static string Decrypt(string? cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return string.Empty;
            // Values without the marker are passed through, so plaintext and encrypted values can
            // be read by the same call.
            if (!IsEncrypted(cipher))          return cipher; // legacy plaintext is returned as is
            try
            {
                // A corrupted Base64 tail or a value from another user profile throws here; the
                // exception is logged and rethrown.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(cipher.Substring(Prefix.Length)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                RalmeDor.Core.Services.LoggerService.LogError("Crypto", "Decrypt failed for current user profile.", ex);
                throw;
            }
        }

        /// <summary>True when the string carries the encrypted-payload marker.</summary>
        public static bool IsEncrypted(string? value) =>
            !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>Decrypts a value; returns false with an empty <paramref name="plain"/> when the ciphertext is unreadable.</summary>
        public static bool TryDecrypt(string? cipher, out string plain)
        {
            plain = string.Empty;
            // Swallows every exception from Decrypt, so callers only learn success or failure,
            // with an empty result on failure.
            try { plain = Decrypt(cipher); return true; }
            catch { plain = string.Empty; return false; }
        }

        /// <summary>Standard mask for a short string; full mask preserves length.</summary>
        public static string Mask(string? value, int unmaskedTail = 4)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Encrypted values are never partly shown; the fixed label also hides their length.
            if (IsEncrypted(value)) return "[encrypted]";
            var s = value!;
            // Short values are fully masked so no character is revealed, e.g. "abc" with tail 4
            // gives "***".
            if (s.Length <= unmaskedTail) return new string('*', s.Length);
            var head = Math.Max(0, s.Length - unmaskedTail);
            // Example: "secret1234" with tail 4 gives "******1234"; the output length always
            // equals the input length.
            return new string('*', head) + s.Substring(s.Length - unmaskedTail);
        }
    }
}
