/*
 * Holds the inputs gathered for a beat-synced render as an immutable record: target duration,
 * music segment bounds, audio paths, prepared media slots, beat effect events, warnings and
 * failures. The package can pick which audio file to render with and build a one-line summary. A
 * separate static writer serializes a package as indented JSON into a debug folder. Write returns
 * the written path, or an empty string when no folder resolves or any step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic.RenderSafety;

internal sealed class BeatMusicRenderPackage
{
    public Guid CardId { get; init; }
    public string VariantName { get; init; } = "Variant C";
    public double TargetDurationSeconds { get; init; }
    public double MusicSegmentStartSeconds { get; init; }
    public double MusicSegmentEndSeconds { get; init; }
    public string OriginalAudioPath { get; init; } = string.Empty;
    public string PreparedAudioPath { get; init; } = string.Empty;
    public bool AudioPrepared { get; init; }
    public IReadOnlyList<BeatMusicPreparedMediaSlot> MediaSlots { get; init; } = Array.Empty<BeatMusicPreparedMediaSlot>();
    public IReadOnlyList<BeatFxProEvent> EffectEvents { get; init; } = Array.Empty<BeatFxProEvent>();
    public IReadOnlyList<BeatMusicRenderPackageMessage> Warnings { get; init; } = Array.Empty<BeatMusicRenderPackageMessage>();
    public IReadOnlyList<BeatMusicRenderPackageMessage> Failures { get; init; } = Array.Empty<BeatMusicRenderPackageMessage>();
    public bool AllInputsReady { get; init; }
    public string DebugJsonPath { get; init; } = string.Empty;
    public string PackageFolder { get; init; } = string.Empty;

    public string ResolveAudioPathForRender()
    {
        // The prepared file is used only when the flag is set and the file still exists on disk;
        // otherwise the original path is returned.
        if (!AudioPrepared || !File.Exists(PreparedAudioPath))
        {
            return OriginalAudioPath;
        }

        return PreparedAudioPath;
    }

    public bool UsesUnifiedVideoSequence => MediaSlots.Any(x => x.PreparedAsVideo);

    public string BuildSummary()
    {
        string audio = AudioPrepared ? "audio cut ready" : "audio fallback";
        // A non-empty OriginalKind takes precedence over Kind, so a slot whose Kind was changed
        // still counts under its original kind; kinds other than Clip or Image count in neither
        // total.
        int clips = MediaSlots.Count(x => (x.OriginalKind.Length > 0 ? x.OriginalKind : x.Kind).Equals("Clip", StringComparison.OrdinalIgnoreCase));
        int images = MediaSlots.Count(x => (x.OriginalKind.Length > 0 ? x.OriginalKind : x.Kind).Equals("Image", StringComparison.OrdinalIgnoreCase));
        int preparedVideo = MediaSlots.Count(x => x.PreparedAsVideo);
        string videoNote = UsesUnifiedVideoSequence ? $", unified video sequence {preparedVideo} slots" : string.Empty;
        // The 0.# format keeps at most one decimal, so 12.34 prints as 12.3 and 12.0 as 12.
        return $"Beat render package ready: {TargetDurationSeconds:0.#}s, {audio}, {clips} clips, {images} images{videoNote}, {EffectEvents.Count} beat FX.";
    }
}

internal static class BeatMusicRenderPackageDebugWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string Write(BeatMusicRenderPackage package)
    {
        try
        {
            string folder = BeatMusicDebugPathResolver.ResolveDebugFolder(package);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return string.Empty;
            }

            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "beat_render_package.json");
            string json = JsonSerializer.Serialize(package, JsonOptions);
            // Writing to a temp file first keeps a partly written file from appearing under the
            // final name.
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, json);

            // File.Move without an overwrite flag throws when the destination exists, so the old
            // file is removed first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tempPath, path);
            Log.Information("[BEAT_RENDER_PACKAGE_DEBUG_OK] Path={Path}", path);
            return path;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_RENDER_PACKAGE_DEBUG_FAIL]");
            return string.Empty;
        }
    }
}
