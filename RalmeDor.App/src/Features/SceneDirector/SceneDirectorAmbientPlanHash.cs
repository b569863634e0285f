/*
 * Turns an ordered list of arbitrary values into a 16-digit uppercase hex fingerprint, using
 * 64-bit FNV-1a over the UTF-8 bytes of each value's normalized text. Build does the hashing. The
 * dictionary and event-set helpers first sort their inputs into a fixed order and turn them into
 * strings before calling Build, so equal content gives an equal hash whatever order it was
 * enumerated in.
 */
using System.Globalization;
using System.Text;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientPlanHash
{
    /// <summary>
    /// Also used as the render plan's default SchemaVersion. It is not itself fed into any hash
    /// here.
    /// </summary>
    public const string ContractVersion = "sd-ambient-truth-v1";

    public static string Build(params object?[] tokens)
    {
        // unchecked lets the multiply wrap modulo 2^64 instead of throwing under checked builds.
        // With no tokens, the starting value is returned unchanged.
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            foreach (var token in tokens)
            {
                AddToken(ref hash, Normalize(token));
            }

            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }
    }

    public static string BuildDictionaryHash(
        IReadOnlyDictionary<string, double>? numeric,
        IReadOnlyDictionary<string, string>? text)
    {
        var tokens = new List<object?>();

        if (numeric is not null)
        {
            foreach (var kv in numeric.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The "n:" and "s:" prefixes keep a numeric entry and a text entry with the same
                // key distinct. Values keep at most six decimals, so 0.1234567 becomes "0.123457"
                // and 2.0 becomes "2".
                tokens.Add("n:" + kv.Key + "=" + kv.Value.ToString(
                    "0.######",
                    CultureInfo.InvariantCulture));
            }
        }

        if (text is not null)
        {
            foreach (var kv in text.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                tokens.Add("s:" + kv.Key + "=" + (kv.Value ?? string.Empty));
            }
        }

        return Build(tokens.ToArray());
    }

    public static string BuildEventSetHash(IEnumerable<Guid> eventIds)
    {
        // Sorting makes the hash independent of input order. Duplicates are kept, so repeating an
        // id changes the hash.
        return Build((eventIds ?? Array.Empty<Guid>())
            .OrderBy(x => x)
            .Select(x => x.ToString("N"))
            .Cast<object?>()
            .ToArray());
    }

    private static void AddToken(ref ulong hash, string token)
    {
        // The trailing newline separates tokens, so ("ab","c") and ("a","bc") hash differently.
        var bytes = Encoding.UTF8.GetBytes(token + "\n");
        foreach (var b in bytes)
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
    }

    private static string Normalize(object? token)
    {
        return token switch
        {
            null => "<null>",
            double d => d.ToString("0.######", CultureInfo.InvariantCulture),
            float f => f.ToString("0.######", CultureInfo.InvariantCulture),
            decimal m => m.ToString("0.######", CultureInfo.InvariantCulture),
            Guid g => g.ToString("N"),
            DateTime dt => dt.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            _ => token.ToString() ?? string.Empty
        };
    }
}
