/*
 * Reports the running app's version as a plain dotted number string, read from its own assembly by
 * reflection. The informational version comes first, with build metadata and any prerelease suffix
 * cut off. The assembly version is next, and a fixed string is used when neither gives a value or
 * reflection throws.
 */
using System.Reflection;

namespace RalmeDor.App.Features.Updates;

public static class AppVersionInfo
{
    public static string CurrentVersion
    {
        get
        {
            try
            {
                var assembly = typeof(AppVersionInfo).Assembly;
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                var clean = CleanVersion(informational);
                if (!string.IsNullOrWhiteSpace(clean))
                    return clean;

                var assemblyVersion = assembly.GetName().Version;
                if (assemblyVersion is not null)
                    return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
            }
            catch
            {
            }

            return "0.4.0";
        }
    }

    /// <summary>
    /// Cuts at the first '+' and then at the first '-', so "1.2.3-beta+abc" becomes "1.2.3". Null
    /// or blank input returns an empty string, which CurrentVersion treats as missing.
    /// </summary>
    private static string CleanVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var clean = value.Trim();
        var plus = clean.IndexOf('+');
        if (plus >= 0)
            clean = clean[..plus];
        var dash = clean.IndexOf('-');
        if (dash >= 0)
            clean = clean[..dash];
        return clean.Trim();
    }
}
