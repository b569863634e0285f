using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Services;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic.RenderSafety;

/// <summary>
/// Turns the card's plan into a render package: the music segment cut to its own WAV, one
/// prepared slot per planned media slot (clips play their source window in place, images whose
/// file exists are looped into a video segment, or stay stills when FFmpeg cannot make it), the
/// beat FX events, and the warnings and failures found on the way. The package is
/// written as JSON into the card's debug folder.
/// </summary>
internal static class BeatMusicRenderMaterializer
{
    /// <summary>
    /// Missing music or media files do not stop the package; they become warnings or failures
    /// inside it. The paths used are the card's debug folder for this variant, segment start and
    /// duration.
    /// </summary>
    public static BeatMusicRenderPackage Materialize(Guid cardId, BeatMusicCardData data)
    {
        data.EnsureDefaults();
        // Duration is at least one second, so the slot clamps below always have a non-empty range
        // to clamp into.
        var duration = Math.Max(1, data.EffectiveShortDurationSeconds());
        var segmentStart = Math.Max(0, data.MusicSegmentStartSeconds);
        // A blank variant is named "Variant C", and that name also picks the debug folder.
        var variant = string.IsNullOrWhiteSpace(data.SelectedVariant) ? "Variant C" : data.SelectedVariant;
        var folder = BeatMusicDebugPathResolver.ResolveDebugFolder(cardId, variant, segmentStart, duration);
        var warnings = new List<BeatMusicRenderPackageMessage>();
        var failures = new List<BeatMusicRenderPackageMessage>();

        var preparedAudio = Path.Combine(folder, "beat_audio_segment.wav");
        // A failed cut is only a warning: the package still counts as ready when nothing else
        // failed, and PreparedAudioPath stays empty.
        var audioPrepared = TryCutAudio(data.MusicAudioPath, segmentStart, duration, preparedAudio, out var audioReason);
        if (!audioPrepared)
        {
            warnings.Add(new BeatMusicRenderPackageMessage("AudioFallback", "Music segment was not cut; the original file plays from the segment start. " + audioReason));
        }

        var slots = new List<BeatMusicPreparedMediaSlot>();
        var index = 0;
        // Sorting by start means index, the still file names and the segment ids follow timeline
        // order.
        foreach (var slot in data.MediaSlots.OrderBy(x => x.StartSeconds))
        {
            // Start falls in [0, duration] and end in [start, duration]. For example, with
            // duration 15 a slot at 14..20 becomes 14..15, and a slot at 18..20 becomes 15..15 and
            // is dropped below.
            var start = Math.Clamp(slot.StartSeconds, 0, duration);
            var end = Math.Clamp(slot.EndSeconds, start, duration);
            // Slots shorter than 20 ms are skipped before index moves on, so the numbering of kept
            // slots has no gaps.
            if (end - start < 0.02)
            {
                continue;
            }

            // A missing file still yields a slot marked "Missing", plus a failure that makes
            // AllInputsReady false.
            var exists = !string.IsNullOrWhiteSpace(slot.SourcePath) && File.Exists(slot.SourcePath);
            if (!exists)
            {
                failures.Add(new BeatMusicRenderPackageMessage("MissingMedia", $"{slot.Label}: file not found ({Path.GetFileName(slot.SourcePath ?? string.Empty)})."));
            }

            // The kind or the path alone can make a slot a clip, whatever its declared kind.
            var isClip = slot.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase) || BeatMusicComposerService.IsVideoPath(slot.SourcePath ?? string.Empty);
            // Only clips keep a source offset; images always start their window at 0.
            var sourceIn = isClip ? Math.Max(0, slot.SourceOffsetSeconds) : 0;
            // The id is derived only from card, position, path and offset to three decimals, so
            // materializing the same plan again gives the same ids.
            var segmentId = StableGuid(cardId, index, slot.SourcePath ?? string.Empty, sourceIn).ToString();
            // Only existing stills are converted; clips and missing files never get a prepared
            // file.
            var prepared = !isClip && exists ? TryPrepareStillAsVideo(slot.SourcePath!, end - start, Path.Combine(folder, $"beat_still_{index:000}.mp4"), warnings) : string.Empty;
            // A missing clip still counts as video here, but PreparedAsVideo and the "Bound" state
            // below also require the file to exist.
            var isVideo = isClip || prepared.Length > 0;
            slots.Add(new BeatMusicPreparedMediaSlot(
                slot.Label,
                isClip ? "Clip" : "Image",
                slot.SourcePath ?? string.Empty,
                prepared,
                Math.Round(start, 3),
                Math.Round(end, 3),
                Math.Round(sourceIn, 3),
                Math.Round(sourceIn + (end - start), 3),
                slot.Role,
                exists ? "Ready" : "Missing",
                isClip ? "Clip plays its source window in place." : isVideo ? "Still looped into a video segment." : "Still image.")
            {
                OriginalKind = isClip ? "Clip" : "Image",
                RenderKind = isVideo ? "Video" : "Image",
                PreparedAsVideo = isVideo && exists,
                SourceOffsetApplied = isClip,
                RawVideoSegmentId = isVideo ? segmentId : string.Empty,
                MediaUnitId = isVideo ? "BeatMedia:" + segmentId : string.Empty,
                GroupId = isVideo ? "BeatGroup:" + segmentId : string.Empty,
                VideoBindingState = isVideo && exists ? "Bound" : "NotVideo",
                StructureCarrierPath = prepared.Length > 0 ? slot.SourcePath! : string.Empty,
                ClipMotionIntensity = slot.ClipMotionIntensity,
                ClipActionPeakSeconds = slot.ClipActionPeakSeconds,
                ClipDropAlignmentConfidence = slot.ClipDropAlignmentConfidence,
                ClipTrimSafetyScore = slot.ClipTrimSafetyScore,
                ClipLoopSafetyScore = slot.ClipLoopSafetyScore
            });
            index++;
        }

        if (slots.Count == 0)
        {
            failures.Add(new BeatMusicRenderPackageMessage("NoMediaSlots", "The beat plan has no media slots."));
        }

        var events = BeatFxProEventBuilder.Build(data, duration);
        // This first package has no debug path; it is what gets written to JSON, and the returned
        // copy below carries the path the writer gave back.
        var package = CreatePackage(cardId, data, variant, duration, segmentStart, preparedAudio, audioPrepared, slots, events, warnings, failures, folder, string.Empty);
        var debugPath = BeatMusicRenderPackageDebugWriter.Write(package);
        Log.Information(
            "[BEAT_RENDER_MATERIALIZE_OK] Card={CardId} Variant={Variant} Slots={Slots} Events={Events} AudioPrepared={Audio} Failures={Failures}",
            cardId,
            variant,
            slots.Count,
            events.Count,
            audioPrepared,
            failures.Count);
        return CreatePackage(cardId, data, variant, duration, segmentStart, preparedAudio, audioPrepared, slots, events, warnings, failures, folder, debugPath);
    }

    private static BeatMusicRenderPackage CreatePackage(
        Guid cardId,
        BeatMusicCardData data,
        string variant,
        double duration,
        double segmentStart,
        string preparedAudio,
        bool audioPrepared,
        IReadOnlyList<BeatMusicPreparedMediaSlot> slots,
        IReadOnlyList<BeatFxProEvent> events,
        IReadOnlyList<BeatMusicRenderPackageMessage> warnings,
        IReadOnlyList<BeatMusicRenderPackageMessage> failures,
        string folder,
        string debugPath) => new()
    {
        CardId = cardId,
        VariantName = variant,
        TargetDurationSeconds = duration,
        MusicSegmentStartSeconds = segmentStart,
        MusicSegmentEndSeconds = segmentStart + duration,
        OriginalAudioPath = data.MusicAudioPath ?? string.Empty,
        PreparedAudioPath = audioPrepared ? preparedAudio : string.Empty,
        AudioPrepared = audioPrepared,
        MediaSlots = slots,
        EffectEvents = events,
        Warnings = warnings,
        Failures = failures,
        AllInputsReady = failures.Count == 0,
        DebugJsonPath = debugPath,
        PackageFolder = folder
    };

    /// <summary>
    /// The cut is kept only when the file is larger than a 44-byte PCM WAV header, so a header with
    /// no samples counts as failure. The start is at least 0 and the length at least 0.1 s.
    /// </summary>
    private static bool TryCutAudio(string? sourcePath, double startSeconds, double durationSeconds, string outputPath, out string reason)
    {
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            reason = "music file missing";
            return false;
        }

        try
        {
            using var reader = new AudioFileReader(sourcePath);
            var provider = new OffsetSampleProvider(reader)
            {
                SkipOver = TimeSpan.FromSeconds(Math.Max(0, startSeconds)),
                Take = TimeSpan.FromSeconds(Math.Max(0.1, durationSeconds))
            };
            WaveFileWriter.CreateWaveFile16(outputPath, provider);
            return File.Exists(outputPath) && new FileInfo(outputPath).Length > 44;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            Log.Warning(ex, "[BEAT_RENDER_AUDIO_CUT_FAIL] Source={Source}", Path.GetFileName(sourcePath));
            return false;
        }
    }

    /// <summary>
    /// Loops the still into an H.264 file cover-fitted to the 1080x1920 output at the settings'
    /// frame rate, one frame longer than the slot so that a slide cut at the slot end still has a
    /// frame. Returns the file, or an empty string after a warning when FFmpeg is missing or fails.
    /// </summary>
    private static string TryPrepareStillAsVideo(string stillPath, double seconds, string outputPath, List<BeatMusicRenderPackageMessage> warnings)
    {
        var fps = SettingsService.Current.Fps > 0 ? SettingsService.Current.Fps : 30;
        // For example, a 2.5 s slot at 30 fps needs ceil(75) + 1 = 76 frames.
        var frames = (int)Math.Ceiling(seconds * fps) + 1;
        // loop=-1:size=1 repeats the single decoded frame without end, so -frames:v is what ends
        // the output. Scale-up followed by crop fills 1080x1920 without bars.
        var args = $"-y -hide_banner -loglevel error -framerate {fps} -i \"{stillPath}\" -frames:v {frames} " +
            $"-vf \"loop=loop=-1:size=1,scale=1080:1920:force_original_aspect_ratio=increase,crop=1080:1920,setsar=1,format=yuv420p\" -c:v libx264 -preset veryfast -an \"{outputPath}\"";
        try
        {
            var ffmpeg = FfmpegHelper.GetResolvedFfmpegPath() ?? SettingsService.Current.FfmpegPath;
            // Blocks on the async runner with no cancellation, so a hanging FFmpeg holds the
            // materialization.
            var result = FfmpegProcessRunner.RunAsync(ffmpeg, args, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
            if (result.Success && File.Exists(outputPath))
            {
                return outputPath;
            }

            warnings.Add(new BeatMusicRenderPackageMessage("StillVideoFallback", $"{Path.GetFileName(stillPath)} stays a still: FFmpeg exited with {result.ExitCode}. {result.StdErr.Trim()}"));
        }
        catch (Exception ex)
        {
            warnings.Add(new BeatMusicRenderPackageMessage("StillVideoFallback", $"{Path.GetFileName(stillPath)} stays a still: {ex.GetType().Name}: {ex.Message}"));
        }

        return string.Empty;
    }

    /// <summary>
    /// Equal inputs give equal GUIDs because MD5 is deterministic; the result carries no UUID
    /// version bits.
    /// </summary>
    private static Guid StableGuid(Guid cardId, int index, string path, double sourceIn)
    {
        var text = $"{cardId:N}|{index}|{path}|{sourceIn:0.000}";
        var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        return new Guid(hash);
    }
}
