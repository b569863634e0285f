/*
 * Turns one effect segment's parameter dictionary into an ordered list of effect layers, one layer
 * per pass of a resolved graph. TryBuild rejects segments with no parameters, and segments whose
 * recipe version is below 0.5 unless the effect id has the scene-director local prefix. It then
 * derives a target scope from the parameters, passes it through the contract, support-feed and
 * graph resolvers, and re-applies user authority to the segment's own dictionary. AddGraphLayer
 * gives each pass its own copy of the parameters, writes pass and marker values into that copy and
 * appends a layer. NormalizeOrder then renumbers execution order by list position.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static class SceneDirectorRoiRuntimeLayerBuilder
{
    public static bool TryBuild(
        VideoStoryEffectSegment segment,
        out List<VideoStoryEffectLayer> layers)
    {
        // The output list is assigned before any early return, so callers get an empty, non-null
        // list whenever the result is false.
        layers = [];

        if (segment == null ||
            segment.EffectParams is not { } values)
        {
            return false;
        }

        // An empty or whitespace id falls back to the pass-through id, which is then used for the
        // local-prefix check, the contract lookup and the graph lookup.
        var effectId = string.IsNullOrWhiteSpace(segment.EffectId)
            ? "VS|PassThrough"
            : segment.EffectId;

        // A missing or non-finite version reads as 0. Such a segment goes on only when its id
        // starts with "VS|SD.Local.", compared case-insensitively.
        var recipeVersion = Read(values, "sdRoiRecipeVersion");

        if (recipeVersion < 0.5d &&
            !IsSceneDirectorLocalEffect(effectId))
        {
            return false;
        }

        // The scope is computed once and shared by all three resolvers, so they all see the same
        // kind, size and radius.
        var scope = ResolveTargetScope(values);

        var contract =
            SceneDirectorEffectApplicationContractResolver.Resolve(
                effectId,
                values,
                scope.Kind,
                scope.Width,
                scope.Height,
                scope.Radius);

        var visualSupportFeed =
            SceneDirectorEffectSupportFeedResolver.Resolve(
                values,
                contract,
                scope.Kind,
                scope.Width,
                scope.Height,
                scope.Radius);

        var graph =
            HeroFxGraphV2Resolver.ResolveAndWrite(
                effectId,
                values,
                contract,
                visualSupportFeed,
                scope);

        // Final descriptor/user ownership are absolute authority. The resolver
        // may derive a graph, but it never gets to overwrite descriptor values.
        HeroFxGraphV2ParamWriter.EnforceUserAuthority(values);

        // A graph with no passes produces no layers, and the method returns false with the empty
        // list.
        if (graph.Passes.Count == 0)
        {
            return false;
        }

        foreach (var pass in graph.Passes)
        {
            AddGraphLayer(
                layers,
                segment,
                graph,
                pass);
        }

        // Each layer already took layers.Count as its order when it was added; renumbering keeps
        // the orders contiguous from 0 in list position.
        NormalizeOrder(layers);

        return layers.Count > 0;
    }

    private static void AddGraphLayer(
        List<VideoStoryEffectLayer> layers,
        VideoStoryEffectSegment segment,
        HeroFxGraphV2ResolvedPlan graph,
        HeroFxGraphV2PassPlan pass)
    {
        // Each layer gets its own case-insensitive copy, so writes for one pass reach neither the
        // segment nor sibling layers. Source keys that differ only in case would collide in this
        // copy and make the constructor throw.
        var values =
            segment.EffectParams == null
                ? new Dictionary<string, double>(
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, double>(
                    segment.EffectParams,
                    StringComparer.OrdinalIgnoreCase);

        // The pass values and the execution proof are written before EnforceUserAuthority, so
        // descriptor-owned values override anything these two calls put in the copy.
        HeroFxGraphV2ParamWriter.ApplyPass(
            values,
            graph,
            pass);

        HeroFxGraphV2MultiPassExecutionContract.WriteLayerExecutionProof(
            values,
            graph,
            pass,
            layers.Count);

        // A preset must never overwrite the descriptor-owned absolute range.
        HeroFxGraphV2ParamWriter.EnforceUserAuthority(values);

        // This runs after the authority step, so the protection flags it writes are the final
        // values for those keys.
        PreserveUserProof(
            values,
            segment.StringMetadata);

        // Layer order is layers.Count before Add, which is this layer's index; for example, the
        // third pass gets 2.
        values["sceneDirectorRoiRuntimePlan"] = 2d;
        values["sceneDirectorRoiRuntimeLayerOrder"] = layers.Count;

        // Versioned HeroFX Graph V2 markers.
        values["sdHeroFxResolvedPlanStrictExecution"] = 1d;
        values["sdHeroFxBuilderOnlyExecutesResolvedPlan"] = 1d;
        values["sdHeroFxLayerSetFromResolvedPlan"] = 1d;
        values["sdHeroFxLayerPassIndex"] = layers.Count;

        // The pass role is stored as its numeric enum value, both here and in sdHeroFxLayerRole.
        values["sdRoiRuntimeLayer"] = (double)pass.Role;

        // HeroFX dimensional identity.
        values["sdHeroFxLayerRole"] = (double)pass.Role;
        // Feature is set for Anchor or MaterialReaction, Flow for Flow or CoreEnergy, Depth for
        // DepthContact and Atmosphere for Atmosphere. Any other role gets 0 on all four flags.
        values["sdHeroFxLayerFeature"] =
            pass.Role is HeroFxGraphV2PassRole.Anchor or
            HeroFxGraphV2PassRole.MaterialReaction
                ? 1d
                : 0d;
        values["sdHeroFxLayerFlow"] =
            pass.Role is HeroFxGraphV2PassRole.Flow or
            HeroFxGraphV2PassRole.CoreEnergy
                ? 1d
                : 0d;
        values["sdHeroFxLayerDepth"] =
            pass.Role == HeroFxGraphV2PassRole.DepthContact
                ? 1d
                : 0d;
        values["sdHeroFxLayerAtmosphere"] =
            pass.Role == HeroFxGraphV2PassRole.Atmosphere
                ? 1d
                : 0d;

        // Empty metadata becomes null. The start is clamped to 0–1, and the end is forced at least
        // 0.001 past the clamped start: start 0.4 with end 0.3 gives end 0.401, and start 1 gives
        // end 1.001. The weight is held within 0.05–1.55.
        layers.Add(
            new VideoStoryEffectLayer
            {
                Role = ResolveFamilyRole(pass.Role),
                EffectId = graph.EffectId,
                EffectParams = values,

                // Keep the metadata contents in the layer, but do not share
                // the same dictionary object.
                StringMetadata =
                    segment.StringMetadata == null ||
                    segment.StringMetadata.Count == 0
                        ? null
                        : new Dictionary<string, string>(
                            segment.StringMetadata,
                            StringComparer.OrdinalIgnoreCase),

                StartOffsetNormalized =
                    Clamp01(pass.StartNormalized),

                EndOffsetNormalized =
                    Math.Max(
                        Clamp01(pass.EndNormalized),
                        Clamp01(pass.StartNormalized) + 0.001),

                IntensityWeight =
                    Clamp(
                        pass.IntensityWeight,
                        0.05,
                        1.55),

                ExecutionOrder = layers.Count,

                AllowSuppression = true,
                IsSafetyLayer = false,

                Notes =
                    $"HeroFX Graph V2 MultiPassV2 · {pass.Note}"
            });
    }

    private static StoryEffectFamilyRole ResolveFamilyRole(
        HeroFxGraphV2PassRole role)
    {
        // Anchor and FinalUnifier map to Accent, and CoreEnergy maps to Lock. Flow and every other
        // role map to Build.
        return role switch
        {
            HeroFxGraphV2PassRole.Anchor =>
                StoryEffectFamilyRole.Accent,

            HeroFxGraphV2PassRole.Flow =>
                StoryEffectFamilyRole.Build,

            HeroFxGraphV2PassRole.CoreEnergy =>
                StoryEffectFamilyRole.Lock,

            HeroFxGraphV2PassRole.FinalUnifier =>
                StoryEffectFamilyRole.Accent,

            _ =>
                StoryEffectFamilyRole.Build
        };
    }

    /// <summary>
    /// The center defaults to 0.5 on each axis. Width is taken from sceneDirectorSearchWidth, then
    /// targetWidth, then sceneDirectorTargetWidth, else 0, and is clamped to 0–1. Height uses the
    /// matching keys.
    /// </summary>
    private static HeroFxGraphV2TargetScope ResolveTargetScope(
        Dictionary<string, double> values)
    {
        var centerX = (float)Clamp(
            Read(values, "centerX", 0.5d),
            0d,
            1d);

        var centerY = (float)Clamp(
            Read(values, "centerY", 0.5d),
            0d,
            1d);

        // Final authority: elliptical search dimensions. The legacy radius is
        // only a compatibility fallback when they are not supplied.
        var width = (float)Clamp(
            Read(
                values,
                "sceneDirectorSearchWidth",
                Read(values, "targetWidth", Read(values, "sceneDirectorTargetWidth"))),
            0d,
            1d);

        var height = (float)Clamp(
            Read(
                values,
                "sceneDirectorSearchHeight",
                Read(values, "targetHeight", Read(values, "sceneDirectorTargetHeight"))),
            0d,
            1d);

        // targetKind wins over sceneDirectorTargetKind. With neither key, the kind is 2 when both
        // width and height exceed 0.001, otherwise 1; for example, width 0.3 with height 0 gives
        // 1. Fractional kinds survive the 0–2 clamp.
        var kind = (float)Clamp(
            Read(
                values,
                "targetKind",
                Read(
                    values,
                    "sceneDirectorTargetKind",
                    width > 0.001d && height > 0.001d ? 2d : 1d)),
            0d,
            2d);

        // The radius is 0 for a kind below 0.5 or when the point-seed flag is at least 0.5.
        // Otherwise the first of four keys is used, defaulting to 0.16 and clamped to 0–0.86.
        var radius = kind < 0.5d || Read(values, "sceneDirectorPointSeedOnly") >= 0.5d
            ? 0f
            : (float)Clamp(
                Read(
                    values,
                    "sceneDirectorSearchRadius",
                    Read(values, "searchRadius", Read(values, "radius", Read(values, "sceneDirectorTargetRadius", 0.16d)))),
                0d,
                0.86d);

        return new HeroFxGraphV2TargetScope(
            kind,
            centerX,
            centerY,
            radius,
            width,
            height);
    }

    /// <summary>
    /// Does nothing unless the metadata marks the segment as user-owned or its visual evidence as
    /// invalidated. Only then does it force the flags that block recipe overwrite and caching.
    /// </summary>
    private static void PreserveUserProof(
        Dictionary<string, double> values,
        Dictionary<string, string>? metadata)
    {
        if (metadata == null)
        {
            return;
        }

        var protectedLayer =
            ReadBool(metadata, "SceneDirectorUserOwned") ||
            ReadBool(metadata, "SceneDirectorVisualEvidenceInvalidated");

        if (!protectedLayer)
        {
            return;
        }

        values["sceneDirectorUserOwned"] = 1d;
        values["sceneDirectorRecipeCanOverwrite"] = 0d;
        values["sceneDirectorCacheEligible"] = 0d;
        values["sceneDirectorInvalidateVisualEvidence"] = 1d;
        values["sceneDirectorVisualEvidenceInvalidated"] = 1d;

        values["sceneDirectorTargetHashMatched"] =
            ReadBool(metadata, "SceneDirectorTargetHashMatched")
                ? 1d
                : 0d;

        var targetHash =
            ReadDouble(metadata, "SceneDirectorAuthoringPlanHash");

        // The hash is copied into the four plan-hash keys only when it is positive. A zero,
        // negative or unparsable value leaves those keys as they were and sets no preview-match
        // requirement.
        if (targetHash > 0d)
        {
            values["sceneDirectorAuthoringPlanHash"] = targetHash;
            values["sdHeroFxAuthoringPlanHash"] = targetHash;
            values["sdHeroFxPreviewPlanHash"] = targetHash;
            values["sdHeroFxFinalPlanHash"] = targetHash;
            values["sdHeroFxFinalPlanMustMatchPreview"] = 1d;
        }
    }

    /// <summary>
    /// A missing, blank, unparsable or non-finite value reads as 0. Invariant culture makes "1.5"
    /// parse the same way under every locale.
    /// </summary>
    private static double ReadDouble(
        Dictionary<string, string> values,
        string key)
    {
        if (!values.TryGetValue(key, out var raw) ||
            string.IsNullOrWhiteSpace(raw))
        {
            return 0d;
        }

        if (!double.TryParse(
                raw.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var result) ||
            !double.IsFinite(result))
        {
            return 0d;
        }

        return result;
    }

    /// <summary>
    /// After trimming, only "true", "1" or "absolute", ignoring case, count as true; anything else,
    /// including "yes", is false.
    /// </summary>
    private static bool ReadBool(
        Dictionary<string, string> values,
        string key)
    {
        if (!values.TryGetValue(key, out var raw) ||
            string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var trimmed = raw.Trim();

        return
            string.Equals(
                trimmed,
                "true",
                StringComparison.OrdinalIgnoreCase) ||

            string.Equals(
                trimmed,
                "1",
                StringComparison.OrdinalIgnoreCase) ||

            string.Equals(
                trimmed,
                "absolute",
                StringComparison.OrdinalIgnoreCase);
    }

    private static void NormalizeOrder(List<VideoStoryEffectLayer> layers)
    {
        for (var index = 0; index < layers.Count; index++)
        {
            layers[index].ExecutionOrder = index;
        }
    }

    private static bool IsSceneDirectorLocalEffect(string effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId) &&
               effectId.StartsWith(
                   "VS|SD.Local.",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing key or a NaN or infinite value returns the fallback. The nested Read calls above
    /// chain key priority this way.
    /// </summary>
    private static double Read(
        Dictionary<string, double> values,
        string key,
        double fallback = 0d)
    {
        return values.TryGetValue(key, out var value) &&
               double.IsFinite(value)
            ? value
            : fallback;
    }

    private static double Clamp01(double value)
    {
        return Clamp(value, 0d, 1d);
    }

    /// <summary>
    /// NaN comes back unchanged, because both comparisons are false for it. Values from Read are
    /// finite, but pass values are not filtered this way.
    /// </summary>
    private static double Clamp(
        double value,
        double min,
        double max)
    {
        return value < min
            ? min
            : value > max
                ? max
                : value;
    }
}
