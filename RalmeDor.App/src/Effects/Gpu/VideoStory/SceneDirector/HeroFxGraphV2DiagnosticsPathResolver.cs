using System;
using System.IO;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Where HeroFX forensic reports go, and whether they are written at all. Reports are off unless
/// OBVOVO_HEROFX_FORENSIC_REPORTS is "1", "true" or "yes".
/// </summary>
internal static class HeroFxGraphV2DiagnosticsPathResolver
{
    public static bool ForensicDebugReportsEnabled
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("OBVOVO_HEROFX_FORENSIC_REPORTS");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A given root wins. Otherwise reports go under the local app data diagnostics folder; the
    /// job or owner folder is added by the exporter itself.
    /// </summary>
    public static string ResolveForensicRoot(string? rootFolder, string? jobId)
    {
        if (!string.IsNullOrWhiteSpace(rootFolder))
        {
            return rootFolder;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "diagnostics",
            "herofx");
    }
}
