/*
 * Finds an ffmpeg executable for the beat preview deck by walking an ordered, lazily produced list
 * of candidate paths and returning the first one that resolves. Candidates come from the shared
 * helper, the current settings, fixed folders under the base and working directories, parent
 * folders of those roots, and each PATH entry. ResolveCandidate accepts an existing file, a bare
 * ffmpeg name, or a folder holding ffmpeg in one of several nested layouts. An empty string means
 * nothing was found.
 */
using System.IO;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App.RenderEngineV2;

internal static class BeatPreviewDeckV2FfmpegResolver
{
    public static string Resolve()
    {
        // EnumerateCandidates is an iterator, so the parent-folder walk and PATH scan only run if
        // every earlier candidate fails.
        foreach (string candidate in EnumerateCandidates())
        {
            string resolved = ResolveCandidate(candidate);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                Log.Information("[BEAT_PREVIEW_DECK_PROXY_FFMPEG_RESOLVED] Path={Path}", resolved);
                return resolved;
            }
        }

        Log.Warning(
            "[BEAT_PREVIEW_DECK_PROXY_FFMPEG_MISSING] Helper={Helper} Settings={Settings} Base={Base}",
            FfmpegHelper.GetResolvedFfmpegPath() ?? string.Empty,
            SettingsService.Current?.FfmpegPath ?? string.Empty,
            AppDomain.CurrentDomain.BaseDirectory);

        // Callers get an empty string rather than null when ffmpeg is missing.
        return string.Empty;
    }

    private static IEnumerable<string> EnumerateCandidates()
    {
        // Yield order sets priority: the helper's path beats the settings value, which beats
        // guessed folders. Null sources become empty strings, which ResolveCandidate rejects.
        yield return FfmpegHelper.GetResolvedFfmpegPath() ?? string.Empty;
        yield return SettingsService.Current?.FfmpegPath ?? string.Empty;

        yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffmpeg.exe");
        yield return Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");

        yield return Path.Combine(Directory.GetCurrentDirectory(), "ffmpeg", "ffmpeg.exe");
        yield return Path.Combine(Directory.GetCurrentDirectory(), "tools", "ffmpeg.exe");
        yield return Path.Combine(Directory.GetCurrentDirectory(), "tools", "ffmpeg", "ffmpeg.exe");

        foreach (string searchUp in FindInParentFolders())
        {
            yield return searchUp;
        }

        foreach (string pathCandidate in FindInEnvironmentPath())
        {
            yield return pathCandidate;
        }
    }

    private static string ResolveCandidate(string candidate)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return string.Empty;
            }

            // Whitespace is trimmed before quotes, so a quoted value with surrounding spaces still
            // resolves.
            candidate = candidate.Trim().Trim('"');

            if (File.Exists(candidate))
            {
                return candidate;
            }

            // A bare "ffmpeg" or "ffmpeg.exe" is returned without any existence check, so the
            // result can be a name rather than a full path.
            if (IsPathExecutableName(candidate))
            {
                return candidate;
            }

            // A folder candidate is probed in the listed nested layouts; the first existing file
            // wins.
            if (!Directory.Exists(candidate))
            {
                return string.Empty;
            }

            string[] nestedCandidates =
            [
                Path.Combine(candidate, "ffmpeg.exe"),
                Path.Combine(candidate, "bin", "ffmpeg.exe"),
                Path.Combine(candidate, "ffmpeg", "ffmpeg.exe"),
                Path.Combine(candidate, "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(candidate, "tools", "ffmpeg.exe"),
                Path.Combine(candidate, "tools", "ffmpeg", "ffmpeg.exe"),
                Path.Combine(candidate, "tools", "ffmpeg", "bin", "ffmpeg.exe")
            ];

            return nestedCandidates.FirstOrDefault(File.Exists) ?? string.Empty;
        }
        catch
        {
            // Any exception, such as invalid path characters, counts as no match, so the search
            // moves on to the next candidate.
            return string.Empty;
        }
    }

    private static bool IsPathExecutableName(string value)
    {
        return string.Equals(value, "ffmpeg", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "ffmpeg.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> FindInParentFolders()
    {
        string[] roots =
        [
            AppDomain.CurrentDomain.BaseDirectory,
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        ];

        // Case-insensitive Distinct stops the same folder from being walked twice when the base
        // and working directories coincide.
        foreach (string root in roots.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            DirectoryInfo? current;
            try
            {
                current = new DirectoryInfo(root);
            }
            catch
            {
                current = null;
            }

            // Checks the root plus up to seven ancestors, stopping early at the top of the drive
            // where Parent is null. That is at most 32 probes per root.
            for (int i = 0; i < 8 && current != null; i++)
            {
                yield return Path.Combine(current.FullName, "ffmpeg", "ffmpeg.exe");
                yield return Path.Combine(current.FullName, "tools", "ffmpeg.exe");
                yield return Path.Combine(current.FullName, "tools", "ffmpeg", "ffmpeg.exe");
                yield return Path.Combine(current.FullName, "tools", "ffmpeg", "bin", "ffmpeg.exe");

                current = current.Parent;
            }
        }
    }

    private static IEnumerable<string> FindInEnvironmentPath()
    {
        string value = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

        // Only existing ffmpeg.exe files are yielded. Entries that throw while being combined are
        // skipped.
        foreach (string folder in value.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            string candidate;
            try
            {
                candidate = Path.Combine(folder.Trim().Trim('"'), "ffmpeg.exe");
            }
            catch
            {
                continue;
            }

            if (File.Exists(candidate))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Hides Serilog's static Log inside this class, so every entry carries this type as source
    /// context.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatPreviewDeckV2FfmpegResolver));
}
