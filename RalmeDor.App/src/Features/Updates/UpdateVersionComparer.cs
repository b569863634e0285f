/*
 * Decides whether one version string is newer than another by comparing numeric parts from left to
 * right. Missing parts count as 0, so "1.2" and "1.2.0" are equal and neither is newer. Parse
 * drops any suffix from the first hyphen onward and keeps only the leading digits of each part.
 */
using System;
using System.Linq;

namespace RalmeDor.App.Features.Updates;

public static class UpdateVersionComparer
{
    public static bool IsNewer(string? latestVersion, string? currentVersion)
    {
        var latest = Parse(latestVersion);
        var current = Parse(currentVersion);
        var count = Math.Max(latest.Length, current.Length);

        for (var index = 0; index < count; index++)
        {
            var l = index < latest.Length ? latest[index] : 0;
            var c = index < current.Length ? current[index] : 0;
            if (l > c)
            {
                return true;
            }

            if (l < c)
            {
                return false;
            }
        }

        return false;
    }

    private static int[] Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new[] { 0 };
        }

        var text = value.Trim();
        // Pre-release tags are ignored, so "2.0.0-beta" equals "2.0.0". A part such as "v1" has no
        // leading digits and becomes 0, and text with no parts becomes [0].
        var preRelease = text.IndexOf('-');
        if (preRelease >= 0)
        {
            text = text[..preRelease];
        }

        return text
            .Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out var parsed)
                ? Math.Max(0, parsed)
                : 0)
            .DefaultIfEmpty(0)
            .ToArray();
    }
}
