/*
 * Turns an atmosphere segment plan and an ambient render plan into a bake manifest with one
 * request per segment, ordered by start time and then event id. Build first creates base requests
 * with resolved input and output paths and file-existence checks. It then computes a payload set
 * hash and rewrites each request through WithSharedHashes, which adds shader, material and map
 * version hashes, a strict cache key and a new output path. The manifest hash and the per-kind set
 * hashes are all computed from the rewritten requests. Existence flags come from the file system
 * when the plan is built, so two runs over the same plans can give different manifests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// One segment's bake job. Build never sets Width, Height, FrameRate or RequiresGpuStack, and
/// WithSharedHashes copies them unchanged, so every request from this planner keeps 1080x1920 at 30
/// fps with the GPU stack required.
/// </summary>
public sealed class SceneDirectorAmbientSegmentBakeRequest
{
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public string RequestId { get; init; } = string.Empty;
    public Guid EventId { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public string SegmentHash { get; init; } = string.Empty;
    public string AmbientLayerPayloadHash { get; init; } = string.Empty;
    public SceneDirectorAmbientLayerPayload AmbientLayerPayload { get; init; } = SceneDirectorAmbientLayerPayload.Empty;
    public string SegmentPlanHash { get; init; } = string.Empty;
    public string RenderPlanHash { get; init; } = string.Empty;
    public string TrackHash { get; init; } = string.Empty;
    public string CacheKey { get; init; } = string.Empty;
    public string CleanBasePreviewPath { get; init; } = string.Empty;
    public string CleanBaseAssetId { get; init; } = string.Empty;
    /// <summary>
    /// WithSharedHashes sets this to MaterializedInputPath; base requests created in Build leave it
    /// empty.
    /// </summary>
    public string InputVideoPath { get; init; } = string.Empty;
    public string OutputVideoPath { get; init; } = string.Empty;
    public string OutputFrameDirectory { get; init; } = string.Empty;
    public string MaterializedInputPath { get; init; } = string.Empty;
    /// <summary>
    /// WithSharedHashes gives this and OutputVideoPath the same strict-bake path.
    /// </summary>
    public string ExpectedOutputPath { get; init; } = string.Empty;
    public string ShaderVersionHash { get; init; } = string.Empty;
    public string CompiledPixelShaderHash { get; init; } = string.Empty;
    public string MaterialVersionHash { get; init; } = string.Empty;
    public string MapVersionHash { get; init; } = string.Empty;
    public string DepthMapHash { get; init; } = string.Empty;
    public string SupportMapHash { get; init; } = string.Empty;
    public string ProtectionMapHash { get; init; } = string.Empty;
    public string MaterialBindingProofHash { get; init; } = string.Empty;
    public string AmbientLayerPayloadSetHash { get; init; } = string.Empty;
    public string QualityTier { get; init; } = "PreviewTruth";
    public int Width { get; init; } = 1080;
    public int Height { get; init; } = 1920;
    public double FrameRate { get; init; } = 30d;
    public double SegmentStartSeconds { get; init; }
    public double SegmentEndSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double SourceOffsetSeconds { get; init; }
    public bool RequiresGpuStack { get; init; } = true;
    public bool RequiresGpuBake { get; init; } = true;
    /// <summary>
    /// A snapshot taken when the request is built; nothing here refreshes it afterwards.
    /// </summary>
    public bool MaterializedInputExistsAtPlanningTime { get; init; }
    public bool OutputExistsAtPlanningTime { get; init; }
    /// <summary>
    /// Build sets "Planned" or "Ready"; BakeState is set to "AwaitingGpuAmbientBake" or
    /// "AmbientOutputReady".
    /// </summary>
    public string MaterializationState { get; init; } = "Planned";
    public string BakeState { get; init; } = "Planned";
    /// <summary>
    /// Keys are compared case-insensitively, and WithSharedHashes keeps this when it copies the
    /// dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

internal static class SceneDirectorAmbientSegmentBakePlanner
{
    public static SceneDirectorAmbientSegmentBakeManifest Build(
        SceneDirectorAtmosphereSegmentPlan segmentPlan,
        SceneDirectorAmbientRenderPlan renderPlan)
    {
        // A null plan becomes an empty one, so null input yields a manifest with zero requests
        // instead of an exception.
        segmentPlan ??= new SceneDirectorAtmosphereSegmentPlan();
        renderPlan ??= new SceneDirectorAmbientRenderPlan();

        var requests = new List<SceneDirectorAmbientSegmentBakeRequest>();
        // A stable order keeps the manifest and set hashes reproducible; segments with equal start
        // times are ordered by EventId.
        foreach (SceneDirectorAtmosphereSegment segment in segmentPlan.Segments.OrderBy(x => x.StartSeconds).ThenBy(x => x.EventId))
        {
            string materializedInputPath = SceneDirectorAmbientSegmentCache.ResolveMaterializedInputPath(
                segmentPlan.CleanBasePreviewPath,
                segment);
            // An explicit segment OutputPath takes precedence over the cache-derived path. This
            // path and its existence flag are provisional, because WithSharedHashes replaces
            // ExpectedOutputPath with the strict-bake path and checks that path again.
            string expectedOutputPath = string.IsNullOrWhiteSpace(segment.OutputPath)
                ? SceneDirectorAmbientSegmentCache.ResolveOutputPath(segmentPlan.CleanBasePreviewPath, segment)
                : segment.OutputPath;
            // A blank path counts as missing without touching the disk.
            bool materializedInputExists = !string.IsNullOrWhiteSpace(materializedInputPath) &&
                                           File.Exists(materializedInputPath);
            bool outputExists = !string.IsNullOrWhiteSpace(expectedOutputPath) && File.Exists(expectedOutputPath);

            // Base metadata that WithSharedHashes copies and extends with nine version-hash and
            // policy keys.
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["SceneDirectorLayerMode"] = "Atmosphere",
                ["SceneDirectorSegmentCacheRole"] = "AtmosphereSegment",
                ["SceneDirectorMaterializedInputRole"] = "CleanBaseSegmentInput",
                ["SceneDirectorSourceOffsetRule"] = "SegmentStart",
                ["SceneDirectorRenderPlanHash"] = renderPlan.PlanHash,
                ["SceneDirectorSharedPlanIdentityHash"] = renderPlan.SharedPlanIdentityHash,
                ["SceneDirectorPreviewPlanHash"] = renderPlan.PreviewPlanHash,
                ["SceneDirectorFinalPlanHash"] = renderPlan.FinalPlanHash,
                ["SceneDirectorPreviewFinalContractHash"] = renderPlan.PreviewFinalContractHash,
                ["SceneDirectorSegmentPlanHash"] = segmentPlan.PlanHash,
                ["SceneDirectorTrackHash"] = segmentPlan.TrackHash,
                ["SceneDirectorAmbientLayerPayloadHash"] = segment.AmbientLayerPayloadHash,
                ["SceneDirectorAmbientLayerModel"] = segment.AmbientLayerPayload.LayerModelVersion
            };

            requests.Add(new SceneDirectorAmbientSegmentBakeRequest
            {
                RequestId = SceneDirectorAmbientSegmentCache.BuildRequestId(renderPlan, segment),
                EventId = segment.EventId,
                EffectId = segment.EffectId,
                SegmentHash = segment.SegmentHash,
                AmbientLayerPayloadHash = segment.AmbientLayerPayloadHash,
                AmbientLayerPayload = segment.AmbientLayerPayload,
                SegmentPlanHash = segmentPlan.PlanHash,
                RenderPlanHash = renderPlan.PlanHash,
                TrackHash = segmentPlan.TrackHash,
                CacheKey = segment.CacheKey,
                CleanBasePreviewPath = segmentPlan.CleanBasePreviewPath,
                CleanBaseAssetId = segmentPlan.CleanBaseAssetId,
                MaterializedInputPath = materializedInputPath,
                ExpectedOutputPath = expectedOutputPath,
                QualityTier = segment.QualityTier,
                SegmentStartSeconds = segment.StartSeconds,
                SegmentEndSeconds = segment.EndSeconds,
                DurationSeconds = Math.Max(0d, segment.EndSeconds - segment.StartSeconds),
                SourceOffsetSeconds = segment.SourceOffsetSeconds,
                MaterializedInputExistsAtPlanningTime = materializedInputExists,
                OutputExistsAtPlanningTime = outputExists,
                MaterializationState = materializedInputExists ? "Ready" : "Planned",
                BakeState = outputExists
                    ? "AmbientOutputReady"
                    : "AwaitingGpuAmbientBake",
                Metadata = metadata
            });
        }

        // Roots and version hashes are resolved once per Build and shared by every request.
        string cacheRoot = SceneDirectorAmbientSegmentCache.ResolveCacheRoot(segmentPlan.CleanBasePreviewPath);
        string inputRoot = SceneDirectorAmbientSegmentCache.ResolveMaterializedInputRoot(segmentPlan.CleanBasePreviewPath);
        // Computed before the rewrite. This is safe because the hash reads only EventId, EffectId
        // and AmbientLayerPayloadHash, and WithSharedHashes copies those fields unchanged.
        string payloadSetHash = BuildPayloadSetHash(requests);
        string shaderSetHash = SceneDirectorAmbientSegmentVersionHasher.ResolveShaderSetHash();
        string materialHash = SceneDirectorAmbientSegmentVersionHasher.ResolveMaterialVersionHash();
        requests = requests
            .Select(x => WithSharedHashes(x, payloadSetHash, shaderSetHash, materialHash))
            .ToList();
        // Allows 0.0005 s of drift: an offset of 2.0004 for a start of 2.0 passes, while 2.001
        // fails. With no requests, All returns true.
        bool allRequestsHaveSegmentStartAsSourceOffset = requests.All(x =>
            Math.Abs(x.SourceOffsetSeconds - x.SegmentStartSeconds) <= 0.0005d);
        int materializedInputReadyCount = requests.Count(x => x.MaterializedInputExistsAtPlanningTime);
        int readyOutputCount = requests.Count(x => x.OutputExistsAtPlanningTime);
        string proofRoot = SceneDirectorAmbientSegmentBakeArtifacts.ResolveProofRoot(segmentPlan.CleanBasePreviewPath);
        // Must run after the rewrite, since it hashes the strict cache paths, version hashes and
        // rechecked existence flags.
        string manifestHash = BuildManifestHash(segmentPlan, renderPlan, cacheRoot, inputRoot, proofRoot, payloadSetHash, requests);

        return new SceneDirectorAmbientSegmentBakeManifest
        {
            ManifestHash = manifestHash,
            SegmentPlanHash = segmentPlan.PlanHash,
            RenderPlanHash = renderPlan.PlanHash,
            TrackHash = segmentPlan.TrackHash,
            AmbientLayerPayloadSetHash = payloadSetHash,
            CleanBasePreviewPath = segmentPlan.CleanBasePreviewPath,
            CleanBaseAssetId = segmentPlan.CleanBaseAssetId,
            CacheRoot = cacheRoot,
            MaterializedInputRoot = inputRoot,
            ProofRoot = proofRoot,
            QualityTier = segmentPlan.QualityTier,
            ShaderVersionHash = shaderSetHash,
            CompiledPixelShaderSetHash = shaderSetHash,
            MaterialVersionHash = materialHash,
            MapVersionHash = BuildMapSetHash(requests),
            DepthMapSetHash = BuildDepthMapSetHash(requests),
            SupportMapSetHash = BuildSupportMapSetHash(requests),
            ProtectionMapSetHash = BuildProtectionMapSetHash(requests),
            MaterialBindingProofSetHash = BuildMaterialBindingProofSetHash(requests),
            TotalDurationSeconds = segmentPlan.TotalDurationSeconds,
            RequestCount = requests.Count,
            MaterializedInputReadyCount = materializedInputReadyCount,
            ReadyOutputCount = readyOutputCount,
            AllRequestsHaveSegmentStartAsSourceOffset = allRequestsHaveSegmentStartAsSourceOffset,
            AllMaterializedInputsReady = requests.Count > 0 && materializedInputReadyCount == requests.Count,
            AllBakedOutputsReady = requests.Count > 0 && readyOutputCount == requests.Count,
            Requests = requests
        };
    }

    /// <summary>
    /// Hashes a fixed list: ten header values, then sixteen values per request in list order.
    /// Reordering requests, adding a field or changing the order of the Add calls changes every
    /// manifest hash.
    /// </summary>
    private static string BuildManifestHash(
        SceneDirectorAtmosphereSegmentPlan segmentPlan,
        SceneDirectorAmbientRenderPlan renderPlan,
        string cacheRoot,
        string inputRoot,
        string proofRoot,
        string payloadSetHash,
        IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        // The two schema tags lead the list, so manifests built under a different tag pair cannot
        // share a hash input.
        var values = new List<object?>
        {
            "sd-ambient-truth-v1",
            "AmbientSegmentBakeManifestV2",
            segmentPlan.PlanHash,
            renderPlan.PlanHash,
            segmentPlan.TrackHash,
            segmentPlan.CleanBaseAssetId,
            cacheRoot,
            inputRoot,
            proofRoot,
            payloadSetHash
        };
        foreach (SceneDirectorAmbientSegmentBakeRequest request in requests)
        {
            values.Add(request.RequestId);
            values.Add(request.SegmentHash);
            values.Add(request.AmbientLayerPayloadHash);
            values.Add(request.MaterializedInputPath);
            values.Add(request.ExpectedOutputPath);
            values.Add(request.SourceOffsetSeconds);
            values.Add(request.ShaderVersionHash);
            values.Add(request.CompiledPixelShaderHash);
            values.Add(request.MaterialVersionHash);
            values.Add(request.MapVersionHash);
            values.Add(request.DepthMapHash);
            values.Add(request.SupportMapHash);
            values.Add(request.ProtectionMapHash);
            values.Add(request.MaterialBindingProofHash);
            // The existence flags are part of the hash, so the manifest hash changes as soon as an
            // input or output file appears on disk.
            values.Add(request.MaterializedInputExistsAtPlanningTime);
            values.Add(request.OutputExistsAtPlanningTime);
        }

        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    /// <summary>
    /// Returns a new request with version hashes, a strict cache key, a strict output path, a proof
    /// folder and extended metadata. The input request is left as it is. Values that depend on the
    /// whole set (payload set, shader set, material) are passed in so that they are resolved only
    /// once.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeRequest WithSharedHashes(
        SceneDirectorAmbientSegmentBakeRequest request,
        string payloadSetHash,
        string shaderSetHash,
        string materialHash)
    {
        // Resolved per effect, so requests with different EffectIds can carry different compiled
        // shader hashes.
        string compiledShaderHash = SceneDirectorAmbientSegmentVersionHasher.ResolveCompiledPixelShaderHash(request.EffectId);
        // A minimal segment with only identity and payload fields set. Timing and path fields stay
        // at their defaults, so the map hashes below can only reflect these six fields.
        var segment = new SceneDirectorAtmosphereSegment
        {
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            CacheKey = request.CacheKey,
            AmbientLayerPayloadHash = request.AmbientLayerPayloadHash,
            AmbientLayerPayload = request.AmbientLayerPayload
        };
        string depthHash = SceneDirectorAmbientSegmentVersionHasher.ResolveDepthMapVersionHash(segment);
        string supportHash = SceneDirectorAmbientSegmentVersionHasher.ResolveSupportMapVersionHash(segment);
        string protectionHash = SceneDirectorAmbientSegmentVersionHasher.ResolveProtectionMapVersionHash(segment);
        string mapHash = SceneDirectorAmbientSegmentVersionHasher.ResolveMapVersionHash(segment);
        // The binding proof chains the material hash with the depth, support and protection
        // hashes, so a change to any of them changes the proof.
        string proofHash = SceneDirectorAmbientSegmentVersionHasher.ResolveMaterialBindingProofHash(
            request.EffectId,
            materialHash,
            depthHash,
            supportHash,
            protectionHash);
        // The original segment cache key is combined with every version hash, so a change to a
        // shader, material or map gives a new key and therefore a new output path, instead of
        // reusing a stale bake.
        string cacheKey = SceneDirectorAmbientPlanHash.Build(
            "AmbientStrictBakeCache",
            request.CacheKey,
            shaderSetHash,
            compiledShaderHash,
            materialHash,
            mapHash,
            depthHash,
            supportHash,
            protectionHash,
            proofHash);
        // Takes the unchanged request, which still holds the original CacheKey, together with the
        // newly derived key.
        string expectedOutputPath = SceneDirectorAmbientSegmentCache.ResolveStrictBakeOutputPath(
            request.CleanBasePreviewPath,
            request,
            cacheKey);
        // The copy keeps the Build metadata, and these indexer assignments overwrite any
        // same-named key.
        var metadata = new Dictionary<string, string>(request.Metadata, StringComparer.OrdinalIgnoreCase)
        {
            ["SceneDirectorShaderVersionHash"] = shaderSetHash,
            ["SceneDirectorCompiledPixelShaderHash"] = compiledShaderHash,
            ["SceneDirectorMaterialVersionHash"] = materialHash,
            ["SceneDirectorMapVersionHash"] = mapHash,
            ["SceneDirectorDepthMapHash"] = depthHash,
            ["SceneDirectorSupportMapHash"] = supportHash,
            ["SceneDirectorProtectionMapHash"] = protectionHash,
            ["SceneDirectorMaterialBindingProofHash"] = proofHash,
            ["SceneDirectorStrictBakedPolicy"] = "StrictBaked"
        };
        return new SceneDirectorAmbientSegmentBakeRequest
        {
            SchemaVersion = request.SchemaVersion,
            RequestId = request.RequestId,
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            AmbientLayerPayloadHash = request.AmbientLayerPayloadHash,
            AmbientLayerPayload = request.AmbientLayerPayload,
            SegmentPlanHash = request.SegmentPlanHash,
            RenderPlanHash = request.RenderPlanHash,
            TrackHash = request.TrackHash,
            CacheKey = cacheKey,
            CleanBasePreviewPath = request.CleanBasePreviewPath,
            CleanBaseAssetId = request.CleanBaseAssetId,
            InputVideoPath = request.MaterializedInputPath,
            OutputVideoPath = expectedOutputPath,
            OutputFrameDirectory = SceneDirectorAmbientSegmentBakeArtifacts.ResolveProofFolder(request.CleanBasePreviewPath, request),
            MaterializedInputPath = request.MaterializedInputPath,
            ExpectedOutputPath = expectedOutputPath,
            ShaderVersionHash = shaderSetHash,
            CompiledPixelShaderHash = compiledShaderHash,
            MaterialVersionHash = materialHash,
            MapVersionHash = mapHash,
            DepthMapHash = depthHash,
            SupportMapHash = supportHash,
            ProtectionMapHash = protectionHash,
            MaterialBindingProofHash = proofHash,
            AmbientLayerPayloadSetHash = payloadSetHash,
            QualityTier = request.QualityTier,
            Width = request.Width,
            Height = request.Height,
            FrameRate = request.FrameRate,
            SegmentStartSeconds = request.SegmentStartSeconds,
            SegmentEndSeconds = request.SegmentEndSeconds,
            DurationSeconds = request.DurationSeconds,
            SourceOffsetSeconds = request.SourceOffsetSeconds,
            RequiresGpuStack = request.RequiresGpuStack,
            RequiresGpuBake = true,
            MaterializedInputExistsAtPlanningTime = request.MaterializedInputExistsAtPlanningTime,
            OutputExistsAtPlanningTime = !string.IsNullOrWhiteSpace(expectedOutputPath) && File.Exists(expectedOutputPath),
            MaterializationState = request.MaterializationState,
            BakeState = !string.IsNullOrWhiteSpace(expectedOutputPath) && File.Exists(expectedOutputPath)
                ? "AmbientOutputReady"
                : "AwaitingGpuAmbientBake",
            Metadata = metadata
        };
    }

    /// <summary>
    /// Each set helper hashes a kind tag followed by one value per request, in request order. The
    /// tag keeps the inputs for each kind of map distinct.
    /// </summary>
    private static string BuildMapSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?> { "AmbientMapSet" };
        values.AddRange(requests.Select(x => x.MapVersionHash));
        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    private static string BuildDepthMapSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?> { "AmbientDepthMapSet" };
        values.AddRange(requests.Select(x => x.DepthMapHash));
        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    private static string BuildSupportMapSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?> { "AmbientSupportMapSet" };
        values.AddRange(requests.Select(x => x.SupportMapHash));
        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    private static string BuildProtectionMapSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?> { "AmbientProtectionMapSet" };
        values.AddRange(requests.Select(x => x.ProtectionMapHash));
        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    private static string BuildMaterialBindingProofSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?> { "AmbientMaterialBindingProofSet" };
        values.AddRange(requests.Select(x => x.MaterialBindingProofHash));
        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }

    /// <summary>
    /// Hashes three identity fields per request after sorting again by start time and event id, so
    /// the result does not depend on the order of the list passed in.
    /// </summary>
    private static string BuildPayloadSetHash(IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> requests)
    {
        var values = new List<object?>
        {
            "sd-ambient-truth-v1",
            "AmbientLayerPayloadSetV1"
        };
        foreach (SceneDirectorAmbientSegmentBakeRequest request in requests
                     .OrderBy(x => x.SegmentStartSeconds)
                     .ThenBy(x => x.EventId))
        {
            values.Add(request.EventId);
            values.Add(request.EffectId);
            values.Add(request.AmbientLayerPayloadHash);
        }

        return SceneDirectorAmbientPlanHash.Build(values.ToArray());
    }
}
