/*
 * Produces culture-independent text for hashing: trimmed strings, rounded numbers and key=value
 * lines.
 */
using System;
using System.Globalization;
using System.Text;

namespace RalmeDor.Core.Media.Ranking.Determinism
{
    internal static class CanonicalText
    {
        public static string NormString(string s) => (s ?? string.Empty).Trim();

        /// <summary>
        /// At most six decimals with trailing zeros dropped: 2.0 gives "2" and 1.23456789 gives
        /// "1.234568".
        /// </summary>
        public static string NormDouble(double v)
        {
            // Avoid locale surprises. Subsecond precision stable.
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null value is written as empty, so key "k" with null gives "k=" plus a newline.
        /// </summary>
        public static void AppendKV(StringBuilder sb, string key, string value)
        {
            sb.Append(key);
            sb.Append('=');
            sb.Append(value ?? string.Empty);
            sb.Append('\n');
        }
    }
}
