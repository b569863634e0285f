/*
 * Contains two SceneDirector types. The first is a coordinator that returns a support-map bundle
 * for an RGBA frame, generating one only on a cache miss and storing it for later calls. The
 * second is an immutable intent profile that normalizes its inputs in the constructor, so readers
 * never see null text, a null pass list or out-of-range fusion and support thresholds.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal sealed class HeroFxGraphV2ImageRuntimeCoordinator
{
    private readonly HeroFxGraphV2SupportMapCache _cache;
    /// <summary>
    /// Without an injected cache each coordinator creates its own, so cached bundles are shared
    /// only between calls on the same instance.
    /// </summary>
    public HeroFxGraphV2ImageRuntimeCoordinator(HeroFxGraphV2SupportMapCache? cache = null) { _cache = cache ?? new HeroFxGraphV2SupportMapCache(64); }
    public HeroFxGraphV2SupportMapBundle Resolve(byte[] rgba, int width, int height, HeroFxGraphV2TargetScope scope, string eventId, string targetHash, int targetRevision)
    {
        // The lookup keys on event id, target hash and target revision with the detail pass off. A
        // new revision therefore forces a rebuild, while rgba, size and scope are not part of the
        // key.
        if (_cache.TryGet(eventId, targetHash, targetRevision, 0, detailPass: false, out HeroFxGraphV2SupportMapBundle cached)) return cached;
        HeroFxGraphV2SupportMapBundle bundle = HeroFxGraphV2SupportMapGenerator.BuildFromRgba(rgba, width, height, scope, eventId, targetHash, targetRevision, 0d, 384);
        // Stored with detailPass false to match the flag used in the lookup above.
        _cache.Store(bundle, detailPass: false);
        return bundle;
    }
}

internal sealed class HeroFxGraphV2IntentProfile
{
    public HeroFxGraphV2IntentProfile(HeroFxGraphV2EffectFamily family, int jobCode, string primaryJob, string emotionalRead, string motionGrammar, string sourceBehavior, string structureDependency, string depthBehavior, string materialBehavior, string peakBehavior, string dissipationBehavior, string forbiddenLook, IReadOnlyList<HeroFxGraphV2PassRole> requiredPasses, float minimumFusion, float minimumJobSupport, float maximumAreaPercent)
    {
        Family = family;
        JobCode = jobCode;
        PrimaryJob = primaryJob ?? string.Empty;
        EmotionalRead = emotionalRead ?? string.Empty;
        MotionGrammar = motionGrammar ?? string.Empty;
        SourceBehavior = sourceBehavior ?? string.Empty;
        StructureDependency = structureDependency ?? string.Empty;
        DepthBehavior = depthBehavior ?? string.Empty;
        MaterialBehavior = materialBehavior ?? string.Empty;
        PeakBehavior = peakBehavior ?? string.Empty;
        DissipationBehavior = dissipationBehavior ?? string.Empty;
        ForbiddenLook = forbiddenLook ?? string.Empty;
        // Null strings and a null pass list become empty values.
        RequiredPasses = requiredPasses ?? Array.Empty<HeroFxGraphV2PassRole>();
        // The fusion and job-support minimums are clamped into 0..1, so 1.4 becomes 1 and -0.2
        // becomes 0. The maximum area is raised to at least 0.1.
        MinimumFusion = Clamp01(minimumFusion);
        MinimumJobSupport = Clamp01(minimumJobSupport);
        MaximumAreaPercent = Math.Max(.1f, maximumAreaPercent);
    }
    public HeroFxGraphV2EffectFamily Family { get; }
    public int JobCode { get; }
    public string PrimaryJob { get; }
    public string EmotionalRead { get; }
    public string MotionGrammar { get; }
    public string SourceBehavior { get; }
    public string StructureDependency { get; }
    public string DepthBehavior { get; }
    public string MaterialBehavior { get; }
    public string PeakBehavior { get; }
    public string DissipationBehavior { get; }
    public string ForbiddenLook { get; }
    public IReadOnlyList<HeroFxGraphV2PassRole> RequiredPasses { get; }
    public float MinimumFusion { get; }
    public float MinimumJobSupport { get; }
    public float MaximumAreaPercent { get; }
    /// <summary>
    /// Linear scan of the required passes; an empty list requires nothing.
    /// </summary>
    public bool Requires(HeroFxGraphV2PassRole role) { for (int i = 0; i < RequiredPasses.Count; i++) if (RequiredPasses[i] == role) return true; return false; }
    /// <summary>
    /// NaN and both infinities map to 0, so positive infinity becomes 0 rather than 1.
    /// </summary>
    private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0 : value < 0 ? 0 : value > 1 ? 1 : value;
}
