/*
 * Writes visual proof for one baked ambient segment. When the runtime flag allows it, FFmpeg pulls
 * out the first frame of the input and of the baked output, builds a boosted difference image from
 * the two, and a summary with readiness flags, two scores and a hash is saved as JSON beside them.
 * Every FFmpeg step is best effort: missing tools or inputs skip it and process failures are only
 * logged, so the summary reports which files ended up existing instead of throwing. When the flag
 * is off, no files are touched and a summary carrying the disabled reason in ProofHash is
 * returned.
 */
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
namespace RalmeDor.App.Features.SceneDirector;
/// <summary>
/// The renderer receives this summary, and it is also serialized into the proof folder. The Ready
/// flags mirror whether each PNG existed after the FFmpeg steps ran.
/// </summary>
internal sealed class SceneDirectorAmbientSegmentProofSummary
{
    public string RequestId { get; init; } = string.Empty;
    public string EffectId { get; init; } = string.Empty;
    public string SourceFramePath { get; init; } = string.Empty;
    public string BakedFramePath { get; init; } = string.Empty;
    public string DeltaFramePath { get; init; } = string.Empty;
    public string ManifestPath { get; init; } = string.Empty;
    public string PlaylistPath { get; init; } = string.Empty;
    public double PixelDeltaScore { get; init; }
    public double TextureProofScore { get; init; }
    public bool SourceFrameReady { get; init; }
    public bool BakedFrameReady { get; init; }
    public bool DeltaFrameReady { get; init; }
    public string ProofHash { get; init; } = string.Empty;
}
internal static class SceneDirectorAmbientSegmentProofExporter
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorAmbientSegmentProofExporter));
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static SceneDirectorAmbientSegmentProofSummary Export(
        SceneDirectorAmbientSegmentRenderJob job,
        string? ffmpegPath)
    {
        // With proof export disabled, the null-conditional reads give empty ids when the job or
        // request is null, and ProofHash carries DisabledReason instead of a hash.
        if (!RalmeDor.Core.RenderEngineV2.Gpu.SceneDirectorAmbientRuntimeFlags.EnableAmbientProofFrameExport)
        {
            return new SceneDirectorAmbientSegmentProofSummary
            {
                RequestId = job?.Request?.RequestId ?? string.Empty,
                EffectId = job?.Request?.EffectId ?? string.Empty,
                PixelDeltaScore = 0.0,
                TextureProofScore = 0.0,
                ProofHash = RalmeDor.Core.RenderEngineV2.Gpu.SceneDirectorAmbientRuntimeFlags.DisabledReason
            };
        }

        Directory.CreateDirectory(job.ProofFolder);
        var source = Path.Combine(job.ProofFolder, "source_frame_000.png");
        var baked = Path.Combine(job.ProofFolder, "baked_frame_000.png");
        var delta = Path.Combine(job.ProofFolder, "delta_frame_000.png");
        var proof = Path.Combine(job.ProofFolder, "proof_summary.json");
        var manifest = Path.Combine(job.ProofFolder, "manifest.json");
        var playlist = Path.Combine(job.ProofFolder, "playlist.json");
        // Order matters: the delta step reads the two PNGs written by these calls, and TryDelta
        // does nothing if either one is absent.
        TryExtractFrame(ffmpegPath, job.InputVideoPath, source);
        TryExtractFrame(ffmpegPath, job.OutputVideoPath, baked);
        TryDelta(ffmpegPath, source, baked, delta);
        // Readiness comes from file existence after the steps, since Run reports no result. A
        // process still running after its 15 s wait may leave a file not yet written here.
        var sourceReady = File.Exists(source);
        var bakedReady = File.Exists(baked);
        var deltaReady = File.Exists(delta);
        // The scores are coarse. PixelDeltaScore is 1.0 whenever a delta image exists.
        // TextureProofScore is 0.70 when the baked frame PNG exists and is larger than 512 bytes,
        // otherwise 0.0, so a 300-byte baked PNG scores 0.0.
        var deltaScore = deltaReady ? 1.0 : 0.0;
        var textureScore = bakedReady && (new FileInfo(baked).Length > 512) ? 0.70 : 0.0;
        // The hash covers only the two request ids and the three flags, so it changes when a frame
        // becomes ready or goes missing, but not with image content.
        var proofHash = Hash(job.Request.RequestId, job.Request.SegmentHash, sourceReady, bakedReady, deltaReady);
        var summary = new SceneDirectorAmbientSegmentProofSummary
        {
            RequestId = job.Request.RequestId,
            EffectId = job.Request.EffectId,
            SourceFramePath = source,
            BakedFramePath = baked,
            DeltaFramePath = delta,
            ManifestPath = manifest,
            PlaylistPath = playlist,
            PixelDeltaScore = deltaScore,
            TextureProofScore = textureScore,
            SourceFrameReady = sourceReady,
            BakedFrameReady = bakedReady,
            DeltaFrameReady = deltaReady,
            ProofHash = proofHash
        };
        // manifest.json holds the bake request, while playlist.json and proof_summary.json both
        // receive the same summary. proof_summary.json is the file name the playlist builder uses
        // for ProofSummaryPath.
        File.WriteAllText(manifest, JsonSerializer.Serialize(job.Request, JsonOptions));
        File.WriteAllText(playlist, JsonSerializer.Serialize(summary, JsonOptions));
        File.WriteAllText(proof, JsonSerializer.Serialize(summary, JsonOptions));
        return summary;
    }

    /// <summary>
    /// Skips silently unless both the FFmpeg executable and the input file exist. The -ss 0 and
    /// -frames:v 1 options grab the first frame, and -y overwrites an earlier PNG.
    /// </summary>
    private static void TryExtractFrame(string? ffmpegPath, string input, string output)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath) ||
            string.IsNullOrWhiteSpace(input) || !File.Exists(input))
        {
            return;
        }
        Run(ffmpegPath, $"-y -hide_banner -loglevel error -ss 0 -i {Quote(input)} -frames:v 1 {Quote(output)}");
    }

    /// <summary>
    /// Blends the two frames in difference mode, then raises contrast by 5 and brightness by 0.05
    /// so small pixel changes become visible. It does not check the FFmpeg path itself and relies
    /// on Run to absorb a failed start.
    /// </summary>
    private static void TryDelta(string? ffmpegPath, string source, string baked, string output)
    {
        if (!File.Exists(source) || !File.Exists(baked)) return;
        Run(ffmpegPath, $"-y -hide_banner -loglevel error -i {Quote(source)} -i {Quote(baked)} -filter_complex \"blend=all_mode=difference,eq=contrast=5:brightness=0.05\" -frames:v 1 {Quote(output)}");
    }

    /// <summary>
    /// Starts FFmpeg without a shell or window and waits at most 15 seconds. The exit code and
    /// stderr are not read. Any exception, including one from an empty or missing executable path,
    /// is logged at Debug and dropped.
    /// </summary>
    private static void Run(string? ffmpegPath, string args)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath!,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(startInfo);
            if (process is null) return;
            process.WaitForExit(15000);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[SD_AMBIENT_SEGMENT_PROOF_EXPORT_SKIPPED]");
        }
    }

    /// <summary>
    /// Computes a 64-bit FNV-1a style hash over each token's invariant-culture text. Each character
    /// is upper-cased first, so case does not change the hash, and unchecked lets the multiply wrap
    /// around.
    /// </summary>
    private static string Hash(params object?[] tokens)
    {
        unchecked
        {
            ulong hash = 14695981039346656037;
            static void Add(ref ulong target, object? item)
            {
                var text = Convert.ToString(item, CultureInfo.InvariantCulture) ?? string.Empty;
                foreach (var ch in text)
                {
                    target ^= char.ToUpperInvariant(ch);
                    target *= 1099511628211;
                }
                // Mixing in a separator after each token keeps ("ab","c") and ("a","bc") apart. A
                // null token hashes as empty text.
                target ^= 31;
                target *= 1099511628211;
            }
            foreach (var item in tokens) Add(ref hash, item);
            // The result is rendered as 16 upper-case hex digits.
            return hash.ToString("X16", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Wraps a path in double quotes for the FFmpeg argument string and escapes inner quotes with a
    /// backslash, so a path with spaces stays one argument.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
