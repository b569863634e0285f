/*
 * Hashes the UTF-8 bytes of a string with SHA-256 and returns 64 lowercase hex characters; null is
 * hashed as the empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalmeDor.Core.Media.Ranking.Determinism
{
    internal static class Sha256Hex
    {
        public static string HashUtf8(string text)
        {
            if (text == null) text = string.Empty;

            // A new hasher is created and disposed on each call, so calls share no state.
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(text);
            var hash = sha.ComputeHash(bytes);

            // lowercase hex
            var sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));

            return sb.ToString();
        }
    }
}
