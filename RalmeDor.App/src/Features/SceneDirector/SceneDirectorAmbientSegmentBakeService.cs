/*
 * Turns a manifest of ambient-layer segment requests into encoded segment videos and one summary
 * result. Bake checks the runtime flag, then the request count, then FFmpeg, and returns early
 * with a warning or failure when any check fails. Otherwise it walks the requests in segment
 * order, and each one reuses an existing output, becomes a Failed item when its input is missing,
 * or is rendered through a job. BuildJob, BuildEffectParams and BuildStringMetadata turn one
 * request into the renderer's job. BuildResult folds the items, warnings and failures into counts,
 * a readiness flag and a hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientSegmentBakeService
{
    /// <summary>
    /// Every entry from this class carries a Component property with the class name, so its lines
    /// can be filtered in the shared Serilog output.
    /// </summary>
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", nameof(SceneDirectorAmbientSegmentBakeService));

    /// <summary>
    /// Problems such as missing FFmpeg or missing inputs are reported as warnings, failures or
    /// Failed items instead of exceptions. A null manifest is replaced with a default one so the
    /// checks below never dereference null.
    /// </summary>
    public static SceneDirectorAmbientSegmentBakeResult Bake(SceneDirectorAmbientSegmentBakeManifest manifest)
    {
        manifest ??= new SceneDirectorAmbientSegmentBakeManifest();
        var items = new List<SceneDirectorAmbientSegmentBakeResultItem>();
        var warnings = new List<string>();
        var failures = new List<string>();
        // FFmpeg is resolved before the early returns so that every result, including a disabled
        // one, reports the path and whether it exists.
        string ffmpegPath = ResolveFfmpegPath();
        bool ffmpegAvailable = !string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(ffmpegPath);
        if (!SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime)
        {
            warnings.Add(SceneDirectorAmbientRuntimeFlags.DisabledReason);
            return BuildResult(manifest, ffmpegPath, ffmpegAvailable, items, warnings, failures);
        }

        if (manifest.RequestCount == 0)
        {
            warnings.Add("No ambient bake requests.");
            return BuildResult(manifest, ffmpegPath, ffmpegAvailable, items, warnings, failures);
        }

        // Without FFmpeg nothing can be encoded, so this counts as a failure rather than a warning
        // and no items are produced.
        if (!ffmpegAvailable)
        {
            failures.Add("FFmpeg unavailable; strict baked ambient segment output cannot be encoded.");
            return BuildResult(manifest, ffmpegPath, false, items, warnings, failures);
        }

        var renderer = new SceneDirectorAmbientSegmentRenderer();
        // Requests are ordered by segment start and ties are broken by EventId, so the same
        // manifest always yields Items in the same order.
        foreach (var request in manifest.Requests.OrderBy(x => x.SegmentStartSeconds).ThenBy(x => x.EventId))
        {
            // Explicit paths on the request win; blank ones fall back to MaterializedInputPath and
            // ExpectedOutputPath.
            string input = string.IsNullOrWhiteSpace(request.InputVideoPath) ? request.MaterializedInputPath : request.InputVideoPath;
            string output = string.IsNullOrWhiteSpace(request.OutputVideoPath) ? request.ExpectedOutputPath : request.OutputVideoPath;
            string proofFolder = SceneDirectorAmbientSegmentBakeArtifacts.ResolveProofFolder(manifest.CleanBasePreviewPath, request);
            // An output larger than 512 bytes is treated as already baked and is not rendered
            // again. This check runs before the input check, so a reused segment does not need its
            // input to still exist. The proof export still runs, so the reused item carries
            // pixel-delta and texture scores.
            if (File.Exists(output) && new FileInfo(output).Length > 512)
            {
                var proof = SceneDirectorAmbientSegmentProofExporter.Export(BuildJob(request, input, output, proofFolder), ffmpegPath);
                items.Add(BuildReused(request, input, output, proofFolder, proof.PixelDeltaScore, proof.TextureProofScore));
                continue;
            }

            // A missing input becomes a Failed item and the loop moves on, so one bad request does
            // not stop the rest.
            if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
            {
                items.Add(BuildFailed(request, input, output, proofFolder, "Materialized clean-base segment input is missing."));
                continue;
            }

            var job = BuildJob(request, input, output, proofFolder);
            // The render is awaited synchronously and without cancellation, so each segment
            // finishes before the next one starts and Bake blocks its caller for the whole batch.
            var item = renderer.RenderAsync(job, ffmpegPath, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            items.Add(item);
        }

        // Failed items, whether from a missing input or from the renderer, are copied into the
        // failure list. Any one of them makes AllBakedOutputsReady false in BuildResult.
        foreach (var failed in items.Where(x => string.Equals(x.State, "Failed", StringComparison.OrdinalIgnoreCase)))
            failures.Add("Bake failed for " + failed.RequestId + ": " + failed.Reason);

        return BuildResult(manifest, ffmpegPath, true, items, warnings, failures);
    }

    /// <summary>
    /// A width, height or frame rate of zero or less falls back to 1080, 1920 and 30. For example,
    /// Width 0 with Height 1920 gives a 1080x1920 job. The result-item builders still copy the raw
    /// request values.
    /// </summary>
    private static SceneDirectorAmbientSegmentRenderJob BuildJob(SceneDirectorAmbientSegmentBakeRequest request, string input, string output, string proof)
    {
        return new SceneDirectorAmbientSegmentRenderJob
        {
            Request = request,
            InputVideoPath = input,
            OutputVideoPath = output,
            ProofFolder = proof,
            Width = request.Width > 0 ? request.Width : 1080,
            Height = request.Height > 0 ? request.Height : 1920,
            FrameRate = request.FrameRate > 0 ? request.FrameRate : 30,
            EffectParams = BuildEffectParams(request),
            StringMetadata = BuildStringMetadata(request)
        };
    }

    /// <summary>
    /// Times are relative to the segment clip: start and source offset are 0, the end is the
    /// duration floored at 0.01, and the absolute segment start is carried in its own key. Fades
    /// scale with duration and are clamped. A 2 s segment gets fadeIn 0.1 and fadeOut 0.44, a 5 s
    /// segment gets 0.12 and 0.85, and a 0.2 s segment gets 0.02 and 0.08.
    /// </summary>
    private static Dictionary<string, double> BuildEffectParams(SceneDirectorAmbientSegmentBakeRequest request)
    {
        // Keys compare case-insensitively. Strength is floored at 0.05 and written under three
        // names. Each binding-ready flag is 1.0 when its hash is non-blank, and StableDouble
        // reduces the proof hash itself to a number.
        var p = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["sceneDirectorAmbientSegmentBake"] = 1.0,
            ["sceneDirectorAmbientLayer"] = 1.0,
            ["sceneDirectorVisualOwner"] = 1.0,
            ["sceneDirectorFinalProofRequired"] = 1.0,
            ["sceneDirectorCacheEligible"] = 0.0,
            ["sceneDirectorStartSec"] = 0.0,
            ["sceneDirectorEndSec"] = Math.Max(0.01, request.DurationSeconds),
            ["sceneDirectorSourceOffsetSeconds"] = 0.0,
            ["sceneDirectorAtmosphereSegmentStartSec"] = request.SegmentStartSeconds,
            ["startSec"] = 0.0,
            ["endSec"] = Math.Max(0.01, request.DurationSeconds),
            ["fadeInSec"] = Math.Min(0.12, Math.Max(0.02, request.DurationSeconds * 0.05)),
            ["fadeOutSec"] = Math.Min(0.85, Math.Max(0.08, request.DurationSeconds * 0.22)),
            ["Intensity"] = Math.Max(0.05, request.AmbientLayerPayload.Strength),
            ["Strength"] = Math.Max(0.05, request.AmbientLayerPayload.Strength),
            ["Amount"] = Math.Max(0.05, request.AmbientLayerPayload.Strength),
            ["Density"] = Math.Max(0.05, request.AmbientLayerPayload.MidDensity),
            ["Lens"] = request.AmbientLayerPayload.LensDensity,
            ["Texture"] = request.AmbientLayerPayload.TextureAmount,
            ["Depth"] = request.AmbientLayerPayload.DepthAmount,
            ["Direction"] = request.AmbientLayerPayload.Direction01,
            ["Speed"] = request.AmbientLayerPayload.WorldSpeed,
            ["Turbulence"] = request.AmbientLayerPayload.Turbulence,
            ["sdAmbientSegmentBakeTruth"] = 1.0,
            ["sdAmbientPreviewVisibilityFloor"] = 0.42,
            ["sdAmbientMaterialBindingCriticalReady"] = string.IsNullOrWhiteSpace(request.MaterialBindingProofHash) ? 0.0 : 1.0,
            ["sdAmbientMaterialBindingDepthReady"] = string.IsNullOrWhiteSpace(request.DepthMapHash) ? 0.0 : 1.0,
            ["sdAmbientMaterialBindingSupportReady"] = string.IsNullOrWhiteSpace(request.SupportMapHash) ? 0.0 : 1.0,
            ["sdAmbientMaterialBindingAtlasReady"] = string.IsNullOrWhiteSpace(request.MaterialVersionHash) ? 0.0 : 1.0,
            ["sdAmbientMaterialBindingProtectionReady"] = string.IsNullOrWhiteSpace(request.ProtectionMapHash) ? 0.0 : 1.0,
            ["sdAmbientMaterialBindingProofHash"] = StableDouble(request.MaterialBindingProofHash)
        };
        // The payload's numeric params are stamped after the fixed entries, into the same
        // case-insensitive dictionary.
        SceneDirectorAmbientLayerPayloadBuilder.StampNumericParams(p, request.AmbientLayerPayload);
        return p;
    }

    /// <summary>
    /// Ties the rendered job back to its event, segment, plans and expected output path. The event
    /// id uses the hyphenated "D" format.
    /// </summary>
    private static Dictionary<string, string> BuildStringMetadata(SceneDirectorAmbientSegmentBakeRequest request)
    {
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SceneDirectorEventId"] = request.EventId.ToString("D"),
            ["SceneDirectorAmbientSegmentBake"] = "true",
            ["SceneDirectorAmbientSegmentHash"] = request.SegmentHash,
            ["SceneDirectorAmbientSegmentPlanHash"] = request.SegmentPlanHash,
            ["SceneDirectorAmbientRenderPlanHash"] = request.RenderPlanHash,
            ["SceneDirectorAmbientBakedOutputPath"] = request.ExpectedOutputPath,
            ["SceneDirectorSourceOffsetRule"] = "SegmentStart"
        };
        SceneDirectorAmbientLayerPayloadBuilder.StampStringParams(m, request.AmbientLayerPayload);
        return m;
    }

    /// <summary>
    /// FrameCount is 0 because nothing was rendered in this run, and OutputBytes is read from the
    /// existing file. The scores come from the proof export in Bake.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeResultItem BuildReused(SceneDirectorAmbientSegmentBakeRequest request, string input, string output, string proof, double pixelDelta, double textureProof)
    {
        return new SceneDirectorAmbientSegmentBakeResultItem
        {
            RequestId = request.RequestId,
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            InputPath = input,
            OutputPath = output,
            ProofFolder = proof,
            State = "Reused",
            Reason = "Existing ambient-baked segment output reused",
            StartSeconds = request.SegmentStartSeconds,
            DurationSeconds = request.DurationSeconds,
            SourceOffsetSeconds = request.SourceOffsetSeconds,
            FrameCount = 0,
            Width = request.Width,
            Height = request.Height,
            FrameRate = request.FrameRate,
            OutputBytes = new FileInfo(output).Length,
            PixelDeltaScore = pixelDelta,
            TextureProofScore = textureProof
        };
    }

    /// <summary>
    /// OutputBytes, FrameCount and the proof scores keep their defaults.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeResultItem BuildFailed(SceneDirectorAmbientSegmentBakeRequest request, string input, string output, string proof, string reason)
    {
        return new SceneDirectorAmbientSegmentBakeResultItem
        {
            RequestId = request.RequestId,
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            InputPath = input,
            OutputPath = output,
            ProofFolder = proof,
            State = "Failed",
            Reason = reason,
            StartSeconds = request.SegmentStartSeconds,
            DurationSeconds = request.DurationSeconds,
            SourceOffsetSeconds = request.SourceOffsetSeconds,
            Width = request.Width,
            Height = request.Height,
            FrameRate = request.FrameRate
        };
    }

    /// <summary>
    /// The hash covers the manifest hash, the FFmpeg path and the total, created, reused and failed
    /// counts, but no per-item paths. Two runs with the same outcome counts therefore hash alike.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeResult BuildResult(SceneDirectorAmbientSegmentBakeManifest manifest, string ffmpegPath, bool ffmpegAvailable, IReadOnlyList<SceneDirectorAmbientSegmentBakeResultItem> items, IReadOnlyList<string> warnings, IReadOnlyList<string> failures)
    {
        string hash = SceneDirectorAmbientPlanHash.Build(new object?[]
        {
            "AmbientSegmentBakeResult", manifest.ManifestHash, ffmpegPath, items.Count,
            items.Count(x=>x.State=="Created"), items.Count(x=>x.State=="Reused"), items.Count(x=>x.State=="Failed")
        });
        // Ready needs at least one request, no failures, and every request ending Created or
        // Reused. For example, 3 requests with 2 Created and 1 Reused are ready, while 0 requests
        // never are.
        bool allReady = manifest.RequestCount > 0 && failures.Count == 0 && items.Count(x=>x.State=="Created" || x.State=="Reused") == manifest.RequestCount;
        // With verbose proof logs off the result is returned directly. The verbose branch adds a
        // log line and builds the same fields.
        if (!SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs)
        {
            return new SceneDirectorAmbientSegmentBakeResult
            {
                ResultHash = hash,
                ManifestHashBefore = manifest.ManifestHash,
                FfmpegPath = ffmpegPath,
                FfmpegAvailable = ffmpegAvailable,
                RequestCount = manifest.RequestCount,
                AttemptedCount = items.Count,
                CreatedCount = items.Count(x => x.State == "Created"),
                ReusedCount = items.Count(x => x.State == "Reused"),
                FailedCount = items.Count(x => x.State == "Failed"),
                AllBakedOutputsReady = allReady,
                Items = items,
                Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                Failures = failures.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }

        Log.Information(
            "[SD_AMBIENT_SEGMENT_BAKE_RESULT] Manifest={ManifestHash} Requests={Requests} Created={Created} Reused={Reused} Failed={Failed} AllBaked={AllBaked}",
            manifest.ManifestHash,
            manifest.RequestCount,
            items.Count(x=>x.State=="Created"),
            items.Count(x=>x.State=="Reused"),
            items.Count(x=>x.State=="Failed"),
            manifest.RequestCount > 0 && failures.Count == 0 && items.Count(x => x.State == "Created" || x.State == "Reused") == manifest.RequestCount);

        return new SceneDirectorAmbientSegmentBakeResult
        {
            ResultHash = hash,
            ManifestHashBefore = manifest.ManifestHash,
            FfmpegPath = ffmpegPath,
            FfmpegAvailable = ffmpegAvailable,
            RequestCount = manifest.RequestCount,
            AttemptedCount = items.Count,
            CreatedCount = items.Count(x => x.State == "Created"),
            ReusedCount = items.Count(x => x.State == "Reused"),
            FailedCount = items.Count(x => x.State == "Failed"),
            AllBakedOutputsReady = manifest.RequestCount > 0 && failures.Count == 0 && items.Count(x => x.State == "Created" || x.State == "Reused") == manifest.RequestCount,
            Items = items,
            Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Failures = failures.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Blank text maps to 0. Any other text gets an xor-then-multiply 64-bit hash over upper-cased
    /// characters, so the same string in any letter case gives the same value. The arithmetic wraps
    /// inside unchecked, and the modulus keeps the value below 9007199254740991, where a double
    /// holds every integer exactly, so the cast loses nothing.
    /// </summary>
    private static double StableDouble(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0.0;
        unchecked
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in text)
            {
                h ^= char.ToUpperInvariant(c);
                h *= 1099511628211UL;
            }
            return (double)(h % 9007199254740991UL);
        }
    }

    /// <summary>
    /// Prefers the helper's resolved path and falls back to the settings value. It returns an empty
    /// string when neither names an existing file, and Bake treats that as FFmpeg being
    /// unavailable.
    /// </summary>
    private static string ResolveFfmpegPath()
    {
        string resolved = FfmpegHelper.GetResolvedFfmpegPath();
        if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved)) return resolved;
        string fromSettings = SettingsService.Current?.FfmpegPath ?? string.Empty;
        return !string.IsNullOrWhiteSpace(fromSettings) && File.Exists(fromSettings) ? fromSettings : string.Empty;
    }
}
