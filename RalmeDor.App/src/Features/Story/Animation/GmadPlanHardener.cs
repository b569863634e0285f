/*
 * Tightens a story effect plan in place before preview or render and reports what changed. Apply
 * first calls the fallback tuner on the snapshot, then runs NormalizeSegment and the hook
 * hardening hints on each ordered segment's parameter dictionary. It then applies the action
 * restraint to the whole plan and builds a parity fingerprint from the final state. It logs and
 * returns the three summaries. NormalizeSegment clamps known keys to fixed ranges, then caps them
 * further based on the snapshot's resolution status and target-binding quality.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Optimization;
using RalmeDor.App.Features.Story.Animation.HookV2;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Features.Story.Animation;

public static class GmadPlanHardener
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(GmadPlanHardener));
    /// <summary>
    /// One evaluator instance is shared by all calls to Apply.
    /// </summary>
    private static readonly ActionRestraintEvaluator ActionRestraint = new();

    public static GmadPlanHardeningResult Apply(VideoStoryCardData story, VideoStoryEffectPlan plan, GmadPlanSnapshot snapshot, bool isRenderPlan)
    {
        if (story == null) throw new ArgumentNullException(nameof(story));
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

        // The tuner runs before the segment loop, so anything it changes in the snapshot is in
        // place before NormalizeSegment reads Resolution and TargetBinding.
        var fallbackSummary = GmadFallbackTuner.Apply(snapshot, story);
        foreach (var segment in plan.OrderedSegments)
        {
            NormalizeSegment(segment, snapshot);
            // NormalizeSegment has already assigned EffectParams, so this ??= only reuses that
            // dictionary.
            HookGmadPolicyApplier.ApplyHardeningHints(segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase), snapshot);
        }

        var actionRestraint = ActionRestraint.Apply(plan, snapshot);
        // The fingerprint is built after every mutation in this method, so it reflects the
        // hardened plan rather than the incoming one.
        var fingerprint = GmadParityVerifier.BuildFingerprint(snapshot, plan);

        // A blank summary, or one starting with "No fallback applied", is treated as no change and
        // is not logged.
        if (!string.IsNullOrWhiteSpace(fallbackSummary) && !fallbackSummary.StartsWith("No fallback applied", StringComparison.OrdinalIgnoreCase))
        {
            Log.Information("[{Tag}] Source={Source} Family={Family} Detail={Detail}",
                "GMAD_FALLBACK_APPLIED",
                isRenderPlan ? "Render" : "Preview",
                snapshot.Resolution.PrimaryFamily,
                fallbackSummary);
        }

        if (actionRestraint.ChangedAnySegment)
        {
            Log.Information("[GMAD_YOUTUBE_RESTRAINT] Source={Source} Family={Family} Detail={Detail}",
                isRenderPlan ? "Render" : "Preview",
                snapshot.Resolution.PrimaryFamily,
                actionRestraint.Summary);
        }

        // The parity line is written on every call, so Preview and Render fingerprints for the
        // same input can be compared in the log.
        Log.Information("[{Tag}] Source={Source} Fingerprint={Fingerprint} Status={Status}",
            "GMAD_PREVIEW_RENDER_PARITY",
            isRenderPlan ? "Render" : "Preview",
            fingerprint,
            snapshot.Resolution.Status);

        return new GmadPlanHardeningResult
        {
            FallbackSummary = fallbackSummary,
            ParityFingerprint = fingerprint,
            ActionRestraintSummary = actionRestraint.Summary
        };
    }

    private static void NormalizeSegment(VideoStoryEffectSegment segment, GmadPlanSnapshot snapshot)
    {
        // A dictionary created here compares keys case-insensitively, so "intensity" and
        // "Intensity" name one entry. An existing dictionary keeps its own comparer, which may
        // keep them as two entries.
        var values = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // ClampInPlace leaves absent keys absent. For example, gmadRadius 0.5 becomes 0.34.
        ClampInPlace(values, "gmadAnchorX", 0.10, 0.90);
        ClampInPlace(values, "gmadAnchorY", 0.10, 0.90);
        ClampInPlace(values, "gmadRadius", 0.08, 0.34);
        ClampInPlace(values, "centerX", 0.10, 0.90);
        ClampInPlace(values, "centerY", 0.10, 0.90);
        ClampInPlace(values, "radius", 0.08, 0.32);
        ClampInPlace(values, "secondaryX", 0.10, 0.90);
        ClampInPlace(values, "secondaryY", 0.10, 0.90);
        ClampInPlace(values, "secondaryRadius", 0.08, 0.28);
        ClampInPlace(values, "targetMotionCenterX", 0.10, 0.90);
        ClampInPlace(values, "targetMotionCenterY", 0.10, 0.90);
        ClampInPlace(values, "targetMotionRadius", 0.08, 0.30);
        ClampInPlace(values, "targetSecondaryX", 0.10, 0.90);
        ClampInPlace(values, "targetSecondaryY", 0.10, 0.90);
        ClampInPlace(values, "targetSecondaryRadius", 0.08, 0.26);
        ClampInPlace(values, "intensity", 0.04, 1.45);
        ClampInPlace(values, "Intensity", 0.04, 1.45);
        ClampInPlace(values, "lightPulseAmount", 0.0, 0.42);
        ClampInPlace(values, "targetLightPulseAmount", 0.0, 0.42);
        ClampInPlace(values, "lifeAmount", 0.0, 0.36);
        ClampInPlace(values, "targetMotionLifeAmount", 0.0, 0.36);
        ClampInPlace(values, "particleAmount", 0.0, 0.18);
        ClampInPlace(values, "targetParticleAmount", 0.0, 0.18);
        ClampInPlace(values, "shadowAmount", 0.0, 0.24);
        ClampInPlace(values, "targetShadowAmount", 0.0, 0.24);
        ClampInPlace(values, "sourceDrift", 0.0, 0.12);
        ClampInPlace(values, "destDrift", 0.0, 0.12);
        ClampInPlace(values, "targetSourceDrift", 0.0, 0.12);
        ClampInPlace(values, "targetDestDrift", 0.0, 0.12);

        // Rejected and Uncertain switch the effect off and return early, so the target-binding
        // caps below never run for them.
        if (snapshot.Resolution.Status == GmadPlanStatus.Rejected ||
            snapshot.Resolution.Status == GmadPlanStatus.Uncertain)
        {
            values["gmadActive"] = 0;
            values["gmadWeight"] = 0;
            values["gmadAmbientOnly"] = 0;
            return;
        }

        // The caps below use Get with a default of 0. An absent key is therefore written as 0
        // rather than left missing, for example particleAmount absent → 0.
        if (snapshot.Resolution.Status == GmadPlanStatus.SoftFallback)
        {
            values["gmadAmbientOnly"] = 1;
            values["gmadWeight"] = Math.Min(Get(values, "gmadWeight", 0), 0.34);
            values["lightPulseAmount"] = Math.Min(Get(values, "lightPulseAmount", 0), 0.10);
            values["targetLightPulseAmount"] = Math.Min(Get(values, "targetLightPulseAmount", 0), 0.10);
            values["particleAmount"] = Math.Min(Get(values, "particleAmount", 0), 0.06);
            values["targetParticleAmount"] = Math.Min(Get(values, "targetParticleAmount", 0), 0.06);
            values["lifeAmount"] = Math.Min(Get(values, "lifeAmount", 0), 0.14);
            values["targetMotionLifeAmount"] = Math.Min(Get(values, "targetMotionLifeAmount", 0), 0.14);
            values["shadowAmount"] = Math.Min(Get(values, "shadowAmount", 0), 0.10);
            values["targetShadowAmount"] = Math.Min(Get(values, "targetShadowAmount", 0), 0.10);
            // Lowercase intensity wins, then Intensity, then 1.0. For example, only Intensity=1.2
            // gives min(1.2, 0.82) = 0.82, which is then copied into both keys.
            values["intensity"] = Math.Min(Get(values, "intensity", Get(values, "Intensity", 1.0)), 0.82);
            values["Intensity"] = values["intensity"];
        }

        // These families take the first, larger cap in each ternary below.
        var moreConservative = snapshot.Resolution.PrimaryFamily switch
        {
            GmadActionFamily.LightPass or
            GmadActionFamily.SpotlightIntro or
            GmadActionFamily.GlowPulse or
            GmadActionFamily.OrbitGlow or
            GmadActionFamily.TitleLightSweep or
            GmadActionFamily.BossLaser => true,
            _ => false
        };

        // Any one weak-binding signal triggers the caps. They stack with the SoftFallback caps
        // through Math.Min, so the tighter value holds. For example, gmadWeight 0.34 after
        // SoftFallback stays 0.34 against a 0.52 cap.
        if (snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Low ||
            snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.None ||
            snapshot.TargetBinding.UsedFallback ||
            !snapshot.TargetBinding.UsedVisualDetection)
        {
            values["gmadWeight"] = Math.Min(Get(values, "gmadWeight", 0), moreConservative ? 0.52 : 0.36);
            values["lightPulseAmount"] = Math.Min(Get(values, "lightPulseAmount", 0), moreConservative ? 0.16 : 0.08);
            values["targetLightPulseAmount"] = Math.Min(Get(values, "targetLightPulseAmount", 0), moreConservative ? 0.16 : 0.08);
            values["particleAmount"] = Math.Min(Get(values, "particleAmount", 0), moreConservative ? 0.08 : 0.04);
            values["targetParticleAmount"] = Math.Min(Get(values, "targetParticleAmount", 0), moreConservative ? 0.08 : 0.04);
            values["lifeAmount"] = Math.Min(Get(values, "lifeAmount", 0), moreConservative ? 0.18 : 0.10);
            values["targetMotionLifeAmount"] = Math.Min(Get(values, "targetMotionLifeAmount", 0), moreConservative ? 0.18 : 0.10);
            values["shadowAmount"] = Math.Min(Get(values, "shadowAmount", 0), moreConservative ? 0.14 : 0.08);
            values["targetShadowAmount"] = Math.Min(Get(values, "targetShadowAmount", 0), moreConservative ? 0.14 : 0.08);
            // With neither intensity key present, a family outside the list gets min(1.0, 0.58) =
            // 0.58.
            values["intensity"] = Math.Min(Get(values, "intensity", Get(values, "Intensity", 1.0)), moreConservative ? 0.78 : 0.58);
            values["Intensity"] = values["intensity"];
            // Families outside the list are forced to ambient-only. Listed families keep whatever
            // flag SoftFallback or the incoming data set, or 0 if it is absent.
            values["gmadAmbientOnly"] = moreConservative ? Get(values, "gmadAmbientOnly", 0) : 1.0;
        }
    }

    /// <summary>
    /// Rewrites a value only if the key already exists, using Math.Clamp. A NaN value stays NaN.
    /// </summary>
    private static void ClampInPlace(Dictionary<string, double> values, string key, double min, double max)
    {
        if (!values.TryGetValue(key, out var value))
        {
            return;
        }

        values[key] = Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Reads a key without inserting it and returns the fallback when the key is missing.
    /// </summary>
    private static double Get(Dictionary<string, double> values, string key, double fallback)
    {
        return values.TryGetValue(key, out var value) ? value : fallback;
    }
}
