/*
 * Turns a VideoStory card and a master timeline length into a VideoStoryEffectPlan: a timed list
 * of pre-hook, motion, reveal, transition and payoff segments, each with an effect id and a params
 * dictionary. Build sends a card with usable raw video clips to a per-clip carrier plan. A card
 * with a locked hook plan goes to the hook execution compiler, and every other card goes to one of
 * three image layouts chosen by node count, followed by creator intent locks and then director
 * truth. Effect ids pass through NormalizeEffectId and related resolvers, which return fixed
 * default ids for blank, pass-through, wrong-kind or unregistered input. Segment times come from
 * beats clamped into [0, total] and from ResolveEnd and ResolveTransitionEnd, while the params
 * builders derive anchors, drift and life amounts from the card's director motion and micro-life
 * settings for each scene phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.App.RenderEngineV2.VideoStory.FamilyStacks;
using RalmeDor.App.RenderEngineV2.VideoStory.MasterOnly;
using RalmeDor.App.Features.Story.Integration.HookV2;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    /// <summary>
    /// Builds a multi-segment shot plan for VideoStory.
    /// </summary>
    public static class VideoStoryEffectPlanBuilder
    {
        /// <summary>
        /// Picks the accent effect for a still-image reveal. Facial-style accents (blink, smile,
        /// shadow delay) fall back to the creator's global effect or the anchor flow, unless the
        /// creator explicitly asked for one of them somewhere on the card.
        /// </summary>
        private static string ResolveImageStoryAccentEffect(VideoStoryCardData story, string preferredEffectId, string fallback)
        {
            // Normalized with requireTransition false, so a transition id, an unregistered id or a
            // blank id becomes the fallback before any of the checks below look at it.
            string requested = NormalizeEffectId(
                preferredEffectId,
                fallback,
                requireTransition: false);

            // The facial accent is allowed only when one of the creator's own effect fields names
            // such an effect.
            if (IsStillImageUnsafeAccentEffect(requested)
                && HasExplicitCreatorFacialEffect(story) == false)
            {
                // The global id is normalized again, so a blank, pass-through or unregistered
                // global effect becomes the anchor flow and then fails the default check in the
                // condition below.
                string creatorGlobal = NormalizeEffectId(
                    story?.GlobalEffectId,
                    "VS|Motion.CineAnchorFlow",
                    requireTransition: false);

                // Only a global effect that is a real, non-default, non-facial choice may replace
                // the accent; otherwise the anchor flow is used.
                if (VideoStoryEffectCatalog.IsPassThrough(creatorGlobal) == false
                    && string.Equals(creatorGlobal, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase) == false
                    && IsStillImageUnsafeAccentEffect(creatorGlobal) == false)
                {
                    return creatorGlobal;
                }

                // Example: a requested LocalSmile on a card whose global effect is blank, or is
                // itself a blink id, ends here with the anchor flow.
                return "VS|Motion.CineAnchorFlow";
            }

            // A default anchor-flow accent yields to a non-default global effect so the creator's
            // look carries into the reveals.
            if (string.Equals(
                    requested,
                    "VS|Motion.CineAnchorFlow",
                    StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(story?.GlobalEffectId) == false
                && string.Equals(story.GlobalEffectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase) == false
                && VideoStoryEffectCatalog.IsPassThrough(story.GlobalEffectId) == false)
            {
                // The raw global id has so far only been checked for blank, default and
                // pass-through. Normalizing also turns a transition id or an id the registry
                // rejects into the anchor flow, which then comes back unchanged because it is not
                // facial.
                string creatorGlobal = NormalizeEffectId(
                    story.GlobalEffectId,
                    "VS|Motion.CineAnchorFlow",
                    requireTransition: false);

                // A facial global effect is not substituted here, even when the creator set it, so
                // the requested anchor flow stands in that case.
                if (IsStillImageUnsafeAccentEffect(creatorGlobal) == false)
                {
                    return creatorGlobal;
                }
            }

            // Reached for a non-facial request, for a facial request that the creator's own fields
            // allow, or when no global substitution applied.
            return requested;
        }

        /// <summary>
        /// Matches by substring, so any id containing one of these names counts, whatever its
        /// prefix or family.
        /// </summary>
        private static bool IsStillImageUnsafeAccentEffect(string effectId)
        {
            // Blank ids count as not facial, so callers fall through to their normal handling.
            if (string.IsNullOrWhiteSpace(effectId))
                return false;

            // The comparison ignores case, so "vs|localblink" counts as well as "VS|LocalBlink".
            return effectId.IndexOf("LocalBlink", StringComparison.OrdinalIgnoreCase) >= 0
                || effectId.IndexOf("LocalSmile", StringComparison.OrdinalIgnoreCase) >= 0
                || effectId.IndexOf("ShadowDelay", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when any of the four creator effect fields names a facial-style accent; a null card
        /// has none.
        /// </summary>
        private static bool HasExplicitCreatorFacialEffect(VideoStoryCardData story)
        {
            if (story == null)
                return false;

            // The raw field values are tested before any normalization, so an id the registry
            // would reject still counts if it contains one of the facial names. The transition
            // fields are not consulted.
            return IsStillImageUnsafeAccentEffect(story.GlobalEffectId)
                || IsStillImageUnsafeAccentEffect(story.Beat1EffectId)
                || IsStillImageUnsafeAccentEffect(story.Beat2EffectId)
                || IsStillImageUnsafeAccentEffect(story.Beat3EffectId);
        }

        /// <summary>
        /// Minimal transition authority protection.
        ///
        /// Metamorphosis is intentionally tuned to the Standard transition only.
        /// If an old profile/package requests a non-standard explosion transition,
        /// promote it to the safe standard transition so metamorphosis continues to
        /// follow the acceptance path.
        /// </summary>
        public static string PromoteStandardTransitionEffect(string? requestedEffectId, string? fallbackEffectId)
        {
            // Blank input means "nothing requested" and yields the fallback; the fallback itself
            // defaults to the three-stage gate.
            string requested = string.IsNullOrWhiteSpace(requestedEffectId)
                ? string.Empty
                : requestedEffectId.Trim();

            // The fallback is only trimmed and is not checked against the registry here, so
            // callers that need a registered transition check the result themselves.
            string fallback = string.IsNullOrWhiteSpace(fallbackEffectId)
                ? "VS|Transition.CineThreeStageGate"
                : fallbackEffectId.Trim();

            if (string.IsNullOrWhiteSpace(requested))
                return fallback;

            // These three transition ids are always replaced by the fallback; every other id,
            // registered or not, passes through unchanged here.
            if (string.Equals(requested, "VS|Transition.RevealTearMorph", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requested, "VS|Transition.CineForwardGate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(requested, "VS|Transition.InkRevealMorph", StringComparison.OrdinalIgnoreCase))
            {
                // Requested is logged after trimming. Fallback and Promoted hold the same value
                // because promotion always yields the fallback.
                Log.Information(
                    "[VS_TRANSITION_PROMOTE_STANDARD] Requested={Requested} Fallback={Fallback} Promoted={Promoted}",
                    requested,
                    fallback,
                    fallback);

                return fallback;
            }

            // Returned in its trimmed form, so " VS|X " comes back as "VS|X".
            return requested;
        }


        #region Creator Intent Locks

        /// <summary>
        /// Stamps creator overrides onto an already built plan. An empty plan is left as is; a
        /// locked hook plan routes to the hook locks instead.
        /// </summary>
        private static void ApplyCreatorIntentLocks(VideoStoryCardData story, VideoStoryEffectPlan plan)
        {
            // A plan with no segments is left completely alone, including DefaultMotionEffectId.
            if (story == null || plan == null || plan.Segments.Count == 0)
                return;

            // An applied, locked hook plan takes precedence over every creator choice below; the
            // creator flags are never written in that case.
            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            if (authorityPlan?.HookAuthorityLocked == true)
            {
                ApplyHookAuthorityLocks(plan, authorityPlan);
                return;
            }

            // Null when the global effect is empty, a pass-through, unresolvable or equal to the
            // default anchor flow, so the default never counts as a creator choice.
            string creatorGlobal = ResolveExplicitCreatorEffect(
                story.GlobalEffectId,
                "VS|Motion.CineAnchorFlow",
                requireTransition: false);

            // IsCreatorOverride compares the raw card field, so an id the registry does not know
            // still sets a flag even though the matching segment was built with a fallback effect.
            bool beat1Transition = IsCreatorOverride(story.Beat1TransitionEffectId, "VS|Transition.CineThreeStageGate");
            bool beat2Transition = IsCreatorOverride(story.Beat2TransitionEffectId, "VS|Transition.CineThreeStageGate");
            // Beat 2's accent is compared with the anchor flow and beat 3's with the payoff lock.
            // These are the fallbacks the layout builders use when they normalize those fields.
            bool beat2Accent = IsCreatorOverride(story.Beat2EffectId, "VS|Motion.CineAnchorFlow");
            bool beat3Accent = IsCreatorOverride(story.Beat3EffectId, "VS|Motion.CinePayoffLock");

            // Every segment is visited, and one segment can collect several flag sets: a Reveal
            // can take both the global lock and the beat 2 accent lock.
            foreach (var item in plan.OrderedSegments)
            {
                if (item == null)
                    continue;

                // A case-insensitive params dictionary is created and attached when the segment
                // has none, so the flags written below always land on the segment itself.
                Dictionary<string, double> parameters = item.EffectParams ?? (item.EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));

                if (string.IsNullOrWhiteSpace(creatorGlobal) == false)
                {
                    // Motion and Reveal segments take the creator's global effect; the second
                    // condition can never be false once the first holds, so only the role list
                    // decides.
                    if ((item.Role == VideoStoryEffectRole.Motion || item.Role == VideoStoryEffectRole.Reveal)
                        && item.Role != VideoStoryEffectRole.Transition)
                    {
                        // PayoffAccent and Transition segments keep their own ids here. Only
                        // Motion and Reveal roles take the creator's global effect.
                        item.EffectId = creatorGlobal;
                        // Layers are rewritten too. Otherwise a family-stacked motion segment
                        // would keep rendering its stack's layer effects under the new owner id.
                        ReplaceAllLayerEffectIds(item, creatorGlobal);
                        parameters["creatorEffectLocked"] = 1.0;
                        parameters["creatorMotionLocked"] = 1.0;
                    }
                }

                // Transitions keep their own effect id and are only flagged, and only for the beat
                // whose transition the creator changed from the default gate.
                if (item.Role == VideoStoryEffectRole.Transition)
                {
                    // RevealToB is the first transition and RevealToC the second. A pre-hook
                    // segment has the PreHook role, so it is never flagged here.
                    if ((item.Phase == VideoStoryScenePhase.RevealToB && beat1Transition)
                        || (item.Phase == VideoStoryScenePhase.RevealToC && beat2Transition))
                    {
                        parameters["creatorEffectLocked"] = 1.0;
                        parameters["creatorTransitionLocked"] = 1.0;
                    }
                }

                // Only the role is tested, so every Reveal takes the accent lock when beat 2 was
                // overridden, the scene A reveal built from beat 1 included.
                if (item.Role == VideoStoryEffectRole.Reveal && beat2Accent)
                {
                    parameters["creatorEffectLocked"] = 1.0;
                    parameters["creatorAccentLocked"] = 1.0;
                }

                // Only the PayoffAccent role matches. The sequence layout's scene C reveal has the
                // Reveal role and falls under the beat 2 check above instead.
                if (item.Role == VideoStoryEffectRole.PayoffAccent && beat3Accent)
                {
                    parameters["creatorEffectLocked"] = 1.0;
                    parameters["creatorAccentLocked"] = 1.0;
                }
            }

            // Kept in step with the segments so that motion segments added later resolve to the
            // same creator effect.
            if (string.IsNullOrWhiteSpace(creatorGlobal) == false)
                plan.DefaultMotionEffectId = creatorGlobal;
        }

        /// <summary>
        /// Overwrites every layer's effect id and stamps the creator lock on each. An empty layer
        /// list is first rebuilt by the segment itself, so a segment with no layers still gets one
        /// locked layer where the model supplies it.
        /// </summary>
        private static void ReplaceAllLayerEffectIds(VideoStoryEffectSegment segment, string effectId)
        {
            if (segment == null || string.IsNullOrWhiteSpace(effectId))
                return;

            // Layers are built before the overwrite; replacing ids on an empty list would change
            // nothing.
            if (segment.EffectLayers == null || segment.EffectLayers.Count == 0)
                segment.EnsureLayerModel();

            // EnsureLayerModel may still leave the list null. In that case only the segment's own
            // id, set by the caller, carries the new effect.
            if (segment.EffectLayers == null)
                return;

            foreach (VideoStoryEffectLayer layer in segment.EffectLayers)
            {
                if (layer == null)
                    continue;

                // The layer role is not checked, so base and accent layers alike receive the same
                // effect id.
                layer.EffectId = effectId;
                if (layer.EffectParams == null)
                    layer.EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                layer.EffectParams["creatorEffectLocked"] = 1.0;
            }
        }

        /// <summary>
        /// Marks every segment as executed exactly as the hook plan says: no clip override and no
        /// legacy reinterpretation.
        /// </summary>
        private static void ApplyHookAuthorityLocks(VideoStoryEffectPlan plan, HookPlan authorityPlan)
        {
            // The locked check is repeated here, so a call with an unlocked plan changes nothing.
            if (plan == null || authorityPlan == null || authorityPlan.HookAuthorityLocked == false)
                return;

            // The hook motion effect wins; an empty or invalid one keeps the plan's current
            // default.
            string resolvedMotion = NormalizeEffectId(authorityPlan.MotionEffectId, plan.DefaultMotionEffectId, requireTransition: false);
            // Set before the loop, so flattened segments below and the plan default agree on one
            // motion id.
            plan.DefaultMotionEffectId = resolvedMotion;
            // DirectorTruthLocked and the owner chain string mark the plan as hook-authored.
            // FinalizeDirectorTruth writes the same owner chain text for locked plans.
            plan.DirectorTruthLocked = true;
            plan.OwnerChainSummary = "HookAuthority>HookExecutionPlanCompiler>SegmentResolver>Renderer";

            foreach (VideoStoryEffectSegment item in plan.OrderedSegments)
            {
                if (item == null)
                    continue;

                Dictionary<string, double> parameters = item.EffectParams ?? (item.EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));
                // These four flags go on every segment whatever its role, transitions and reveals
                // included.
                parameters["hookAuthorityLocked"] = 1.0;
                parameters["hookAuthorityNoReinterpret"] = 1.0;
                parameters["hookAuthorityExecutionOnly"] = 1.0;
                parameters["hookAuthorityLegacySemanticFallback"] = 0.0;
                // Clip overrides are switched off on every segment. This undoes the true value
                // that AddRevealSegment gives unprotected reveals.
                item.AllowClipOverride = false;

                // Only Motion segments are re-targeted. A layered segment keeps its layer stack
                // and only fills an empty or pass-through owner id, so family layers are not
                // flattened.
                if (item.Role == VideoStoryEffectRole.Motion)
                {
                    bool hasLayers = item.EffectLayers != null && item.EffectLayers.Count > 0;
                    if (!hasLayers)
                    {
                        item.EffectId = resolvedMotion;
                        ReplaceAllLayerEffectIds(item, resolvedMotion);
                        parameters["hookAuthorityLayerFlattened"] = 1.0;
                    }
                    else
                    {
                        // A layered segment with a real owner id keeps that id, even when it
                        // differs from the hook motion effect.
                        if (string.IsNullOrWhiteSpace(item.EffectId) || VideoStoryEffectCatalog.IsPassThrough(item.EffectId))
                            item.EffectId = resolvedMotion;

                        // Every Motion segment gets this flag either way: 1 when its layers were
                        // flattened above, 0 when its stack was kept.
                        parameters["hookAuthorityLayerFlattened"] = 0.0;
                    }
                }
            }
        }

        /// <summary>
        /// A field counts as an override only if it is set, differs from its default and is not a
        /// pass-through.
        /// </summary>
        private static bool IsCreatorOverride(string? effectId, string defaultEffectId)
        {
            // The default comparison ignores case, so "vs|motion.cineanchorflow" in a beat field
            // is not treated as an override of the anchor flow.
            return !string.IsNullOrWhiteSpace(effectId)
                && !string.Equals(effectId, defaultEffectId, StringComparison.OrdinalIgnoreCase)
                && VideoStoryEffectCatalog.IsPassThrough(effectId) == false;
        }

        /// <summary>
        /// Returns the normalized effect, or null when the value is blank or normalizes to the
        /// fallback. The second check also covers ids that were unresolvable and fell back.
        /// </summary>
        private static string? ResolveExplicitCreatorEffect(string? effectId, string fallback, bool requireTransition)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return null;

            // Never create an implicit decorative override.
            string normalized = NormalizeEffectId(effectId, fallback, requireTransition);
            // Example with the anchor flow as fallback: a raw "VS|Motion.CineAnchorFlow" stops
            // here and yields null.
            if (string.Equals(normalized, fallback, StringComparison.OrdinalIgnoreCase)
                && string.Equals(effectId, fallback, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Any id that normalization turned into the fallback, such as a transition id or one
            // the registry rejects, also yields null. Only a registered, non-default choice is
            // returned.
            return string.Equals(normalized, fallback, StringComparison.OrdinalIgnoreCase)
                ? null
                : normalized;
        }

        /// <summary>
        /// The second argument is passed through as true; every caller here resolves the applied
        /// authority plan this same way.
        /// </summary>
        private static HookPlan? ResolveAuthorityHookPlan(VideoStoryCardData story)
        {
            return HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(story, true);
        }

        /// <summary>
        /// Builds the base-motion choice for a locked hook plan. A preset on the hook's scene arc
        /// wins; otherwise a fixed Depth selection with full intensity and confidence is used.
        /// </summary>
        private static BaseMotionSelection BuildAuthorityLockedMotionSelection(
            HookPlan authorityPlan,
            VideoStoryScenePhase phase,
            string resolvedEffectId)
        {
            // The arc bridge receives the already normalized existing effect id and the phase.
            // When it produces a preset selection, that selection is returned as it is.
            if (HookSceneArcBridge.TryResolveSelectionFromArc(
                    authorityPlan,
                    phase,
                    resolvedEffectId,
                    out BaseMotionSelection presetDrivenSelection))
            {
                return presetDrivenSelection;
            }

            // The fixed selection does not use resolvedEffectId. It starts again from the hook
            // plan's own motion effect and falls back to the anchor flow.
            string safeEffectId = NormalizeEffectId(
                authorityPlan.MotionEffectId,
                fallback: "VS|Motion.CineAnchorFlow",
                requireTransition: false);

            // The plain shadow-delay id is never used as a base motion here; it is replaced by the
            // anchor flow.
            if (string.Equals(safeEffectId, "VS|ShadowDelay", StringComparison.OrdinalIgnoreCase))
            {
                safeEffectId = "VS|Motion.CineAnchorFlow";
            }

            // Depth is the primary family with no secondary. The legacy owner family is derived
            // from Depth for the given phase, and the reason string records the hook's selected
            // family and type.
            return new BaseMotionSelection
            {
                PrimaryFamily = BaseMotionFamily.Depth,
                SecondaryFamily = BaseMotionFamily.None,
                PrimaryLegacyFamily = BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(BaseMotionFamily.Depth, phase),
                SecondaryLegacyFamily = BaseMotionFamily.None,
                EffectId = safeEffectId,
                Intensity = 1.0,
                Confidence = 1.0,
                IsFallbackToExisting = false,
                IsOwnerSuppressed = false,
                Reason = "HookAuthorityLocked:SafeBaseMotion:" + authorityPlan.HookAuthoritySelectedFamily + "/" + authorityPlan.HookAuthoritySelectedType,
                BasisTelemetry = authorityPlan.HookAuthorityControllerVersion ?? string.Empty,
                SignalSummary = authorityPlan.HookAuthoritySummary ?? string.Empty
            };
        }

        /// <summary>
        /// Every base-motion choice goes through here, so a locked hook plan always bypasses the
        /// selector.
        /// </summary>
        internal static BaseMotionSelection ResolveBaseMotionSelection(
            VideoStoryCardData? story,
            VideoStoryScenePhase phase,
            string existingEffectId)
        {
            // The existing id is normalized once here, so both the locked and the selector paths
            // receive a registered non-transition id or the anchor flow.
            string normalizedExistingEffectId = NormalizeEffectId(
                existingEffectId,
                "VS|Motion.CineAnchorFlow",
                requireTransition: false);

            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            if (authorityPlan?.HookAuthorityLocked == true)
            {
                return BuildAuthorityLockedMotionSelection(
                    authorityPlan,
                    phase,
                    normalizedExistingEffectId);
            }

            // Reached when there is no hook plan or it is unlocked. The card may be null at this
            // point and is passed on as it is.
            return BaseMotionSelector.Select(story, phase, normalizedExistingEffectId);
        }

        /// <summary>
        /// Maps stamped selector params back to an effect id. The fallback is kept unless the
        /// selector was active, did not fall back, was not owner-suppressed and recorded a primary
        /// family.
        /// </summary>
        internal static string ResolveMotionEffectIdFromParams(
            string fallbackEffectId,
            Dictionary<string, double>? effectParams)
        {
            // Missing params mean there is no selector result, so the caller's fallback stands.
            if (effectParams == null)
                return fallbackEffectId;

            // Flags are stored as doubles; 0.5 is the on/off threshold throughout.
            if (!effectParams.TryGetValue("baseMotionSelectorActive", out double selectorActive)
                || selectorActive < 0.5)
            {
                return fallbackEffectId;
            }

            // A missing fallback or suppression key counts as off. Of the four keys, only the
            // active flag and the family must actually be present for a new id to be chosen.
            if (effectParams.TryGetValue("baseMotionSelectorFallback", out double selectorFallback)
                && selectorFallback >= 0.5)
            {
                return fallbackEffectId;
            }

            if (effectParams.TryGetValue("baseMotionOwnerSuppressed", out double ownerSuppressed)
                && ownerSuppressed >= 0.5)
            {
                return fallbackEffectId;
            }

            // Even with every flag passing, a missing family key leaves the fallback in place.
            if (!effectParams.TryGetValue("baseMotionPrimaryFamily", out double familyRaw))
                return fallbackEffectId;

            // The family is stored as a double and rounded back to the enum, so 2.4 reads as 2 and
            // 2.6 as 3.
            var family = (BaseMotionFamily)(int)Math.Round(familyRaw);
            // Example: a stored 3.0 is rounded to family 3 and handed to the family mapping along
            // with the fallback.
            return ResolveEffectIdForFamily(family, fallbackEffectId);
        }

        /// <summary>
        /// Forwards unchanged to BaseMotionFamilySemantics, passing the fallback on for that class
        /// to use.
        /// </summary>
        internal static string ResolveEffectIdForFamily(
            BaseMotionFamily family,
            string fallbackEffectId)
        {
            return BaseMotionFamilySemantics.ResolveOwnerEffectId(family, fallbackEffectId);
        }

        /// <summary>
        /// Adds one BaseMotion fragment per phase to the plan summary; an identical fragment is
        /// never appended twice.
        /// </summary>
        internal static void AppendBaseMotionSummary(
            VideoStoryEffectPlan plan,
            VideoStoryScenePhase phase,
            BaseMotionSelection selection)
        {
            if (plan == null || selection == null)
                return;

            // The fragment includes the phase, so the same selection summary recorded for two
            // different phases appears twice.
            string fragment = $"BaseMotion[{phase}]={selection.Summary}";
            if (string.IsNullOrWhiteSpace(plan.PlanSummary))
            {
                plan.PlanSummary = fragment;
                return;
            }

            // The check is an ordinal substring test, so a fragment already present anywhere in
            // the summary, even inside a longer fragment, is not added again.
            if (!plan.PlanSummary.Contains(fragment, StringComparison.Ordinal))
                plan.PlanSummary = plan.PlanSummary + "; " + fragment;
        }

        /// <summary>
        /// Same as the base-motion summary; an empty stack summary falls back to the family name.
        /// </summary>
        internal static void AppendFamilyStackSummary(
            VideoStoryEffectPlan plan,
            VideoStoryScenePhase phase,
            StoryEffectFamilyStack familyStack)
        {
            if (plan == null || familyStack == null)
                return;

            // CreateMotionSegment calls this for every motion segment, so several scene B segments
            // with the same stack add only one fragment between them.
            string fragment = string.IsNullOrWhiteSpace(familyStack.Summary)
                ? $"FamilyStack[{phase}]={familyStack.Family}"
                : $"FamilyStack[{phase}]={familyStack.Summary}";

            if (string.IsNullOrWhiteSpace(plan.PlanSummary))
            {
                plan.PlanSummary = fragment;
                return;
            }

            // The same ordinal substring rule as the base-motion summary keeps repeated fragments
            // out.
            if (!plan.PlanSummary.Contains(fragment, StringComparison.Ordinal))
                plan.PlanSummary = plan.PlanSummary + "; " + fragment;
        }

        #endregion
        /// <summary>
        /// Resolved on each access, so every log call gets the global logger that is configured at
        /// that moment, tagged with this class. Because this property hides the static Serilog.Log
        /// class inside this type, the full name is needed on the right.
        /// </summary>
        private static ILogger Log => Serilog.Log.Logger.ForContext(typeof(VideoStoryEffectPlanBuilder));
        /// <summary>
        /// Unrelated to the local of the same name in Build, which shadows it; nothing in this
        /// class assigns this property.
        /// </summary>
        public static string safeEffectId { get; private set; }

        /// <summary>
        /// Entry point. The order is video source first, then locked hook plan, then one of three
        /// compatibility image builders, then creator locks and director truth. A null card is
        /// replaced by an empty one, so Build never returns null.
        /// </summary>
        public static VideoStoryEffectPlan Build(VideoStoryCardData story, double masterTimelineSeconds)
        {
            // A card with no images and no video clips then reaches the single-image layout,
            // because both counts below come out as zero.
            if (story == null)
                story = new VideoStoryCardData();

            // The timeline is kept positive, so later clamps to [0, total] always have a valid
            // range, even for zero or negative input.
            double total = Math.Max(0.001, masterTimelineSeconds);

            // Both lists are read with the global story order. The larger of their two counts
            // decides the layout below.
            IReadOnlyList<StoryMediaUnit> adaptiveUnits = story.GetPreferredAdaptiveStoryMediaUnits(true);
            IReadOnlyList<string> ordered = story.GetOrderedStillImagePaths(followGlobalStoryOrder: true);
            // Only renderable video clips with an existing source path are kept, sorted by
            // OrderIndex, so the carrier plan lays the clips out in story order.
            var rawVideoUnits = story.GetRawVideoSourceMediaUnits(true)
                .Where(x => x != null && x.IsVideoClip && x.IsRenderable && x.HasExistingSourcePath())
                .OrderBy(x => x.OrderIndex)
                .ToList();

            int planUnitCount = adaptiveUnits.Count;
            int imageCount = ordered.Count;
            // Video mode needs both the card's raw video flag and at least one usable clip. A
            // flagged card whose clip files are all missing goes down the image paths instead.
            bool videoSourceModeActive = story.HasRawVideoSource(true) && rawVideoUnits.Count > 0;
            // The larger of adaptive units and still images decides the layout: 1 uses the
            // single-image path, 2 uses the image story, 3 or more use the sequence plan.
            int sequenceNodeCount = Math.Max(planUnitCount, imageCount);
            bool multiImageActive = sequenceNodeCount > 1;
            bool fiveImageSequenceActive = sequenceNodeCount >= 3;

            // Video sources return early, so hook locks, creator locks and director truth never
            // touch that plan.
            if (videoSourceModeActive)
                return BuildVideoSourceStructurePlan(story, total, rawVideoUnits);

            // Resolved once here for the branch below and for FinalizeDirectorTruth. Each layout
            // builder resolves it again for its own guard.
            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            bool authorityLocked = authorityPlan?.HookAuthorityLocked == true;
            // With a locked hook plan that names a motion effect, that effect is the base;
            // otherwise the card's global effect is.
            string modeSourceEffectId = (authorityLocked && string.IsNullOrWhiteSpace(authorityPlan?.MotionEffectId) == false)
                ? authorityPlan.MotionEffectId
                : story.GlobalEffectId;
            // This local is the one the rest of Build uses. A hook motion id that the registry
            // rejects still becomes the anchor flow.
            string safeEffectId = NormalizeEffectId(
                modeSourceEffectId,
                "VS|Motion.CineAnchorFlow",
                requireTransition: false);

            // Any multi-image count chooses SceneC, so the Payoff branch is only reached when the
            // count is 1 and never runs.
            BaseMotionSelection motionSelection = ResolveBaseMotionSelection(
                story,
                multiImageActive ? VideoStoryScenePhase.SceneC : (sequenceNodeCount > 2 ? VideoStoryScenePhase.Payoff : VideoStoryScenePhase.SceneB),
                safeEffectId);

            if (authorityLocked)
            {
                // A locked plan without an execution plan is a hard error; this code never builds
                // one itself.
                if (authorityPlan!.HookExecutionPlan == null)
                {
                    throw new InvalidOperationException(
                        "[VS_HOOK_EXECUTION_REQUIRED] " +
                        "Authority-locked VideoStory plans must compile from HookExecutionPlan only. " +
                        "Fix=Re-apply the Hook plan so HookExecutionPlan is attached before build.");
                }

                // Creator locks and FinalizeDirectorTruth do not run on the compiled plan. Only
                // BeatModeEnabled and the Scene Director base-motion mode are applied to it here.
                VideoStoryEffectPlan executionPlan = BuildFromHookExecutionPlan(story, authorityPlan, total);
                executionPlan.BeatModeEnabled = story.BeatMarkersEnabled && total > 0.01;
                // Scene Director base-motion mode is applied to the compiled plan here, since this
                // branch skips FinalizeDirectorTruth.
                ApplySceneDirectorBaseMotionMode(executionPlan, story);
                // The logged owner comes from the execution plan's ImmutableOwner, and the
                // base-motion label is resolved from the card rather than read back from the
                // compiled plan.
                Log.Information(
                    "[VS_PLAN_BUILD] HookExecution Active Total={Total:F3}s Segments={Count} Pack={Pack} Class={Class} Truth={Truth} Owner={Owner} BaseMotion={BaseMotion}",
                    total,
                    executionPlan.Segments.Count,
                    executionPlan.DeliveryPackId,
                    executionPlan.PrimaryDeliveryClass,
                    executionPlan.TruthState,
                    authorityPlan.HookExecutionPlan.ImmutableOwner.ToString(),
                    SceneDirectorBaseMotionModeHelper.GetLabel(SceneDirectorBaseMotionModeHelper.Resolve(story)));

                return executionPlan;
            }

            // Beats are clamped into [0, total]; a missing beat 2 or 3 stays null, so the builders
            // can tell "unset" apart from zero.
            VideoStoryEffectPlan plan = new VideoStoryEffectPlan
            {
                BeatModeEnabled = story.BeatMarkersEnabled && total > 0.01,
                MetamorphosisEnabled = story.HasOrderedMetamorphosisSourceSequence(true),
                TotalDurationSeconds = total,
                DefaultMotionEffectId = motionSelection.EffectId,
                Beat1Seconds = Clamp(story.Beat1StartSeconds, 0.0, total),
                Beat2Seconds = story.Beat2StartSeconds == null ? null : Clamp(story.Beat2StartSeconds.Value, 0.0, total),
                Beat3Seconds = story.Beat3StartSeconds == null ? null : Clamp(story.Beat3StartSeconds.Value, 0.0, total),
            };

            // Uses the same phase expression as the selection call above, so the summary fragment
            // names the phase that selection was made for.
            AppendBaseMotionSummary(
                plan,
                multiImageActive ? VideoStoryScenePhase.SceneC : (sequenceNodeCount > 2 ? VideoStoryScenePhase.Payoff : VideoStoryScenePhase.SceneB),
                motionSelection);

            // Taken from the plan, so the builders receive the clamped beat values and not the
            // card's raw ones.
            double b1 = plan.Beat1Seconds;
            double? b2 = plan.Beat2Seconds;
            double? b3 = plan.Beat3Seconds;

            // The same seed feeds every segment, and each segment XORs in its own constant, so
            // their noise patterns differ but stay reproducible.
            int renderSeed = ResolvePlanSeed(story);

            // The pre-hook runs from 0 for its configured length, capped at the timeline, and must
            // be a transition effect id or it falls back.
            if (story.PreHookDurationSec > 0.001)
            {
                // The tease director section is passed, so BuildTransitionParams treats this as a
                // reveal-side transition unless the card's tease and payoff sections are the same
                // object. NormalizeEffectId returns the anchor-flow fallback without the
                // transition test, so any rejected pre-hook id becomes that motion id.
                plan.Add(new VideoStoryEffectSegment
                {
                    Role = VideoStoryEffectRole.PreHook,
                    Phase = VideoStoryScenePhase.PreHook,
                    Ownership = VideoStoryEffectOwnership.PreHookConfigured,
                    StartSeconds = 0,
                    EndSeconds = Math.Min(total, Math.Max(0.001, story.PreHookDurationSec)),
                    EffectId = NormalizeEffectId(story.PreHookEffectId, "VS|Motion.CineAnchorFlow", requireTransition: true),
                    FadeOutSeconds = 0,
                    PrimaryPhaseKey = "Start",
                    SecondaryPhaseKey = multiImageActive ? "Mid" : (sequenceNodeCount > 2 ? "End" : null),
                    AllowClipOverride = false,
                    ProtectTransitionWindow = true,
                    EffectParams = BuildTransitionParams(
                        story,
                        story.DirectorTease,
                        renderSeed ^ 18182595,
                        0.0,
                        1.0)
                });
            }

            // The sequence builder takes no beat arguments. It reads the beats from the plan and
            // fills in missing ones itself.
            if (fiveImageSequenceActive)
            {
                BuildSequenceScalePlan(plan, story, total, sequenceNodeCount, renderSeed);
            }
            else if (multiImageActive)
            {
                // The last argument is haveEnd. Without it the two-image layout stops after scene
                // B and runs B's motion to the end of the timeline.
                BuildImageStoryPlan(plan, story, total, b1, b2, b3, sequenceNodeCount > 2, renderSeed);
            }
            else
            {
                // Receives the clamped beats. Whether beat 2 and beat 3 are set decides how many
                // scene, transition and reveal segments it adds.
                BuildSingleImageCompatibilityPlan(
                    plan,
                    story,
                    total,
                    b1,
                    b2,
                    b3,
                    multiImageActive,
                    sequenceNodeCount > 2,
                    renderSeed);
            }

            // Creator locks run after every segment exists and before director truth, so the
            // fingerprints include the locked effect ids.
            ApplyCreatorIntentLocks(story, plan);
            // Director truth runs before the log, so the logged default motion is the value left
            // after creator locks and any Scene Director base-motion change.
            FinalizeDirectorTruth(plan, story, authorityPlan); Log.Information(
                "[VS_PLAN_BUILD] BeatMode={BeatMode} Meta={Meta} Total={Total:F3}s Segments={Count} B1={B1:F3} B2={B2} B3={B3} Seed={Seed} AuthorityLocked={AuthorityLocked} DefaultMotion={DefaultMotion}",
                plan.BeatModeEnabled,
                plan.MetamorphosisEnabled,
                plan.TotalDurationSeconds,
                plan.Segments.Count,
                plan.Beat1Seconds,
                plan.Beat2Seconds.HasValue ? plan.Beat2Seconds.Value.ToString("F3") : "<unset>",
                plan.Beat3Seconds.HasValue ? plan.Beat3Seconds.Value.ToString("F3") : "<unset>",
                renderSeed,
                authorityLocked,
                plan.DefaultMotionEffectId);

            return plan;
        }
        /// <summary>
        /// Only valid for locked plans that carry an execution plan; both rules are checked here as
        /// well as in Build.
        /// </summary>
        public static VideoStoryEffectPlan BuildFromHookExecutionPlan(
            VideoStoryCardData story,
            HookPlan authorityPlan,
            double masterTimelineSeconds)
        {
            if (authorityPlan == null)
                throw new ArgumentNullException(nameof(authorityPlan));

            if (!authorityPlan.HookAuthorityLocked)
            {
                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_AUTHORITY_REQUIRED] " +
                    "BuildFromHookExecutionPlan may only be used for authority-locked Hook plans.");
            }

            if (authorityPlan.HookExecutionPlan == null)
            {
                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_REQUIRED] " +
                    "BuildFromHookExecutionPlan requires HookExecutionPlan on the authority plan.");
            }

            // renderPlan is passed as true. The timeline length goes through as received, so a
            // direct caller does not get the 0.001 s minimum that Build applies before it calls
            // here.
            var compileResult = HookExecutionPlanCompiler.Compile(
                story,
                authorityPlan,
                masterTimelineSeconds,
                renderPlan: true);

            return compileResult;
        }

        /// <summary>
        /// Fills unset delivery fields with stage-reveal defaults: a 2.2 s scene A hold and 3 build
        /// steps. Returns null for an unlocked plan.
        /// </summary>
        private static HookDeliveryContract BuildFallbackDeliveryContract(HookPlan authorityPlan)
        {
            if (authorityPlan == null || !authorityPlan.HookAuthorityLocked)
                return null;

            // Each of the three enum fields keeps the hook's value unless it is the None or
            // Missing sentinel, which is replaced with the stage-reveal default.
            HookDeliveryClass deliveryClass = authorityPlan.PrimaryDeliveryClass != HookDeliveryClass.None
                ? authorityPlan.PrimaryDeliveryClass
                : HookDeliveryClass.StageElevatorMedium;
            HookDeliveryPackId deliveryPackId = authorityPlan.DeliveryPackId != HookDeliveryPackId.None
                ? authorityPlan.DeliveryPackId
                : HookDeliveryPackId.StageReveals;
            HookDeliveryTruthState truthState = authorityPlan.DeliveryTruthState != HookDeliveryTruthState.Missing
                ? authorityPlan.DeliveryTruthState
                : HookDeliveryTruthState.FallbackUsed;

            // Holds of 0.05 s or less count as unset, and build step counts below 2 also fall
            // back, so a hook asking for 1 step gets 3. The summary ends with
            // FallbackContract=true, so a contract built here can be told apart from one the hook
            // supplied.
            return new HookDeliveryContract
            {
                DeliveryPackId = deliveryPackId,
                PrimaryDeliveryClass = deliveryClass,
                TruthState = truthState,
                SceneAHoldMinSeconds = authorityPlan.SceneAHoldMinSeconds > 0.05 ? authorityPlan.SceneAHoldMinSeconds : 2.2,
                SceneBBuildStepCount = authorityPlan.SceneBBuildStepCount >= 2 ? authorityPlan.SceneBBuildStepCount : 3,
                RequireSceneBStaging = true,
                Summary = string.IsNullOrWhiteSpace(authorityPlan.DeliveryPlanSummary)
                    ? $"Pack={deliveryPackId}; Class={deliveryClass}; Truth={truthState}; FallbackContract=true"
                    : authorityPlan.DeliveryPlanSummary + "; FallbackContract=true"
            };
        }

        /// <summary>
        /// Two-image layout: scene A motion, an optional beat 1 reveal, a transition to B, B motion
        /// and reveal, and with haveEnd a transition to C and a payoff.
        /// </summary>
        private static void BuildImageStoryPlan(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            double total,
            double b1,
            double? b2,
            double? b3,
            bool haveEnd,
            int renderSeed)
        {
            // The same guard as in the other compatibility builders: a locked plan throws in both
            // cases, and the message only differs by whether an execution plan is attached.
            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            if (authorityPlan?.HookAuthorityLocked == true)
            {
                if (authorityPlan.HookExecutionPlan == null)
                {
                    throw new InvalidOperationException(
                        "[VS_HOOK_EXECUTION_REQUIRED] " +
                        "BuildImageStoryPlan cannot repair an authority-locked plan without HookExecutionPlan.");
                }

                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_ONLY] " +
                    "BuildImageStoryPlan is a compatibility path only. " +
                    "Authority-locked plans must be compiled from HookExecutionPlanCompiler.");
            }

            // The transition to B starts 0.04 s after beat 2, or beat 1 when beat 2 is unset.
            // Example: beat 2 at 3.0 gives 3.04.
            double acc2 = b2.HasValue ? Clamp(b2.Value + VideoStoryEffectDefaults.BeatStartOffsetSeconds, 0, total) : Clamp(b1 + VideoStoryEffectDefaults.BeatStartOffsetSeconds, 0, total);

            // A zero or negative card value means unset and takes the shared default fade.
            double beat1TransitionFade = story.Beat1TransitionFadeOutSec > 0 ? story.Beat1TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds;
            double accent1Fade = story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds;


            // Beat 3 is passed as the next beat only when there is an end section. Without one,
            // the first transition is capped against the end of the timeline instead.
            double b1TransitionEnd = ResolveTransitionEnd(
                acc2,
                b3.HasValue && haveEnd ? b3 : null,
                story.Beat1TransitionDurationSec,
                beat1TransitionFade,
                total);

            double beat2TransitionFadeOut = story.Beat2TransitionFadeOutSec > 0 ? story.Beat2TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds;
            // Durations of 0.001 s or less count as unset and take the shared default.
            double beat2TransitionDuration = story.Beat2TransitionDurationSec > 0.001 ? story.Beat2TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds;
            // Without an end section, scene B's accent window runs to the end of the timeline.
            double accent2End = b3.HasValue && haveEnd ? Clamp(b3.Value, 0, total) : total;

            // With an end beat, the second transition finishes at beat 3 and starts its duration
            // earlier, but never sooner than 0.1 s after the first transition. Example: beat 3 at
            // 9, duration 1.65, first transition ending at 5 gives a start of 7.35.
            double beat2TransitionStart = b3.HasValue && haveEnd
                ? Clamp(Math.Max(b1TransitionEnd + 0.1, accent2End - Math.Max(0.1, beat2TransitionDuration)), 0, total)
                : total;

            // Keeps at least 0.1 s of transition even when beat 3 comes early.
            double beat2TransitionEnd = b3.HasValue && haveEnd
                ? Math.Max(beat2TransitionStart + 0.1, accent2End)
                : total;

            // Without an end beat every later anchor collapses to total, so no late segments are
            // added.
            double accent3Start = b3.HasValue && haveEnd ? beat2TransitionEnd : total;

            // The scene A reveal starts just after beat 1 at the same offset the transition uses
            // after its beat.
            double accent1Start = Clamp(b1 + VideoStoryEffectDefaults.BeatStartOffsetSeconds, 0, total);
            // Passing Math.Min(total, acc2) as the timeline length caps the reveal at the first
            // transition's start, less a quarter of its fade, so the reveal and the transition do
            // not overlap.
            double accent1End = ResolveEnd(
                accent1Start,
                b2,
                story.Beat1EffectDurationSeconds,
                story.Beat1FadeOutSeconds,
                Math.Min(total, acc2));

            // Scene A base always begins at 0 and lives until Beat 1 transition starts.

            if (acc2 > 0.001)
                AddMotionSegment(plan, VideoStoryScenePhase.SceneA, 0, acc2, "Start", BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneA));

            // A reveal of 0.1 s or less is skipped here, before the effect id and params are
            // built.
            if (accent1End > accent1Start + 0.1)
            {
                // The facial-accent filter runs on beat 1's effect, so a blink or smile falls back
                // to the global effect or the anchor flow unless the creator set a facial effect
                // somewhere on the card.
                AddRevealSegment(
                    plan,
                    VideoStoryEffectRole.Reveal,
                    VideoStoryScenePhase.SceneA,
                    VideoStoryEffectOwnership.BeatAssigned,
                    accent1Start,
                    accent1End,
                    ResolveImageStoryAccentEffect(story, story.Beat1EffectId, "VS|Motion.CineAnchorFlow"),
                    accent1Fade,
                    "Start",
                    null,
                    protectTransition: false,
                    effectParams: BuildAccentParams(
                        story,
                        story.DirectorReveal,
                        renderSeed ^ 25901601,
                        accent1Fade));
            }

            // No length check is needed here because AddTransitionRevealSegment drops transitions
            // of 0.1 s or less itself. Beat 1's reveal effect is offered as a second transition
            // candidate.
            AddTransitionRevealSegment(
                plan,
                VideoStoryScenePhase.RevealToB,
                acc2,
                b1TransitionEnd,
                ResolveImageStoryTransitionEffect(
                    story.Beat1TransitionEffectId,
                    story.Beat1EffectId,
                    "VS|Transition.CineThreeStageGate"),
                beat1TransitionFade,
                "Start",
                "Mid",
                BuildTransitionParams(
                    story,
                    story.DirectorReveal,
                    renderSeed ^ 18783531,
                    beat1TransitionFade,
                    story.Beat1TransitionIntensity > 0.001 ? story.Beat1TransitionIntensity : 1.0));

            // Scene B content never starts before the first transition has finished, even if beat
            // 2 falls inside it.
            double sceneBStart = b2.HasValue
                ? Clamp(b2.Value + VideoStoryEffectDefaults.BeatStartOffsetSeconds, b1TransitionEnd, total)
                : b1TransitionEnd;

            // Scene B owns everything between B1 settle and B3.
            double acc2End = ResolveEnd(
                Math.Max(b1TransitionEnd, sceneBStart),
                b3.HasValue && haveEnd ? beat2TransitionStart : null,
                story.Beat2EffectDurationSeconds,
                story.Beat2FadeOutSeconds,
                b3.HasValue && haveEnd ? beat2TransitionStart : total);

            // Motion fills the gap only when beat 2 falls more than 0.1 s after the first
            // transition ends.
            if (sceneBStart > b1TransitionEnd + 0.1)
                AddMotionSegment(plan, VideoStoryScenePhase.SceneB, b1TransitionEnd, sceneBStart, "Mid", BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneB));

            // Scene B's reveal runs from sceneBStart to acc2End. It is capped by the second
            // transition's start when there is an end section, and by the timeline otherwise.
            if (acc2End > sceneBStart + 0.1)
            {
                AddRevealSegment(
                    plan,
                    VideoStoryEffectRole.Reveal,
                    VideoStoryScenePhase.SceneB,
                    VideoStoryEffectOwnership.BeatAssigned,
                    sceneBStart,
                    acc2End,
                    ResolveImageStoryAccentEffect(story, story.Beat2EffectId, "VS|Motion.CineAnchorFlow"),
                    story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                    "Mid",
                    null,
                    protectTransition: false,
                    effectParams: BuildAccentParams(
                        story,
                        story.DirectorReveal,
                        renderSeed ^ 54168657,
                        story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds));
            }

            // haveEnd decides whether the second transition is attempted at all. Beat 3 then
            // decides where it sits.
            if (haveEnd)
            {
                // Motion fills any gap between the end of B's reveal and the start of the second
                // transition.
                double sceneBTailStart = Math.Max(b1TransitionEnd, acc2End);
                // Gaps of 0.1 s or less are left unfilled, so short seams between segments are
                // allowed.
                if (beat2TransitionStart > sceneBTailStart + 0.1)
                    AddMotionSegment(plan, VideoStoryScenePhase.SceneB, sceneBTailStart, beat2TransitionStart, "Mid", BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneB));

                // The payoff director section is passed, so the transition params take scene C as
                // the from phase and Payoff as the to phase.
                AddTransitionRevealSegment(
                    plan,
                    VideoStoryScenePhase.RevealToC,
                    beat2TransitionStart,
                    beat2TransitionEnd,
                    ResolveImageStoryTransitionEffect(
                        story.Beat2TransitionEffectId,
                        story.Beat2EffectId,
                        "VS|Transition.CineThreeStageGate"),
                    beat2TransitionFadeOut,
                    "Mid",
                    "End",
                    BuildTransitionParams(
                        story,
                        story.DirectorPayoff,
                        renderSeed ^ 37332721,
                        beat2TransitionFadeOut,
                        story.Beat2TransitionIntensity > 0.001 ? story.Beat2TransitionIntensity : 1.0));

                if (accent3Start > beat2TransitionEnd + 0.1)
                    AddMotionSegment(plan, VideoStoryScenePhase.SceneC, beat2TransitionEnd, accent3Start, "End", BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneC));

                // The payoff accent needs an explicit beat 3; haveEnd alone only adds the second
                // transition.
                if (b3.HasValue)
                {
                    // The payoff has no next beat, so it runs for its explicit duration or up to
                    // the end margin of the timeline.
                    double acc3End = ResolveEnd(
                        accent3Start,
                        null,
                        story.Beat3EffectDurationSeconds,
                        story.Beat3FadeOutSeconds,
                        total);

                    // Beat 3's effect is normalized directly. The facial-accent filter used for
                    // the earlier reveals is not applied to the payoff.
                    string accent3EffectId = NormalizeEffectId(
                        story.Beat3EffectId,
                        "VS|Motion.CinePayoffLock",
                        requireTransition: false);

                    double accent3FadeOut = story.Beat3FadeOutSeconds > 0 ? story.Beat3FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds;

                    // Added directly rather than through AddRevealSegment, so no 0.1 s minimum
                    // length applies to the payoff here.
                    plan.Add(new VideoStoryEffectSegment
                    {
                        Role = VideoStoryEffectRole.PayoffAccent,
                        Phase = VideoStoryScenePhase.Payoff,
                        Ownership = VideoStoryEffectOwnership.PayoffAccent,
                        StartSeconds = accent3Start,
                        EndSeconds = acc3End,
                        EffectId = accent3EffectId,
                        FadeOutSeconds = accent3FadeOut,
                        PrimaryPhaseKey = "End",
                        SecondaryPhaseKey = null,
                        AllowClipOverride = true,
                        ProtectTransitionWindow = false,
                        EffectParams = BuildPayoffAccentParams(
                            story,
                            story.DirectorPayoff,
                            renderSeed ^ 119156109,
                            accent3FadeOut,
                            accent3EffectId)
                    });
                }
            }
            else
            {
                // Without an end beat, scene B motion runs on to the end of the timeline.
                double sceneBTailStart = Math.Max(b1TransitionEnd, acc2End);
                // With no end section, scene B motion fills from the later of the transition end
                // and the reveal end up to the timeline's end.
                if (total > sceneBTailStart + 0.1)
                    AddMotionSegment(plan, VideoStoryScenePhase.SceneB, sceneBTailStart, total, "Mid", BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneB));
            }
        }

        /// <summary>
        /// One-image layout. Used only when nothing else applies; logs a warning every time and
        /// throws for multi-image cards under a Scene Director override.
        /// </summary>
        private static void BuildSingleImageCompatibilityPlan(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            double total,
            double b1,
            double? b2,
            double? b3,
            bool haveMid,
            bool haveEnd,
            int renderSeed)
        {
            // Locked hook plans throw before any provenance or segments are written to the plan.
            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            if (authorityPlan?.HookAuthorityLocked == true)
            {
                if (authorityPlan.HookExecutionPlan == null)
                {
                    throw new InvalidOperationException(
                        "[VS_HOOK_EXECUTION_REQUIRED] " +
                        "SingleImageCompatibilityPlan cannot rescue an authority-locked plan without HookExecutionPlan.");
                }

                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_ONLY] " +
                    "SingleImageCompatibilityPlan is a compatibility path only. " +
                    "Authority-locked plans must be compiled from HookExecutionPlanCompiler.");
            }

            // The counts ignore global story order, so they can differ from the ordered counts
            // Build used to pick this path.
            int orderedStillImageCountForPlanDiagnostics =
                story.GetOrderedStillImageCount(followGlobalStoryOrder: false);

            // Read with false for the same argument Build passed as true, so this diagnostic count
            // may differ from the one Build used.
            int adaptiveMediaUnitCountForPlanDiagnostics =
                story.GetPreferredAdaptiveStoryMediaUnits(false).Count;

            // FinalizeDirectorTruth keeps a non-blank PlanSource and owner chain for unlocked
            // plans, so these values survive into the final plan.
            plan.PlanSource = "SINGLE_IMAGE_COMPATIBILITY_PLAN";
            plan.OwnerChainSummary = "SingleImageCompatibilityPlan>SegmentResolver>Renderer";
            // MergeSummary appends to any activation reason already present and skips the text if
            // it is already there.
            plan.ActivationReason = MergeSummary(
                plan.ActivationReason,
                $"Compatibility=SingleImagePlan; OrderedImages={orderedStillImageCountForPlanDiagnostics}; AdaptiveUnits={adaptiveMediaUnitCountForPlanDiagnostics}; SceneDirectorOverride={story.SceneDirectorRenderOverrideEnabled}; NoSilentStructureFallback=True");

            // This warning is written on every use of the path, before the multi-image checks
            // below.
            Log.Warning(
                "[VS_SINGLE_IMAGE_COMPATIBILITY_PLAN_USED] OrderedImages={OrderedImages} AdaptiveUnits={AdaptiveUnits} Total={Total:F3}s SceneDirectorOverride={SceneDirectorOverride} Reason=NoHookAuthorityOrMultiImagePlanAvailable Action=CompatibilityOnly",
                orderedStillImageCountForPlanDiagnostics,
                adaptiveMediaUnitCountForPlanDiagnostics,
                total,
                story.SceneDirectorRenderOverrideEnabled);

            // Reaching this path with more than one image, or a mid or end target, is logged at
            // high severity but still rendered.
            if ((orderedStillImageCountForPlanDiagnostics > 1
                    || adaptiveMediaUnitCountForPlanDiagnostics > 1
                    || haveMid
                    || haveEnd))
            {
                Log.Warning(
                    "[VS_SINGLE_IMAGE_COMPATIBILITY_PLAN_UNEXPECTED_MULTI_IMAGE] OrderedImages={OrderedImages} AdaptiveUnits={AdaptiveUnits} HaveMid={HaveMid} HaveEnd={HaveEnd} SceneDirectorOverride={SceneDirectorOverride} Action=ContinueForCompatibility FutureAction=MoveToBlueprintPlanBuilder Severity=High",
                    orderedStillImageCountForPlanDiagnostics,
                    adaptiveMediaUnitCountForPlanDiagnostics,
                    haveMid,
                    haveEnd,
                    story.SceneDirectorRenderOverrideEnabled);
            }

            // Under a Scene Director override, a multi-image card must not render through this
            // path, so the build stops.
            if (story.SceneDirectorRenderOverrideEnabled)
            {
                // The throw applies only under a Scene Director override. Without one, the same
                // conditions only produce the high-severity warning above.
                if ((orderedStillImageCountForPlanDiagnostics > 1
                        || adaptiveMediaUnitCountForPlanDiagnostics > 1
                        || haveMid
                        || haveEnd))
                {
                    Log.Error(
                        "[VS_SD_COMPATIBILITY_PLAN_USED] OrderedImages={OrderedImages} AdaptiveUnits={AdaptiveUnits} HaveMid={HaveMid} HaveEnd={HaveEnd} Action=BlockRender Reason=SDMultiImageMustUseHookStructure",
                        orderedStillImageCountForPlanDiagnostics,
                        adaptiveMediaUnitCountForPlanDiagnostics,
                        haveMid,
                        haveEnd);

                    throw new InvalidOperationException(
                        $"[VS_SD_COMPATIBILITY_PLAN_USED] OrderedImages={orderedStillImageCountForPlanDiagnostics} AdaptiveUnits={adaptiveMediaUnitCountForPlanDiagnostics} Fix=Scene Director multi-image render must use Hook structure, not SingleImageCompatibilityPlan.");
                }
            }

            // The plain motion bed is added first, and the beat reveals are added on top of it
            // below.
            AddSingleImageCompatibilityMotionSegments(
                plan,
                story,
                b2,
                b3,
                haveMid,
                haveEnd,
                renderSeed);

            double accent1Fade = story.Beat1FadeOutSeconds > 0
                ? story.Beat1FadeOutSeconds
                : VideoStoryEffectDefaults.DefaultRevealFadeSeconds;

            // Nothing is added when this window is 0.1 s or shorter, for example when beat 1 sits
            // at the very end of the timeline. Unlike the image-story paths, beat 1's effect is
            // not run through the facial-accent filter here.
            AddRevealSegment(
                plan,
                VideoStoryEffectRole.Reveal,
                VideoStoryScenePhase.SceneA,
                VideoStoryEffectOwnership.BeatAssigned,
                b1 + VideoStoryEffectDefaults.BeatStartOffsetSeconds,
                ResolveEnd(
                    b1 + VideoStoryEffectDefaults.BeatStartOffsetSeconds,
                    b2,
                    story.Beat1EffectDurationSeconds,
                    story.Beat1FadeOutSeconds,
                    total),
                NormalizeEffectId(
                    story.Beat1EffectId,
                    "VS|Motion.CineAnchorFlow",
                    requireTransition: false),
                accent1Fade,
                "Start",
                haveMid ? "Mid" : (haveEnd ? "End" : null),
                protectTransition: false,
                effectParams: BuildAccentParams(
                    story,
                    story.DirectorReveal,
                    renderSeed ^ 125545921,
                    accent1Fade));

            if (b2.HasValue)
            {
                // Without metamorphosis the transition has zero length and zero fade, and beat 2's
                // reveal starts right at the beat.
                double beat1TransitionFadeOut = plan.MetamorphosisEnabled
                    ? (story.Beat1TransitionFadeOutSec > 0 ? story.Beat1TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds)
                    : 0.0;

                // A duration of 0.001 s or less counts as unset and takes the shared default
                // transition length.
                double beat1TransitionDuration = plan.MetamorphosisEnabled
                    ? (story.Beat1TransitionDurationSec > 0.001 ? story.Beat1TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds)
                    : 0.0;

                // Beat 2 is already clamped into [0, total], so Math.Max only guards against a
                // negative start offset.
                double beat1TransitionStart = Math.Max(0, b2.Value + VideoStoryEffectDefaults.BeatStartOffsetSeconds);

                if (plan.MetamorphosisEnabled)
                {
                    // Added directly rather than through AddTransitionRevealSegment, so there is
                    // no 0.1 s minimum and no three-stage params are stamped, even for the gate
                    // effect.
                    plan.Add(new VideoStoryEffectSegment
                    {
                        Role = VideoStoryEffectRole.Transition,
                        Phase = VideoStoryScenePhase.RevealToB,
                        Ownership = VideoStoryEffectOwnership.TransitionHandoff,
                        StartSeconds = beat1TransitionStart,
                        EndSeconds = Math.Min(total, beat1TransitionStart + beat1TransitionDuration),
                        EffectId = NormalizeEffectId(
                            story.Beat1TransitionEffectId,
                            "VS|Transition.CineThreeStageGate",
                            requireTransition: true),
                        FadeOutSeconds = beat1TransitionFadeOut,
                        PrimaryPhaseKey = "Start",
                        SecondaryPhaseKey = haveMid
                            ? "Mid"
                            : (haveEnd ? "End" : null),
                        AllowClipOverride = false,
                        ProtectTransitionWindow = true,
                        EffectParams = BuildTransitionParams(
                            story,
                            story.DirectorReveal,
                            renderSeed ^ 24746579,
                            beat1TransitionFadeOut,
                            1.0)
                    });
                }

                // With metamorphosis on, beat 2's reveal waits for the transition. Example: with a
                // start offset of 0.04, beat 2 at 4.0 and a 1.65 s transition give a reveal start
                // of 5.69.
                double beat2RevealStart = plan.MetamorphosisEnabled
                    ? Math.Min(total, beat1TransitionStart + beat1TransitionDuration)
                    : beat1TransitionStart;

                // Beat 3 serves as the next beat, so without an explicit duration the B reveal
                // ends just before beat 3, or near the end of the timeline when beat 3 is unset.
                double b2End = ResolveEnd(
                    beat2RevealStart,
                    b3,
                    story.Beat2EffectDurationSeconds,
                    story.Beat2FadeOutSeconds,
                    total);

                // Dual mode reuses the beat 1 transition effect as the B reveal so the morph
                // continues into the new image.
                bool dualRevealMode =
                    IsImageStoryDualRevealMode(plan, haveMid);

                // AllowClipOverride is true here, while the transition above has it false.
                plan.Add(new VideoStoryEffectSegment
                {
                    Role = VideoStoryEffectRole.Reveal,
                    Phase = VideoStoryScenePhase.SceneB,
                    Ownership = VideoStoryEffectOwnership.BeatAssigned,
                    StartSeconds = beat2RevealStart,
                    EndSeconds = b2End,
                    EffectId = dualRevealMode
                        ? ResolveImageStoryTransitionEffect(
                            story.Beat1TransitionEffectId,
                            story.Beat2EffectId,
                            "VS|Transition.CineThreeStageGate")
                        : NormalizeEffectId(
                            story.Beat2EffectId,
                            "VS|Motion.CineAnchorFlow",
                            requireTransition: false),
                    FadeOutSeconds = story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                    PrimaryPhaseKey = "Start",
                    SecondaryPhaseKey = dualRevealMode ? "Mid" : null,
                    AllowClipOverride = true,
                    ProtectTransitionWindow = false,
                    EffectParams = BuildAccentParams(
                        story,
                        story.DirectorReveal,
                        renderSeed ^ 63475617,
                        story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds)
                });
            }

            if (b3.HasValue)
            {
                double beat2TransitionFadeOut = plan.MetamorphosisEnabled
                    ? (story.Beat2TransitionFadeOutSec > 0 ? story.Beat2TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds)
                    : 0.0;

                double beat2TransitionDuration = plan.MetamorphosisEnabled
                    ? (story.Beat2TransitionDurationSec > 0.001 ? story.Beat2TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds)
                    : 0.0;

                // Beat 3 is already clamped, so Math.Max only guards against a negative start
                // offset.
                double beat2TransitionStart = Math.Max(0, b3.Value + VideoStoryEffectDefaults.BeatStartOffsetSeconds);

                if (plan.MetamorphosisEnabled)
                {
                    plan.Add(new VideoStoryEffectSegment
                    {
                        Role = VideoStoryEffectRole.Transition,
                        Phase = VideoStoryScenePhase.RevealToC,
                        Ownership = VideoStoryEffectOwnership.TransitionHandoff,
                        StartSeconds = beat2TransitionStart,
                        EndSeconds = Math.Min(total, beat2TransitionStart + beat2TransitionDuration),
                        EffectId = NormalizeEffectId(
                            story.Beat2TransitionEffectId,
                            "VS|Transition.CineThreeStageGate",
                            requireTransition: true),
                        FadeOutSeconds = beat2TransitionFadeOut,
                        PrimaryPhaseKey = haveMid ? "Mid" : "Start",
                        SecondaryPhaseKey = haveEnd ? "End" : null,
                        AllowClipOverride = false,
                        ProtectTransitionWindow = true,
                        EffectParams = BuildTransitionParams(
                            story,
                            story.DirectorPayoff,
                            renderSeed ^ 78352847,
                            beat2TransitionFadeOut,
                            1.0)
                    });
                }

                // Without metamorphosis, the payoff starts right at beat 3 plus the offset, with
                // no transition before it.
                double payoffSceneStart = plan.MetamorphosisEnabled
                    ? Math.Min(total, beat2TransitionStart + beat2TransitionDuration)
                    : beat2TransitionStart;

                double accent3End = ResolveEnd(
                    payoffSceneStart,
                    null,
                    story.Beat3EffectDurationSeconds,
                    story.Beat3FadeOutSeconds,
                    total);

                // For the payoff, dual mode depends on haveEnd, while beat 2's reveal used
                // haveMid.
                bool dualPayoffMode =
                    IsImageStoryDualRevealMode(plan, haveEnd);

                // In dual mode the second transition's effect carries on into the payoff.
                // Otherwise beat 3's effect is used, with the payoff lock as its fallback.
                string accent3EffectId = dualPayoffMode
                    ? ResolveImageStoryTransitionEffect(
                        story.Beat2TransitionEffectId,
                        story.Beat3EffectId,
                        "VS|Transition.CineThreeStageGate")
                    : NormalizeEffectId(
                        story.Beat3EffectId,
                        "VS|Motion.CinePayoffLock",
                        requireTransition: false);

                double accent3FadeOut = story.Beat3FadeOutSeconds > 0 ? story.Beat3FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds;

                // The primary phase key follows haveMid and the secondary key is set only in dual
                // mode.
                plan.Add(new VideoStoryEffectSegment
                {
                    Role = VideoStoryEffectRole.PayoffAccent,
                    Phase = VideoStoryScenePhase.Payoff,
                    Ownership = VideoStoryEffectOwnership.PayoffAccent,
                    StartSeconds = payoffSceneStart,
                    EndSeconds = accent3End,
                    EffectId = accent3EffectId,
                    FadeOutSeconds = accent3FadeOut,
                    PrimaryPhaseKey = haveMid
                        ? "Mid"
                        : "Start",
                    SecondaryPhaseKey = dualPayoffMode
                        ? "End"
                        : null,
                    AllowClipOverride = true,
                    ProtectTransitionWindow = false,
                    EffectParams = BuildPayoffAccentParams(
                        story,
                        story.DirectorPayoff,
                        renderSeed ^ 88177331,
                        accent3FadeOut,
                        accent3EffectId)
                });
            }
        }

        /// <summary>
        /// Plain motion bed: A runs from 0 to beat 2, B from beat 2 to beat 3, and C from beat 3 to
        /// the end. An unset beat stands in for the total.
        /// </summary>
        private static void AddSingleImageCompatibilityMotionSegments(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            double? beat2,
            double? beat3,
            bool haveMid,
            bool haveEnd,
            int renderSeed)
        {
            // Compatibility-only Scene A/B/C motion segments.
            double total = plan.TotalDurationSeconds;

            // Scene A always starts at zero in this layout.
            double beat2Start = 0;
            // An unset beat 2 stretches scene A over the whole timeline.
            double beat2End = beat2.GetValueOrDefault(total);

            // The threshold here is 0.001 s, the same as CreateMotionSegment's, rather than the
            // 0.1 s used for reveals.
            if (beat2End > beat2Start + 0.001)
            {
                AddMotionSegment(
                    plan,
                    VideoStoryScenePhase.SceneA,
                    beat2Start,
                    beat2End,
                    "Start",
                    BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneA));
            }

            if (beat2.HasValue)
            {
                // Scene B motion starts at beat 2 itself, without the start offset that the beat 2
                // reveal adds.
                double beat3Start = beat2.Value;
                // An unset beat 3 lets scene B's motion run to the end of the timeline.
                double beat3End = beat3.GetValueOrDefault(total);

                if (beat3End > beat3Start + 0.001)
                {
                    AddMotionSegment(
                        plan,
                        VideoStoryScenePhase.SceneB,
                        beat3Start,
                        beat3End,
                        haveMid ? "Mid" : "Start",
                        BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneB));
                }
            }

            if (beat3.HasValue)
            {
                // Scene C runs from beat 3 to the end of the timeline, whether or not beat 2 is
                // set.
                double accent3Start = beat3.Value;
                double accent3End = total;

                if (accent3End > accent3Start + 0.001)
                {
                    // The phase key prefers End, then Mid, then Start, following the haveEnd and
                    // haveMid flags.
                    AddMotionSegment(
                        plan,
                        VideoStoryScenePhase.SceneC,
                        accent3Start,
                        accent3End,
                        haveEnd ? "End" : (haveMid ? "Mid" : "Start"),
                        BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneC));
                }
            }
        }

        /// <summary>
        /// An unknown or blank profile name maps to ordinal 0.
        /// </summary>
        private static int ResolveLifeProfileOrdinal(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            // The parse ignores case, and Enum.TryParse also accepts a numeric string, so "2"
            // parses to the value 2 whether or not a member is defined for it.
            return Enum.TryParse<HookMicroLifeProfile>(value, true, out HookMicroLifeProfile profile)
                ? (int)profile
                : 0;
        }

        private static int ResolvePhaseLifeProfile(VideoStoryMicroLifeSettings? life, VideoStoryScenePhase phase)
        {
            return ResolveLifeProfileOrdinal(ResolvePhaseProfileId(life, phase));
        }

        /// <summary>
        /// Reveal phases use the reveal profile, or the persistent one when it is blank. Late
        /// phases try payoff, then reveal, then persistent.
        /// </summary>
        private static string ResolvePhaseProfileId(VideoStoryMicroLifeSettings? life, VideoStoryScenePhase phase)
        {
            if (life == null)
                return string.Empty;

            if (phase == VideoStoryScenePhase.SceneB
                || phase == VideoStoryScenePhase.RevealToB)
            {
                // A blank reveal profile falls back to the persistent id, which may itself be
                // blank and then maps to ordinal 0.
                return string.IsNullOrWhiteSpace(life.RevealProfileId)
                    ? life.PersistentProfileId
                    : life.RevealProfileId;
            }

            if (phase == VideoStoryScenePhase.SceneC
                || phase == VideoStoryScenePhase.RevealToC
                || phase == VideoStoryScenePhase.Payoff)
            {
                if (!string.IsNullOrWhiteSpace(life.PayoffProfileId))
                    return life.PayoffProfileId;

                if (!string.IsNullOrWhiteSpace(life.RevealProfileId))
                    return life.RevealProfileId;

                return life.PersistentProfileId;
            }

            // Scene A, the pre-hook and any other phase use the persistent profile.
            return life.PersistentProfileId;
        }

        /// <summary>
        /// Life amount grows by stage. Reveal is at least 72% of persistent, and payoff at least
        /// 72% of reveal. Higher carry-over keeps more of the earlier amount.
        /// </summary>
        private static double ResolvePhaseLifeAmount(VideoStoryMicroLifeSettings? life, VideoStoryScenePhase phase)
        {
            if (life == null || !life.Enabled)
                return 0.0;

            // Negative amounts clamp to zero. The reveal and payoff floors are 72% of the raw
            // previous-stage amounts.
            double persistent = Math.Max(0.0, life.PersistentAmount);
            double reveal = Math.Max(0.0, Math.Max(life.PersistentAmount * 0.72, life.RevealAmount));
            double payoff = Math.Max(0.0, Math.Max(life.RevealAmount * 0.72, life.PayoffAmount));

            // Example: persistent 0.5, reveal 1.0 and reveal carry-over 1 give t = max(0.2, 0.45)
            // = 0.45 and an amount of 0.5 + 0.5 × 0.45 = 0.725. More carry-over keeps the value
            // nearer persistent, but t never drops below 0.2.
            if (phase == VideoStoryScenePhase.SceneB || phase == VideoStoryScenePhase.RevealToB)
                return Lerp(persistent, reveal, Math.Max(0.2, 1.0 - (Clamp(life.RevealCarryOverAmount, 0.0, 1.0) * 0.55)));

            if (phase == VideoStoryScenePhase.SceneC || phase == VideoStoryScenePhase.RevealToC || phase == VideoStoryScenePhase.Payoff)
            {
                double lateStageBase = Lerp(persistent, reveal, Math.Max(0.2, 1.0 - (Clamp(life.RevealCarryOverAmount, 0.0, 1.0) * 0.55)));
                // Late phases step again from the scene B amount toward payoff. At full payoff
                // carry-over, t = max(0.22, 0.42) = 0.42, so the amount moves 42% of the way.
                return Lerp(lateStageBase, payoff, Math.Max(0.22, 1.0 - (Clamp(life.PayoffCarryOverAmount, 0.0, 1.0) * 0.58)));
            }

            // Scene A and unlisted phases use the persistent amount alone.
            return persistent;
        }

        private static double ResolvePhaseBlend(VideoStoryScenePhase phase)
        {
            // The blend is 0 in scene A, 0.42 around scene B and 0.82 for late phases.
            // BuildMotionParams uses it as the step from reduced starting values toward the full
            // life values.
            if (phase == VideoStoryScenePhase.SceneB || phase == VideoStoryScenePhase.RevealToB)
                return 0.42;

            if (phase == VideoStoryScenePhase.SceneC || phase == VideoStoryScenePhase.RevealToC || phase == VideoStoryScenePhase.Payoff)
                return 0.82;

            return 0.0;
        }

        private static double ResolvePhaseCarry(VideoStoryMicroLifeSettings? life, VideoStoryScenePhase phase)
        {
            // A missing micro-life setting counts as full carry-over, 1.0.
            if (life == null)
                return 1.0;

            if (phase == VideoStoryScenePhase.SceneB || phase == VideoStoryScenePhase.RevealToB)
                return Clamp(life.RevealCarryOverAmount, 0.0, 1.0);

            if (phase == VideoStoryScenePhase.SceneC || phase == VideoStoryScenePhase.RevealToC || phase == VideoStoryScenePhase.Payoff)
                return Clamp(life.PayoffCarryOverAmount, 0.0, 1.0);

            // Scene A and any unlisted phase also count as full carry-over.
            return 1.0;
        }

        private static double Lerp(double a, double b, double t)
        {
            // t is clamped, so Lerp never goes beyond a or b. A NaN t becomes 0 through Clamp and
            // returns a.
            t = Clamp(t, 0.0, 1.0);
            return a + (b - a) * t;
        }

        private static bool IsImageStoryDualRevealMode(VideoStoryEffectPlan? plan, bool hasTargetImage)
        {
            // True only when the plan exists, metamorphosis is on and the scene has a target
            // image.
            return plan != null && plan.MetamorphosisEnabled && hasTargetImage;
        }

        /// <summary>
        /// A locked non-zero director seed wins, then a non-zero transition seed. Otherwise a new
        /// runtime seed is made, so the render differs on every build. The third check repeats the
        /// first and can never match.
        /// </summary>
        internal static int ResolvePlanSeed(VideoStoryCardData story)
        {
            if (story == null)
                return GenerateRuntimeSeed();

            // A locked seed of 0 is skipped, so a zero director seed means unset.
            if (story.DirectorSeedLocked && story.DirectorSeed != 0)
                return story.DirectorSeed;

            // The transition seed is used with no lock check, and it wins over any unlocked
            // director seed.
            if (story.TransitionSeed != 0)
                return story.TransitionSeed;

            if (story.DirectorSeed != 0 && story.DirectorSeedLocked)
                return story.DirectorSeed;

            return GenerateRuntimeSeed();
        }

        private static int GenerateRuntimeSeed()
        {
            // Zero and int.MinValue are replaced, because Math.Abs(int.MinValue) would throw.
            int seed = Guid.NewGuid().GetHashCode() ^ Environment.TickCount ^ (int)DateTime.UtcNow.Ticks;
            if (seed == 0 || seed == int.MinValue)
                seed = 1338;

            // The result is positive: zero and int.MinValue were replaced above, and Math.Abs of
            // any other int is at least 1.
            return Math.Abs(seed);
        }

        /// <summary>
        /// NaN and infinity map to the minimum, so bad card data cannot spread through the timing
        /// math.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return min;

            // When min is above max, a low value returns min and a high value returns max. That is
            // why callers that could cross the bounds build max as Math.Max(min, ...).
            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        private static void AddMotionSegment(
            VideoStoryEffectPlan plan,
            VideoStoryScenePhase phase,
            double start,
            double end,
            string primaryPhaseKey,
            Dictionary<string, double> effectParams)
        {
            VideoStoryEffectSegment? segment = CreateMotionSegment(
                plan,
                phase,
                start,
                end,
                primaryPhaseKey,
                effectParams);

            // Spans that are too short come back null and are dropped without any log.
            if (segment != null)
                plan.Add(segment);
        }

        /// <summary>
        /// Returns null for spans of 0.001 s or less. The segment's owner effect comes from the
        /// family stack's first layer when there is one.
        /// </summary>
        internal static VideoStoryEffectSegment? CreateMotionSegment(
            VideoStoryEffectPlan plan,
            VideoStoryScenePhase phase,
            double start,
            double end,
            string primaryPhaseKey,
            Dictionary<string, double> effectParams)
        {
            if (plan == null)
                return null;

            // The 0.001 s limit is tighter than the 0.1 s limit that reveals and transitions use.
            if (end <= start + 0.001)
                return null;

            // With no params passed, no selector flags exist, so ResolveMotionEffectIdFromParams
            // returns the plan's default motion id.
            if (effectParams == null)
                effectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // The selector params decide the effect; when they are absent the plan default is
            // used.
            string resolvedEffectId = ResolveMotionEffectIdFromParams(
                plan.DefaultMotionEffectId,
                effectParams);

            // The selection is rebuilt from the keys BuildMotionParams stamped, not passed through
            // as the original selector object.
            BaseMotionSelection selection = RehydrateBaseMotionSelection(
                effectParams,
                phase,
                resolvedEffectId);

            // The factory receives the segment's absolute start and end and the plan's total
            // length, so it can place each layer within the whole timeline.
            StoryEffectFamilyStack familyStack = StoryEffectFamilyStackFactory.CreateForMotionSegment(
                selection,
                phase,
                effectParams,
                resolvedEffectId,
                start,
                end,
                plan.TotalDurationSeconds);

            List<VideoStoryEffectLayer> stackedLayers = CloneFamilyStackLayers(familyStack);
            // The stack factory can return no layers; a single base layer copying the params keeps
            // the segment renderable.
            if (stackedLayers.Count == 0)
            {
                stackedLayers = new List<VideoStoryEffectLayer>
                {
                    new VideoStoryEffectLayer
                    {
                        // The layer params are copied into a separate dictionary before
                        // StampFamilyStackParams runs, so this layer does not carry the
                        // familyStack keys.
                        Role = StoryEffectFamilyRole.Base,
                        EffectId = resolvedEffectId,
                        EffectParams = new Dictionary<string, double>(effectParams, StringComparer.OrdinalIgnoreCase),
                        StartOffsetNormalized = 0.0,
                        EndOffsetNormalized = 1.0,
                        IntensityWeight = 1.0,
                        ExecutionOrder = 0,
                        AllowSuppression = false,
                        IsSafetyLayer = false,
                        Notes = "Wave04 emergency fallback"
                    }
                };
            }

            // The owner id prefers the stack's first layer, so a segment's EffectId can differ
            // from the id the selector resolved.
            string ownerEffectId = ResolveSegmentOwnerEffectId(resolvedEffectId, familyStack);
            // Stamped after the layers are cloned, so these keys go on the segment params and
            // never on the layer copies.
            StampFamilyStackParams(effectParams, familyStack, selection, ownerEffectId);
            // Every created segment reports its stack to the plan summary. The append skips
            // repeats.
            AppendFamilyStackSummary(plan, phase, familyStack);

            // The caller's dictionary is stored as it is, with the stamped keys added, so sharing
            // one dictionary between two segments would share these values too.
            return new VideoStoryEffectSegment
            {
                Role = VideoStoryEffectRole.Motion,
                Phase = phase,
                Ownership = VideoStoryEffectOwnership.MotionDefault,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = ownerEffectId,
                FadeOutSeconds = 0,
                PrimaryPhaseKey = primaryPhaseKey,
                SecondaryPhaseKey = null,
                EffectParams = effectParams,
                EffectLayers = stackedLayers
            };
        }

        private static string ResolveSegmentOwnerEffectId(
            string resolvedEffectId,
            StoryEffectFamilyStack familyStack)
        {
            // Falls back to the resolved id when the stack reports no layers, either by its flag
            // or by an empty or null list.
            if (familyStack == null || familyStack.HasLayers == false || familyStack.Layers == null || familyStack.Layers.Count == 0)
                return resolvedEffectId;

            // OrderedLayers is preferred. The raw Layers list is used only when the ordered view
            // is empty.
            VideoStoryEffectLayer primaryLayer = familyStack.OrderedLayers.Count > 0
                ? familyStack.OrderedLayers[0]
                : familyStack.Layers[0];

            if (primaryLayer == null || string.IsNullOrWhiteSpace(primaryLayer.EffectId))
                return resolvedEffectId;

            return primaryLayer.EffectId;
        }

        private static List<VideoStoryEffectLayer> CloneFamilyStackLayers(StoryEffectFamilyStack familyStack)
        {
            var cloned = new List<VideoStoryEffectLayer>();
            if (familyStack == null || familyStack.HasLayers == false)
                return cloned;

            foreach (VideoStoryEffectLayer layer in familyStack.OrderedLayers)
            {
                if (layer == null)
                    continue;

                // Each layer's Clone result is stored rather than the stack's own layer object.
                // Null layers are skipped, so the result can be shorter than the stack.
                cloned.Add(layer.Clone());
            }

            return cloned;
        }

        private static void StampFamilyStackParams(
            Dictionary<string, double> effectParams,
            StoryEffectFamilyStack familyStack,
            BaseMotionSelection selection,
            string segmentOwnerEffectId)
        {
            if (effectParams == null || familyStack == null)
                return;

            // Families are stored as doubles, matching ReadFamily, which rounds them back to the
            // enum.
            effectParams["familyStackActive"] = familyStack.HasLayers ? 1.0 : 0.0;
            effectParams["familyStackPrimaryBasisFamily"] = (double)familyStack.Family;
            effectParams["familyStackLegacyOwnerFamily"] = (double)familyStack.LegacyOwnerFamily;
            // Counts raw list entries, null entries included, so it can differ from the number of
            // cloned layers.
            effectParams["familyStackLayerCount"] = familyStack.Layers?.Count ?? 0;
            effectParams["familyStackConfidence"] = selection?.Confidence ?? 0.0;
            // A stack with family None is recorded as a fallback.
            effectParams["familyStackUsedFallback"] = familyStack.Family == BaseMotionFamily.None ? 1.0 : 0.0;
            effectParams["familyStackTimingWave"] = 5.0;
            effectParams["familyStackContractVersion"] = 2.0;
            // 1 when the stack's primary layer replaced the selector's effect as the segment
            // owner.
            effectParams["familyStackOwnerPromoted"] = string.Equals(
                segmentOwnerEffectId,
                selection?.EffectId,
                StringComparison.OrdinalIgnoreCase)
                ? 0.0
                : 1.0;

            if (familyStack.Layers != null && familyStack.Layers.Count > 0)
            {
                // Only the first raw layer's params are copied, and that layer may not be the
                // ordered primary used for the owner id. Missing keys read as 0, except the
                // contract version, which reads as 1.
                Dictionary<string, double> firstLayerParams = familyStack.Layers[0]?.EffectParams;
                if (firstLayerParams != null)
                {
                    effectParams["familyStackCoverageNormalized"] = Read(firstLayerParams, "layerSegmentCoverageNormalized", 0.0);
                    effectParams["familyStackTailUrgencyNormalized"] = Read(firstLayerParams, "layerTailUrgencyNormalized", 0.0);
                    effectParams["familyStackSegmentEndNormalized"] = Read(firstLayerParams, "layerSegmentEndNormalized", 0.0);
                    effectParams["familyStackSegmentDurationSeconds"] = Read(firstLayerParams, "layerSegmentDurationSeconds", 0.0);
                    effectParams["familyStackPrimaryBlendMode"] = Read(firstLayerParams, "shaderBlendMode", 0.0);
                    effectParams["familyStackPrimaryContractVersion"] = Read(firstLayerParams, "shaderContractVersion", 1.0);
                }
            }
        }

        /// <summary>
        /// Rebuilds a selection from stamped params for the stack factory. Missing keys read as 0
        /// or None, and missing params count as a fallback.
        /// </summary>
        private static BaseMotionSelection RehydrateBaseMotionSelection(
            Dictionary<string, double>? effectParams,
            VideoStoryScenePhase phase,
            string resolvedEffectId)
        {
            if (effectParams == null)
            {
                return new BaseMotionSelection
                {
                    EffectId = resolvedEffectId,
                    PrimaryLegacyFamily = BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(BaseMotionFamily.Depth, phase),
                    SecondaryLegacyFamily = BaseMotionFamily.None,
                    Confidence = 0.0,
                    IsFallbackToExisting = true,
                    Reason = "Wave04MissingMotionParams"
                };
            }

            // The basis keys fill PrimaryFamily and SecondaryFamily, and the family keys fill the
            // legacy fields. ResolveMotionEffectIdFromParams reads baseMotionPrimaryFamily, the
            // legacy one.
            BaseMotionFamily primaryBasis = ReadFamily(effectParams, "baseMotionPrimaryBasisFamily");
            BaseMotionFamily secondaryBasis = ReadFamily(effectParams, "baseMotionSecondaryBasisFamily");
            BaseMotionFamily primaryLegacy = ReadFamily(effectParams, "baseMotionPrimaryFamily");
            BaseMotionFamily secondaryLegacy = ReadFamily(effectParams, "baseMotionSecondaryFamily");

            // Intensity defaults to 1 when its key is missing. Each boolean flag is read with the
            // same 0.5 threshold used elsewhere.
            return new BaseMotionSelection
            {
                PrimaryFamily = primaryBasis,
                SecondaryFamily = secondaryBasis,
                PrimaryLegacyFamily = primaryLegacy,
                SecondaryLegacyFamily = secondaryLegacy,
                EffectId = resolvedEffectId,
                Intensity = Read(effectParams, "intensity", 1.0),
                DepthFit = Read(effectParams, "baseMotionLegacyDepthFit", 0.0),
                PressureFit = Read(effectParams, "baseMotionLegacyPressureFit", 0.0),
                FocusFit = Read(effectParams, "baseMotionLegacyFocusFit", 0.0),
                FireHeatFit = Read(effectParams, "baseMotionFireHeatFit", 0.0),
                ArcaneForceFit = Read(effectParams, "baseMotionArcaneForceFit", 0.0),
                ShadowPresenceFit = Read(effectParams, "baseMotionShadowPresenceFit", 0.0),
                ReflectionSurfaceFit = Read(effectParams, "baseMotionReflectionSurfaceFit", 0.0),
                DustBattlefieldFit = Read(effectParams, "baseMotionDustBattlefieldFit", 0.0),
                CreatureCorruptionFit = Read(effectParams, "baseMotionCreatureCorruptionFit", 0.0),
                SacredCosmicFit = Read(effectParams, "baseMotionSacredCosmicFit", 0.0),
                TechWakeFit = Read(effectParams, "baseMotionTechWakeFit", 0.0),
                WinnerScore = Read(effectParams, "baseMotionWinnerScore", 0.0),
                RunnerUpScore = Read(effectParams, "baseMotionRunnerUpScore", 0.0),
                WinnerDelta = Read(effectParams, "baseMotionWinnerDelta", 0.0),
                Confidence = Read(effectParams, "baseMotionSelectorConfidence", 0.0),
                UsedHookBias = Read(effectParams, "baseMotionUsedHookBias", 0.0) >= 0.5,
                UsedGmadBias = Read(effectParams, "baseMotionUsedGmadBias", 0.0) >= 0.5,
                UsedCreatorBias = Read(effectParams, "baseMotionUsedCreatorBias", 0.0) >= 0.5,
                IsFallbackToExisting = Read(effectParams, "baseMotionSelectorFallback", 0.0) >= 0.5,
                IsOwnerSuppressed = Read(effectParams, "baseMotionOwnerSuppressed", 0.0) >= 0.5,
                Reason = $"Wave04Rehydrated:{phase}",
                BasisTelemetry = string.Empty,
                SignalSummary = string.Empty
            };
        }

        private static BaseMotionFamily ReadFamily(Dictionary<string, double>? effectParams, string key)
        {
            if (effectParams == null || !effectParams.TryGetValue(key, out double raw))
                return BaseMotionFamily.None;

            // Example: 3.0 and 2.6 both give family 3. Any rounded number is cast to the enum,
            // whether or not a member is defined for it.
            return (BaseMotionFamily)(int)Math.Round(raw);
        }

        private static double Read(Dictionary<string, double>? effectParams, string key, double fallback)
        {
            if (effectParams == null)
                return fallback;

            // Missing keys return the caller's fallback value unchanged.
            return effectParams.TryGetValue(key, out double value) ? value : fallback;
        }

        /// <summary>
        /// Three or more images: A motion, a transition into B, then for each middle image an
        /// escalating slot with up to three accent stages, a transition into C, a C reveal and the
        /// payoff. Locked hook plans never reach this method.
        /// </summary>
        private static void BuildSequenceScalePlan(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            double total,
            int nodeCount,
            int renderSeed)
        {
            // With fewer than three nodes nothing is added. Build only calls this with three or
            // more.
            if (plan == null || story == null || nodeCount < 3)
                return;

            HookPlan authorityPlan = ResolveAuthorityHookPlan(story);
            if (authorityPlan?.HookAuthorityLocked == true)
            {
                if (authorityPlan.HookExecutionPlan == null)
                {
                    throw new InvalidOperationException(
                        "[VS_HOOK_EXECUTION_REQUIRED] " +
                        "BuildSequenceScalePlan is not allowed to synthesize authority-locked structure without HookExecutionPlan.");
                }

                throw new InvalidOperationException(
                    "[VS_HOOK_EXECUTION_ONLY] " +
                    "BuildSequenceScalePlan is a compatibility path only. " +
                    "Authority-locked plans must be compiled from HookExecutionPlanCompiler.");
            }

            // The plan is null or unlocked here, but an unlocked plan can still give narrative
            // windows and a sequence family.
            HookNarrativeWindows narrativeWindows = authorityPlan?.NarrativeWindows;
            // Either the narrative windows' flag or an "ocean" substring in the sequence family,
            // matched in any case, switches on the longer hook accent.
            bool oceanThreatTheme = narrativeWindows?.OceanThreatTheme == true
                || (string.IsNullOrWhiteSpace(authorityPlan?.SequenceFamily) == false
                    && authorityPlan.SequenceFamily.Contains("ocean", StringComparison.OrdinalIgnoreCase));
            // acc1Fade is used later only as the payoff's fade when beat 3 has none.
            double acc1Fade = story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds;
            double trans1Fade = story.Beat1TransitionFadeOutSec > 0 ? story.Beat1TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds;
            double trans2Fade = story.Beat2TransitionFadeOutSec > 0 ? story.Beat2TransitionFadeOutSec : VideoStoryEffectDefaults.DefaultTransitionFadeSeconds;

            double beat1 = plan.Beat1Seconds;
            // Missing beats default to 33% of the timeline for beat 2 and to a count-based
            // fraction for beat 3.
            double beat2 = plan.Beat2Seconds ?? Clamp(total * 0.33, 0, total);
            // Beat 3's fallback is computed after beat 2's, so it can keep its distance from beat
            // 2.
            double beat3 = plan.Beat3Seconds ?? ResolveSequenceScaleFallbackBeat3(total, nodeCount, beat2);

            // The hook accent lasts 6% of the timeline, held between 1.45 and 2.05 s; ocean themes
            // use 8.5%, held between 2.05 and 2.8 s. Example: a 30 s timeline gives 1.8 s.
            double accent1End = oceanThreatTheme
                ? Clamp(total * 0.085, 2.05, 2.8)
                : Clamp(total * 0.06, 1.45, 2.05);
            // Narrative windows can push the hook end later, up to 1.6 s before beat 2, but never
            // earlier than the computed default.
            if (narrativeWindows != null)
                accent1End = Clamp(narrativeWindows.HookImpactEnd, accent1End, Math.Max(accent1End, beat2 - 1.6));

            // The first transition ends at least 1.1 s before beat 2, so scene B always has room.
            double transition1Start = Clamp(Math.Max(beat1 + VideoStoryEffectDefaults.BeatStartOffsetSeconds, accent1End), 0, Math.Max(0, beat2 - 1.1));
            // The transition is at least 1.2 s long, and an unset duration uses 1.42 s here rather
            // than the shared default. Example: a start of 2.0 with no duration gives an end of
            // 3.42.
            double transition1End = transition1Start + Math.Max(1.2, story.Beat1TransitionDurationSec > 0.001 ? story.Beat1TransitionDurationSec : 1.42);
            // Kept at least 0.55 s long and ends 0.3 s before beat 2 whenever beat 2 leaves room.
            transition1End = Clamp(
                narrativeWindows != null
                    ? Math.Max(transition1End, Math.Min(narrativeWindows.Transition1End, beat2 - 0.4))
                    : transition1End,
                transition1Start + 0.55,
                Math.Max(transition1Start + 0.55, beat2 - 0.3));

            // A duration of 0.001 s or less counts as unset and takes the shared default.
            double transition2Duration = story.Beat2TransitionDurationSec > 0.001 ? story.Beat2TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds;
            // The second transition starts 1.1 s after the first ends at the earliest, even when
            // beat 3 would pull it earlier.
            double transition2Start = Clamp(beat3 - Math.Max(0.1, transition2Duration), transition1End + 1.1, Math.Max(transition1End + 1.1, beat3 - Math.Max(0.1, transition2Duration)));
            // Narrative windows replace the computed start but stay within the same bounds.
            // Example: beat 3 at 23.4 and a 1.65 s duration give 21.75, as long as the first
            // transition ended before 20.65.
            if (narrativeWindows != null)
                transition2Start = Clamp(narrativeWindows.Transition2Start, transition1End + 1.1, Math.Max(transition1End + 1.1, beat3 - Math.Max(0.1, transition2Duration)));

            // No next beat is passed, so the second transition is capped only against the end of
            // the timeline.
            double transition2End = ResolveTransitionEnd(
                transition2Start,
                null,
                story.Beat2TransitionDurationSec,
                trans2Fade,
                total);

            // The payoff starts at the narrative windows' payoff time when present, otherwise just
            // after beat 3, and never before the second transition ends.
            double payoffReveal = Math.Max(transition2End, Clamp(narrativeWindows?.PayoffStart ?? (beat3 + VideoStoryEffectDefaults.BeatStartOffsetSeconds), 0, total));

            // This layout puts only motion before the first transition. No beat 1 reveal is placed
            // in scene A.
            AddMotionSegment(
                plan,
                VideoStoryScenePhase.SceneA,
                0,
                transition1Start,
                "Node:0",
                BuildMotionParams(story, renderSeed, VideoStoryScenePhase.SceneA));

            // Uses the same seed constant as the two-image layout's first transition, so for the
            // same card and fade both layouts give this transition identical params.
            AddTransitionRevealSegment(
                plan,
                VideoStoryScenePhase.RevealToB,
                transition1Start,
                transition1End,
                ResolveImageStoryTransitionEffect(
                    story.Beat1TransitionEffectId,
                    story.Beat1EffectId,
                    "VS|Transition.CineThreeStageGate"),
                trans1Fade,
                "Node:0",
                "Node:1",
                BuildTransitionParams(
                    story,
                    story.DirectorReveal,
                    renderSeed ^ 18783531,
                    trans1Fade,
                    story.Beat1TransitionIntensity > 0.001 ? story.Beat1TransitionIntensity : 1.0));

            // One slot per middle image. Example: 5 nodes and a 12 s scene B give 3 slots of 4 s
            // each; the last slot absorbs rounding.
            int escalationSlots = Math.Max(1, nodeCount - 2);
            double sceneBStart = transition1End;
            // Scene B is at least 0.1 s long, so every slot gets a positive length even when the
            // two transitions crowd together.
            double sceneBEnd = Math.Max(sceneBStart + 0.1, transition2Start);
            double slotDuration = Math.Max(0.1, (sceneBEnd - sceneBStart) / escalationSlots);

            for (int i = 0; i < escalationSlots; i++)
            {
                int nodeIndex = 1 + i;
                double slotStart = sceneBStart + (i * slotDuration);
                // The last slot ends exactly at scene B's end, while earlier slots are capped
                // there too.
                double slotEnd = i == escalationSlots - 1
                    ? sceneBEnd
                    : Math.Min(sceneBEnd, slotStart + slotDuration);
                // At least 0.1 s, so the percentage-based lengths below never go to zero or below.
                double localDuration = Math.Max(0.1, slotEnd - slotStart);

                // Only the first slot follows beat 2. Its accent lasts between 0.4 s and 24% of
                // the slot, with at least 0.65 s allowed.
                double accentEnd = i == 0 && plan.Beat2Seconds is not null
                    ? Clamp(
                        ResolveEnd(slotStart, plan.Beat2Seconds, story.Beat1EffectDurationSeconds, story.Beat1FadeOutSeconds, total),
                        slotStart + 0.4,
                        slotStart + Math.Max(0.65, localDuration * 0.24))
                    : Clamp(slotStart + Math.Max(0.4, localDuration * 0.14), slotStart + 0.4, slotEnd);

                // Stage anchors stay ordered: stage 2 comes at least 0.4 s after the accent and
                // stage 3 at least 0.6 s after stage 2. In short slots the upper clamp can still
                // cut these gaps.
                double stage2Anchor = i == 0 && narrativeWindows != null
                    ? Clamp(narrativeWindows.MidEscalation1Start, accentEnd + 0.4, slotEnd - 0.8)
                    : Clamp(slotStart + (localDuration * 0.42), accentEnd + 0.4, slotEnd - 0.8);
                double stage3Anchor = i == 0 && narrativeWindows != null
                    ? Clamp(narrativeWindows.MidEscalation2Start, stage2Anchor + 0.6, slotEnd - 0.45)
                    : Clamp(slotStart + (localDuration * 0.7), stage2Anchor + 0.6, slotEnd - 0.45);

                // The reveals in every slot use beat 1's effect and fade, whatever the node index.
                if (accentEnd > slotStart + 0.1)
                {
                    // The seed constant is offset by the node index, so each slot's first reveal
                    // gets its own params.
                    AddRevealSegment(
                        plan,
                        VideoStoryEffectRole.Reveal,
                        VideoStoryScenePhase.SceneB,
                        VideoStoryEffectOwnership.BeatAssigned,
                        slotStart,
                        accentEnd,
                        ResolveImageStoryAccentEffect(story, story.Beat1EffectId, "VS|Motion.CineAnchorFlow"),
                        story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                        $"Node:{nodeIndex}",
                        null,
                        protectTransition: false,
                        effectParams: BuildScaledAccentParams(
                            story,
                            story.DirectorReveal,
                            renderSeed ^ (54168657 + nodeIndex),
                            story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                            intensityScale: 1.0,
                            pulseScale: 1.0,
                            lifeScale: 1.0));
                }

                // The motion window from the accent end to stage 2 is added before the stage 2
                // check, so it exists even when stage 2 is skipped.
                AddEscalationMotionWindows(plan, story, renderSeed, nodeIndex, accentEnd, stage2Anchor, stage3Anchor, slotEnd);

                // Stage 2 needs more than 0.5 s of slot left after its anchor.
                if (stage2Anchor < slotEnd - 0.5)
                {
                    // Stage 2 lasts 8% of the slot, held between 0.4 and 0.8 s, and is cut at the
                    // slot end. Example: a 4 s slot gives 0.32 s, raised to 0.4 s; a 12 s slot
                    // gives 0.96 s, cut to 0.8 s.
                    double stage2End = Math.Min(slotEnd, stage2Anchor + Math.Max(0.4, Math.Min(0.8, localDuration * 0.08)));
                    // Stage 2 scales intensity by 1.12, pulse by 1.18 and life by 1.10 over the
                    // slot's first reveal.
                    AddRevealSegment(
                        plan,
                        VideoStoryEffectRole.Reveal,
                        VideoStoryScenePhase.SceneB,
                        VideoStoryEffectOwnership.BeatAssigned,
                        stage2Anchor,
                        stage2End,
                        ResolveImageStoryAccentEffect(story, story.Beat1EffectId, "VS|Motion.CineAnchorFlow"),
                        story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                        $"Node:{nodeIndex}",
                        null,
                        protectTransition: false,
                        effectParams: BuildScaledAccentParams(
                            story,
                            story.DirectorReveal,
                            renderSeed ^ (76267797 + nodeIndex),
                            story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                            intensityScale: 1.12,
                            pulseScale: 1.18,
                            lifeScale: 1.10));

                    if (stage3Anchor > stage2End + 0.1)
                    {
                        // Since + binds tighter than ^, the seed is renderSeed XOR (nodeIndex ×
                        // 983 + 2); node 1 gives renderSeed XOR 985.
                        AddMotionSegment(
                            plan,
                            VideoStoryScenePhase.SceneB,
                            stage2End,
                            stage3Anchor,
                            $"Node:{nodeIndex}",
                            BuildEscalatedMotionParams(
                                story,
                                renderSeed ^ (nodeIndex * 983) + 2,
                                VideoStoryScenePhase.SceneB,
                                strengthScale: 1.12,
                                speedScale: 1.1,
                                lifeScale: 1.14,
                                pulseScale: 1.1));
                    }
                }

                // Stage 3 is checked on its own and needs more than 0.3 s left, so it can appear
                // even when stage 2 was skipped.
                if (stage3Anchor < slotEnd - 0.3)
                {
                    // Stage 3 lasts 7% of the slot, held between 0.32 and 0.72 s, and is cut at
                    // the slot end.
                    double stage3End = Math.Min(slotEnd, stage3Anchor + Math.Max(0.32, Math.Min(0.72, localDuration * 0.07)));
                    AddRevealSegment(
                        plan,
                        VideoStoryEffectRole.Reveal,
                        VideoStoryScenePhase.SceneB,
                        VideoStoryEffectOwnership.BeatAssigned,
                        stage3Anchor,
                        stage3End,
                        ResolveImageStoryAccentEffect(story, story.Beat1EffectId, "VS|Motion.CineAnchorFlow"),
                        story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                        $"Node:{nodeIndex}",
                        null,
                        protectTransition: false,
                        effectParams: BuildScaledAccentParams(
                            story,
                            story.DirectorReveal,
                            renderSeed ^ (93045045 + nodeIndex),
                            story.Beat1FadeOutSeconds > 0 ? story.Beat1FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                            intensityScale: 1.24,
                            pulseScale: 1.3,
                            lifeScale: 1.18));

                    // The tail motion after stage 3 uses the strongest scales in the slot, with
                    // strength at 1.2 and speed at 1.18.
                    if (slotEnd > stage3End + 0.1)
                    {
                        AddMotionSegment(
                            plan,
                            VideoStoryScenePhase.SceneB,
                            stage3End,
                            slotEnd,
                            $"Node:{nodeIndex}",
                            BuildEscalatedMotionParams(
                                story,
                                renderSeed ^ (nodeIndex * 983) + 3,
                                VideoStoryScenePhase.SceneB,
                                strengthScale: 1.2,
                                speedScale: 1.18,
                                lifeScale: 1.18,
                                pulseScale: 1.14));
                    }
                }
            }

            // The phase keys point from the last middle node to the final node. Example: 5 nodes
            // give Node:3 to Node:4.
            AddTransitionRevealSegment(
                plan,
                VideoStoryScenePhase.RevealToC,
                transition2Start,
                transition2End,
                ResolveImageStoryTransitionEffect(
                    story.Beat2TransitionEffectId,
                    story.Beat2EffectId,
                    "VS|Transition.CineThreeStageGate"),
                trans2Fade,
                $"Node:{Math.Max(1, nodeCount - 2)}",
                $"Node:{nodeCount - 1}",
                BuildTransitionParams(
                    story,
                    story.DirectorPayoff,
                    renderSeed ^ 37332721,
                    trans2Fade,
                    story.Beat2TransitionIntensity > 0.001 ? story.Beat2TransitionIntensity : 1.0));

            // The scene C reveal uses beat 2's duration and fade. It runs toward beat 3 when that
            // beat was set on the card, and toward the end of the timeline otherwise.
            double payoffClose = ResolveEnd(
                transition2End,
                plan.Beat3Seconds,
                story.Beat2EffectDurationSeconds,
                story.Beat2FadeOutSeconds,
                total);
            if (payoffClose > transition2End + 0.1)
            {
                AddRevealSegment(
                    plan,
                    VideoStoryEffectRole.Reveal,
                    VideoStoryScenePhase.SceneC,
                    VideoStoryEffectOwnership.BeatAssigned,
                    transition2End,
                    payoffClose,
                    ResolveImageStoryAccentEffect(story, story.Beat2EffectId, "VS|Motion.CineAnchorFlow"),
                    story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds,
                    $"Node:{nodeCount - 1}",
                    null,
                    protectTransition: false,
                    effectParams: BuildAccentParams(
                        story,
                        story.DirectorPayoff,
                        renderSeed ^ 71769031,
                        story.Beat2FadeOutSeconds > 0 ? story.Beat2FadeOutSeconds : VideoStoryEffectDefaults.DefaultRevealFadeSeconds));
            }

            double payoffClose2 = Math.Max(transition2End, payoffClose);
            // Motion fills the gap between the C reveal and the payoff, whose start may come from
            // the narrative windows.
            if (payoffReveal > payoffClose2 + 0.1)
            {
                // Seeded with its own constant, so this gap motion does not share params with the
                // scene A motion.
                AddMotionSegment(
                    plan,
                    VideoStoryScenePhase.SceneC,
                    payoffClose2,
                    payoffReveal,
                    $"Node:{nodeCount - 1}",
                    BuildMotionParams(story, renderSeed ^ 5423903, VideoStoryScenePhase.SceneC));
            }

            // When beat 3 has no fade, the payoff falls back to beat 1's fade rather than the
            // shared default.
            double accent3Fade = story.Beat3FadeOutSeconds > 0 ? story.Beat3FadeOutSeconds : acc1Fade;
            double accent3End = ResolveEnd(
                payoffReveal,
                null,
                story.Beat3EffectDurationSeconds,
                story.Beat3FadeOutSeconds,
                total);
            string accent3EffectId = NormalizeEffectId(
                story.Beat3EffectId,
                "VS|Motion.CinePayoffLock",
                requireTransition: false);

            // Unlike the two-image layout, the payoff here goes through AddRevealSegment, so it is
            // dropped when it is 0.1 s or shorter.
            AddRevealSegment(
                plan,
                VideoStoryEffectRole.PayoffAccent,
                VideoStoryScenePhase.Payoff,
                VideoStoryEffectOwnership.PayoffAccent,
                payoffReveal,
                accent3End,
                accent3EffectId,
                accent3Fade,
                $"Node:{nodeCount - 1}",
                null,
                protectTransition: false,
                effectParams: BuildPayoffAccentParams(
                    story,
                    story.DirectorPayoff,
                    renderSeed ^ 119156109,
                    accent3Fade,
                    accent3EffectId));
        }

        /// <summary>
        /// Beat 3 is placed at (n-1)/n of the timeline, held between 62% and 78%, and kept at least
        /// 1.2 s or 12% after beat 2. Example: 5 nodes over 30 s give 0.78 × 30 = 23.4 s.
        /// </summary>
        private static double ResolveSequenceScaleFallbackBeat3(double total, int nodeCount, double beat2)
        {
            double length = Math.Max(0.001, total);
            // Fewer than three nodes are treated as three.
            int count = Math.Max(3, nodeCount);
            // Example: 3 nodes give 0.667 and 4 give 0.75; 5 or more are held at 0.78.
            double fraction = Clamp((count - 1) / (double)count, 0.62, 0.78);
            double rawBeat3 = length * fraction;
            double minBeat3 = beat2 + Math.Max(1.2, length * 0.12);
            // The upper bound leaves at least 2.2 s or 12% at the end, but it never goes below the
            // lower bound. Example: 30 s with beat 2 at 9.9 gives the range [13.5, 26.4].
            double maxBeat3 = Math.Max(minBeat3, length - Math.Max(2.2, length * 0.12));

            // When the bounds meet, the distance from beat 2 wins over the end margin.
            return Clamp(rawBeat3, minBeat3, maxBeat3);
        }

        private static void AddEscalationMotionWindows(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            int renderSeed,
            int nodeIndex,
            double accent1End,
            double stage2Anchor,
            double stage3Anchor,
            double slotEnd)
        {
            // The first escalation window is unscaled, so its params match BuildMotionParams apart
            // from the seed, renderSeed XOR (nodeIndex × 983 + 1).
            if (stage2Anchor > accent1End + 0.1)
            {
                AddMotionSegment(
                    plan,
                    VideoStoryScenePhase.SceneB,
                    accent1End,
                    stage2Anchor,
                    $"Node:{nodeIndex}",
                    BuildEscalatedMotionParams(
                        story,
                        renderSeed ^ (nodeIndex * 983) + 1,
                        VideoStoryScenePhase.SceneB,
                        strengthScale: 1.0,
                        speedScale: 1.0,
                        lifeScale: 1.0,
                        pulseScale: 1.0));
            }
        }

        private static Dictionary<string, double> BuildEscalatedMotionParams(
            VideoStoryCardData story,
            int continuitySeed,
            VideoStoryScenePhase phase,
            double strengthScale,
            double speedScale,
            double lifeScale,
            double pulseScale)
        {
            Dictionary<string, double> parameters = BuildMotionParams(story, continuitySeed, phase);
            // Each value is scaled and then clamped. Example: strength 2 at scale 1.2 gives 2.4. A
            // drift above 1 is cut to 1 even at scale 1.
            ScaleParameter(parameters, "strength", strengthScale, 0.28, 4.0);
            ScaleParameter(parameters, "speed", speedScale, 0.05, 2.8);
            ScaleParameter(parameters, "lifeAmount", lifeScale, 0.0, 3.0);
            ScaleParameter(parameters, "particleAmount", lifeScale, 0.0, 3.0);
            ScaleParameter(parameters, "lightPulseAmount", pulseScale, 0.0, 3.0);
            ScaleParameter(parameters, "shadowAmount", pulseScale, 0.0, 3.0);
            ScaleParameter(parameters, "sourceDrift", speedScale, 0.0, 1.0);
            ScaleParameter(parameters, "destDrift", speedScale, 0.0, 1.0);
            ScaleParameter(parameters, "intensity", strengthScale, 0.3, 3.0);
            return parameters;
        }

        private static Dictionary<string, double> BuildScaledAccentParams(
            VideoStoryCardData story,
            VideoStoryDirectorSectionSettings section,
            int seed,
            double fadeOutSec,
            double intensityScale,
            double pulseScale,
            double lifeScale)
        {
            Dictionary<string, double> parameters = BuildAccentParams(story, section, seed, fadeOutSec);
            // Intensity has a floor of 0.1 after scaling. The life and pulse amounts are capped at
            // 3.
            ScaleParameter(parameters, "intensity", intensityScale, 0.1, 3.0);
            ScaleParameter(parameters, "lightPulseAmount", pulseScale, 0.0, 3.0);
            ScaleParameter(parameters, "particleAmount", lifeScale, 0.0, 3.0);
            ScaleParameter(parameters, "shadowAmount", pulseScale, 0.0, 3.0);
            ScaleParameter(parameters, "lifeAmount", lifeScale, 0.0, 3.0);
            return parameters;
        }

        /// <summary>
        /// Only existing keys are scaled; the result is clamped to the given range.
        /// </summary>
        private static void ScaleParameter(
            Dictionary<string, double>? parameters,
            string key,
            double factor,
            double min,
            double max)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(key))
                return;

            if (!parameters.TryGetValue(key, out double current))
                return;

            // A NaN or infinite product falls to min through Clamp.
            parameters[key] = Clamp(current * factor, min, max);
        }
        /// <summary>
        /// Motion params for one phase. Later phases drift their anchor toward the secondary anchor
        /// unless inheritance and carry hold it back. Scene A never drifts.
        /// </summary>
        internal static Dictionary<string, double> BuildMotionParams(
            VideoStoryCardData story,
            int continuitySeed,
            VideoStoryScenePhase phase,
            BaseMotionSelection? selectionOverride = null)
        {
            // A null card still yields a full dictionary built from default motion and micro-life
            // settings.
            VideoStoryDirectorMotionSettings motion = story?.DirectorMotion ?? new VideoStoryDirectorMotionSettings();
            VideoStoryMicroLifeSettings life = story?.MicroLife ?? VideoStoryMicroLifeSettings.CreateDefaults();

            double blend = ResolvePhaseBlend(phase);
            double carry = ResolvePhaseCarry(life, phase);
            double inherit = Clamp(life.AnchorInheritance, 0.0, 1.0);
            // The transition boost is capped at 0.75, so the speed and strength multipliers below
            // stay bounded.
            double transitionBoost = Clamp(life.TransitionMotionBoost, 0.0, 0.75);
            int lifeProfile = ResolvePhaseLifeProfile(life, phase);
            double lifeAmount = life.Enabled
                ? ResolvePhaseLifeAmount(life, phase)
                : 0.0;
            // Scene A uses the persistent amount. Later phases move toward the phase amount by
            // max(0.2, 1 − carry × 0.72). Example: carry 1 gives 0.28, so persistent 0.5 and a
            // phase amount of 0.725 give 0.563.
            double lifePersistence = life.Enabled
                ? (phase == VideoStoryScenePhase.SceneA
                    ? Math.Max(0.0, life.PersistentAmount)
                    : Lerp(
                        Math.Max(0.0, life.PersistentAmount),
                        Math.Max(0.0, lifeAmount),
                        Math.Max(0.2, 1.0 - (carry * 0.72))))
                : 0.0;
            // Example: a SceneB blend of 0.42 with inheritance 0.5 and carry 1 gives a follow of
            // 0.21.
            double phaseFollow = phase == VideoStoryScenePhase.SceneA
                ? 0.0
                : Clamp(blend * (1.0 - (inherit * carry)), 0.0, 1.0);

            // Example: anchor 0.5, secondary 0.7 and a follow of 0.21 give 0.542.
            double phaseAnchorX = Lerp(motion.AnchorX, life.SecondaryAnchorX, phaseFollow);
            double phaseAnchorY = Lerp(motion.AnchorY, life.SecondaryAnchorY, phaseFollow);
            // The target radius is the larger of the two, so the phase radius never shrinks below
            // the director radius, which is floored at 0.1.
            double phaseAnchorRadius = Lerp(
                Math.Max(0.1, motion.AnchorRadius),
                Math.Max(Math.Max(0.1, motion.AnchorRadius), Math.Max(0.08, life.SecondaryAnchorRadius)),
                phaseFollow * 0.85);

            // Phase intensity sets how much of the transition boost goes into strength: 0.1 in
            // scene A, 0.26 around scene B and 0.34 late.
            double phaseIntensity = phase == VideoStoryScenePhase.SceneA
                ? 0.1
                : phase == VideoStoryScenePhase.SceneB || phase == VideoStoryScenePhase.RevealToB
                    ? 0.26
                    : 0.34;
            // Example: strength 2, boost 0.5 in scene B give 2 × (1 + 0.13) = 2.26, with a floor
            // of 0.25.
            double phaseStrength = Math.Max(
                0.25,
                motion.Strength * (1.0 + (transitionBoost * phaseIntensity)));

            double phaseSpeed = Math.Max(
                0.05,
                motion.Speed * (1.0 + (transitionBoost * (phase == VideoStoryScenePhase.SceneA ? 0.06 : 0.18))));

            // Particle, light and shadow amounts start at a reduced share of the life value and
            // move toward the full value by the phase blend, so scene A gets only that share.
            double phaseParticleAmount = life.Enabled
                ? Lerp(Math.Max(0.0, life.ParticleAmount * 0.42), Math.Max(0.0, life.ParticleAmount), blend)
                : 0.0;
            double phaseLightAmount = life.Enabled
                ? Lerp(Math.Max(0.0, life.LightingPulseAmount * 0.58), Math.Max(0.0, life.LightingPulseAmount), blend)
                : 0.0;
            double phaseShadowAmount = life.Enabled
                ? Lerp(Math.Max(0.0, life.ShadowBreathAmount * 0.6), Math.Max(0.0, life.ShadowBreathAmount), blend)
                : 0.0;
            // Source drift moves toward a mix of source and destination drift, while destination
            // drift moves 0.18 further along its own blend.
            double phaseSourceDrift = life.Enabled
                ? Lerp(Math.Max(0.0, life.SourceDriftAmount), Math.Max(0.0, life.SourceDriftAmount * 0.65 + life.DestinationDriftAmount * 0.35), blend)
                : 0.0;
            double phaseDestDrift = life.Enabled
                ? Lerp(Math.Max(0.0, life.SourceDriftAmount * 0.35), Math.Max(0.0, life.DestinationDriftAmount), Math.Min(1.0, blend + 0.18))
                : 0.0;

            // Centers are clamped into [0.05, 0.95] and the radius into [0.1, 0.45]. fadeOutSec 0
            // and intensity 1 are fixed starting values.
            var parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["seed"] = continuitySeed,
                ["strength"] = phaseStrength,
                ["noiseScale"] = Math.Max(0.5, motion.NoiseScale),
                ["speed"] = phaseSpeed,
                ["centerX"] = Clamp(phaseAnchorX, 0.05, 0.95),
                ["centerY"] = Clamp(phaseAnchorY, 0.05, 0.95),
                ["radius"] = Clamp(phaseAnchorRadius, 0.1, 0.45),
                ["fadeOutSec"] = 0,
                ["intensity"] = 1.0,
                ["lifeProfile"] = lifeProfile
            };

            // Life amount is zero when micro life is disabled, and otherwise non-negative.
            parameters["lifeAmount"] = life.Enabled ? Math.Max(0.0, lifePersistence) : 0.0;
            // The secondary anchor is pulled back toward the director anchor by carry × 18%, or
            // 14% for the radius.
            parameters["secondaryX"] = Clamp(Lerp(life.SecondaryAnchorX, motion.AnchorX, carry * 0.18), 0.05, 0.95);
            parameters["secondaryY"] = Clamp(Lerp(life.SecondaryAnchorY, motion.AnchorY, carry * 0.18), 0.05, 0.95);
            parameters["secondaryRadius"] = Clamp(Lerp(life.SecondaryAnchorRadius, motion.AnchorRadius, carry * 0.14), 0.08, 0.38);
            parameters["particleAmount"] = phaseParticleAmount;
            parameters["lightPulseAmount"] = phaseLightAmount;
            parameters["shadowAmount"] = phaseShadowAmount;
            parameters["sourceDrift"] = phaseSourceDrift;
            parameters["destDrift"] = phaseDestDrift;

            // Uses the same effect source as Build, so each phase's selection starts from the same
            // base effect.
            HookPlan? authorityPlan = ResolveAuthorityHookPlan(story);
            string resolvedEffectId = NormalizeEffectId(
                (authorityPlan?.HookAuthorityLocked == true && string.IsNullOrWhiteSpace(authorityPlan.MotionEffectId) == false)
                    ? authorityPlan.MotionEffectId
                    : story?.GlobalEffectId,
                fallback: "VS|Motion.CineAnchorFlow",
                requireTransition: false);

            // A selection override skips both the hook and the selector paths. Without one, each
            // call runs a full selection for the phase.
            BaseMotionSelection selection = selectionOverride
                ?? ResolveBaseMotionSelection(story, phase, resolvedEffectId);
            // Applied after every value above is written, on the same dictionary that is returned.
            BaseMotionProfileFactory.Apply(parameters, selection, phase);

            return parameters;
        }

        /// <summary>
        /// Transition params. Passing the card's payoff section by reference switches the from/to
        /// phases to C and Payoff; any other section counts as a reveal.
        /// </summary>
        internal static Dictionary<string, double> BuildTransitionParams(
            VideoStoryCardData story,
            VideoStoryDirectorSectionSettings section,
            int seed,
            double fadeOutSec,
            double intensityMultiplier)
        {
            // A null section uses reveal defaults, and because null never matches the payoff
            // reference, it also counts as a reveal.
            VideoStoryDirectorSectionSettings safeSection = section ?? VideoStoryDirectorSectionSettings.CreateRevealDefaults();
            VideoStoryMicroLifeSettings life = story?.MicroLife ?? VideoStoryMicroLifeSettings.CreateDefaults();
            VideoStoryDirectorMotionSettings motion = story?.DirectorMotion ?? new VideoStoryDirectorMotionSettings();
            bool payoffSection = story != null && section != null && ReferenceEquals(section, story.DirectorPayoff);
            VideoStoryScenePhase fromPhase = payoffSection ? VideoStoryScenePhase.SceneC : VideoStoryScenePhase.SceneB;
            VideoStoryScenePhase toPhase = payoffSection ? VideoStoryScenePhase.Payoff : VideoStoryScenePhase.SceneC;
            // Both ends of the transition get a profile and a life amount. The from side feeds the
            // baseMotion keys, and the to side feeds the target and generic keys.
            int fromProfile = ResolvePhaseLifeProfile(life, fromPhase);
            int toProfile = ResolvePhaseLifeProfile(life, toPhase);
            double fromAmount = life.Enabled ? ResolvePhaseLifeAmount(life, fromPhase) : 0.0;
            double toAmount = life.Enabled ? ResolvePhaseLifeAmount(life, toPhase) : 0.0;
            double transitionBoost = Clamp(life.TransitionMotionBoost, 0.0, 0.75);
            double carry = Clamp(payoffSection ? life.PayoffCarryOverAmount : life.RevealCarryOverAmount, 0.0, 1.0);
            double inherit = Clamp(life.AnchorInheritance, 0.0, 1.0);
            // High inheritance and carry give a small settleCarry, which keeps the target anchors
            // near the director anchor. Example: inheritance 1 and carry 1 give 0.
            double settleCarry = Clamp(1.0 - (inherit * carry), 0.0, 1.0);
            // Example: bias 0.4, boost 0.5 on a reveal give 0.4 + 0.09 + 0.08 = 0.57. With life
            // off the value is 0.26.
            double targetPresenceDefault = life.Enabled
                ? Clamp(life.TargetPresenceBias + (transitionBoost * 0.18) + (payoffSection ? 0.12 : 0.08), 0.28, 0.88)
                : 0.26;
            double softnessDefault = life.Enabled
                ? Clamp(life.TransitionSoftness + (transitionBoost * 0.3) + (payoffSection ? 0.1 : 0.06), 0.46, 0.995)
                : 0.58;
            // Example: strength 2 with no boost gives 0.44, inside the [0.3, 1.42] range.
            double baseBlend = Math.Min(1.42, Math.Max(0.3, motion.Strength * (0.22 + (transitionBoost * 0.12))));
            // The target is at least 0.12 above the base, since the boost is never negative, and
            // is capped at 1.56. Example: 0.44 gives 0.56.
            double targetBlend = Math.Min(1.56, Math.Max(
                baseBlend + 0.08,
                baseBlend + 0.12 + (transitionBoost * 0.18)));
            double baseAnchorX = Clamp(safeSection.AnchorX, 0.05, 0.95);
            double baseAnchorY = Clamp(safeSection.AnchorY, 0.05, 0.95);
            // The transition anchor moves from the section anchor toward the primary life anchor
            // by 42% to 60%, depending on carry.
            double transitionAnchorX = Lerp(baseAnchorX, Clamp(life.PrimaryAnchorX, 0.05, 0.95), 0.42 + (carry * 0.18));
            double transitionAnchorY = Lerp(baseAnchorY, Clamp(life.PrimaryAnchorY, 0.05, 0.95), 0.42 + (carry * 0.18));
            // The target anchor moves from the director anchor toward the secondary life anchor by
            // up to 82% of settleCarry.
            double targetAnchorX = Lerp(motion.AnchorX, life.SecondaryAnchorX, settleCarry * 0.82);
            double targetAnchorY = Lerp(motion.AnchorY, life.SecondaryAnchorY, settleCarry * 0.82);
            double targetAnchorRadius = Lerp(
                Math.Max(0.1, motion.AnchorRadius),
                Math.Max(Math.Max(0.12, motion.AnchorRadius), Math.Max(0.1, life.SecondaryAnchorRadius)),
                0.4 + (settleCarry * 0.16));
            // The secondary anchor blends between the clamped life secondary and the target
            // anchor, and is then eased back 24% toward the life secondary.
            double secondaryAnchorX = Lerp(Clamp(life.SecondaryAnchorX, 0.05, 0.95), Clamp(targetAnchorX, 0.05, 0.95), 0.44 + (settleCarry * 0.18));
            double secondaryAnchorY = Lerp(Clamp(life.SecondaryAnchorY, 0.05, 0.95), Clamp(targetAnchorY, 0.05, 0.95), 0.44 + (settleCarry * 0.18));
            double secondaryX = Lerp(secondaryAnchorX, Clamp(life.SecondaryAnchorX, 0.05, 0.95), 0.24);
            double secondaryY = Lerp(secondaryAnchorY, Clamp(life.SecondaryAnchorY, 0.05, 0.95), 0.24);
            double secondaryRadius = Lerp(Math.Max(0.08, life.PrimaryAnchorRadius), Math.Max(0.08, life.SecondaryAnchorRadius), 0.48 + (settleCarry * 0.24));
            double lightingPulse = life.Enabled ? Clamp(life.LightingPulseAmount, 0.0, 1.0) : 0.0;
            double shadowBreath = life.Enabled ? Clamp(life.ShadowBreathAmount, 0.0, 1.0) : 0.0;
            double particleAmount = life.Enabled ? Clamp(life.ParticleAmount, 0.0, 1.0) : 0.0;
            // Payoff transitions move further toward the secondary anchor: 58% against 44% for
            // reveals.
            double targetAnchorX2 = Lerp(transitionAnchorX, secondaryAnchorX, payoffSection ? 0.58 : 0.44);
            double targetAnchorY2 = Lerp(transitionAnchorY, secondaryAnchorY, payoffSection ? 0.58 : 0.44);
            double targetAnchorRadius2 = Clamp(Lerp(targetAnchorRadius, secondaryRadius, 0.52), 0.12, 0.38);
            // Particle boost is capped at 0.36 and light boost at 0.55, whatever the life amounts.
            double targetParticleBoost = life.Enabled
                ? Clamp(Lerp(particleAmount * 0.18, particleAmount * 0.42, 0.55 + (transitionBoost * 0.12)), 0.0, 0.36)
                : 0.0;
            double targetLightBoost = life.Enabled
                ? Clamp(Lerp(lightingPulse * 0.88, lightingPulse, 0.72), 0.0, 0.55)
                : 0.0;

            // ParamA to ParamP repeat named values under generic keys; both sets are written so
            // either naming can be read.
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["seed"] = seed,
                ["fadeOutSec"] = Math.Max(0, fadeOutSec),
                ["intensity"] = Math.Max(0.05, Math.Min(3.0, safeSection.Intensity * intensityMultiplier)),
                ["ParamA"] = safeSection.CrackWidth,
                ["ParamB"] = safeSection.Branchiness,
                ["ParamC"] = safeSection.Power,
                ["ParamD"] = safeSection.Dust,
                ["ParamE"] = toProfile,
                ["ParamF"] = toAmount,
                ["ParamG"] = transitionAnchorX,
                ["ParamH"] = transitionAnchorY,
                ["ParamI"] = secondaryAnchorX,
                ["ParamJ"] = secondaryAnchorY,
                ["ParamK"] = targetPresenceDefault,
                ["ParamL"] = softnessDefault,
                ["ParamM"] = life.Enabled
                    ? Clamp(Lerp(life.SourceDriftAmount, life.SourceDriftAmount * 0.82 + life.DestinationDriftAmount * 0.28, 0.46 + (transitionBoost * 0.24)), 0.0, 0.25)
                    : 0.0,
                ["ParamN"] = life.Enabled
                    ? Clamp(Lerp(life.SourceDriftAmount * 0.22, life.DestinationDriftAmount, 0.66 + (transitionBoost * 0.2)), 0.0, 0.25)
                    : 0.0,
                ["ParamO"] = lightingPulse,
                ["ParamP"] = shadowBreath,
                ["crackWidth"] = safeSection.CrackWidth,
                ["branchiness"] = safeSection.Branchiness,
                ["power"] = safeSection.Power,
                ["dust"] = safeSection.Dust,
                ["lifeProfile"] = toProfile,
                ["lifeAmount"] = life.Enabled ? Math.Max(0, toAmount) : 0.0,
                ["anchorX"] = transitionAnchorX,
                ["anchorY"] = transitionAnchorY,
                ["secondaryX"] = secondaryAnchorX,
                ["secondaryY"] = secondaryAnchorY,
                ["targetPresence"] = targetPresenceDefault,
                ["softness"] = softnessDefault,
                ["sourceDrift"] = life.Enabled
                    ? Clamp(Lerp(life.SourceDriftAmount, life.SourceDriftAmount * 0.82 + life.DestinationDriftAmount * 0.28, 0.46 + (transitionBoost * 0.24)), 0.0, 0.25)
                    : 0.0,
                ["destDrift"] = life.Enabled
                    ? Clamp(Lerp(life.SourceDriftAmount * 0.22, life.DestinationDriftAmount, 0.66 + (transitionBoost * 0.2)), 0.0, 0.25)
                    : 0.0,
                ["pulseAmount"] = lightingPulse,
                ["shadowAmount"] = shadowBreath,
                ["baseMotionIntensity"] = baseBlend,
                ["baseMotionStrength"] = Math.Max(0.2, motion.Strength * (0.46 + (transitionBoost * 0.1))),
                ["baseMotionNoiseScale"] = Math.Max(0.5, motion.NoiseScale),
                ["baseMotionSpeed"] = Math.Max(0.05, motion.Speed * (1.0 + (transitionBoost * 0.12))),
                ["baseMotionLifeProfile"] = fromProfile,
                ["baseMotionLifeAmount"] = life.Enabled ? Math.Max(0, fromAmount) : 0.0,
                ["baseMotionCenterX"] = Clamp(motion.AnchorX, 0.05, 0.95),
                ["baseMotionCenterY"] = Clamp(motion.AnchorY, 0.05, 0.95),
                ["baseMotionRadius"] = Clamp(motion.AnchorRadius, 0.1, 0.45),
                ["targetMotionIntensity"] = targetBlend,
                ["targetMotionStrength"] = Math.Max(0.2, motion.Strength * (0.5 + (transitionBoost * 0.14))),
                ["targetMotionNoiseScale"] = Math.Max(0.5, motion.NoiseScale),
                ["targetMotionSpeed"] = Math.Max(0.05, motion.Speed * (1.0 + (transitionBoost * 0.16))),
                ["targetMotionLifeProfile"] = toProfile,
                ["targetMotionLifeAmount"] = life.Enabled ? Math.Max(0, toAmount) : 0.0,
                ["targetMotionCenterX"] = Clamp(targetAnchorX2, 0.05, 0.95),
                ["targetMotionCenterY"] = Clamp(targetAnchorY2, 0.05, 0.95),
                ["targetMotionRadius"] = Clamp(targetAnchorRadius2, 0.12, 0.38),
                ["targetSecondaryX"] = Clamp(secondaryX, 0.05, 0.95),
                ["targetSecondaryY"] = Clamp(secondaryY, 0.05, 0.95),
                ["targetSecondaryRadius"] = Clamp(secondaryRadius, 0.1, 0.36),
                ["targetParticleAmount"] = targetParticleBoost,
                ["targetLightPulseAmount"] = targetLightBoost,
                ["targetShadowAmount"] = Clamp(shadowBreath * 0.82, 0.0, 0.72),
                ["targetSourceDrift"] = life.Enabled
                    ? Clamp(Lerp(life.SourceDriftAmount * 0.55, life.SourceDriftAmount * 0.82, 0.36 + (transitionBoost * 0.18)), 0.0, 0.25)
                    : 0.0,
                ["targetDestDrift"] = life.Enabled
                    ? Clamp(Lerp(life.DestinationDriftAmount * 0.7, life.DestinationDriftAmount, 0.52 + (transitionBoost * 0.2)), 0.0, 0.25)
                    : 0.0
            };
        }

        /// <summary>
        /// Only the presence-shock payoff gets the extra shock params, and it turns base motion off
        /// beneath itself.
        /// </summary>
        internal static Dictionary<string, double> BuildPayoffAccentParams(
            VideoStoryCardData story,
            VideoStoryDirectorSectionSettings section,
            int seed,
            double fadeOutSec,
            string effectId)
        {
            Dictionary<string, double> parameters =
                BuildAccentParams(story, section, seed, fadeOutSec);

            // The match ignores case but must otherwise be exact. Every other payoff effect gets
            // plain accent params.
            if (!string.Equals(
                    effectId,
                    "VS|Payoff.PresenceShock",
                    StringComparison.OrdinalIgnoreCase))
            {
                return parameters;
            }

            // The values below are read from the accent params just built, before any shock keys
            // are added.
            double intensity =
                parameters.TryGetValue("intensity", out double outputIntensity)
                    ? outputIntensity
                    : 1.0;

            double centerX =
                parameters.TryGetValue("centerX", out double outputCenterX)
                    ? outputCenterX
                    : 0.5;

            double centerY =
                parameters.TryGetValue("centerY", out double outputCenterY)
                    ? outputCenterY
                    : 0.44;

            double radius =
                parameters.TryGetValue("radius", out double outputRadius)
                    ? outputRadius
                    : 0.18;

            double secondaryX =
                parameters.TryGetValue("secondaryX", out double outputSecondaryX)
                    ? outputSecondaryX
                    : centerX;

            double secondaryY =
                parameters.TryGetValue("secondaryY", out double outputSecondaryY)
                    ? outputSecondaryY
                    : centerY;

            double lightPulse =
                parameters.TryGetValue("lightPulseAmount", out double outputLight)
                    ? outputLight
                    : 0.0;

            // These two flags switch off the base motion underlay for this segment.
            parameters["baseMotionUnderlaySuppressed"] = 1.0;
            parameters["baseMotionForceOff"] = 1.0;

            // Example: intensity 1 gives a split of 0.008 and a warp of 0.016. Each is held to its
            // narrow band.
            parameters["splitStrength"] =
                Clamp(0.006 + (intensity * 0.002), 0.006, 0.012);

            parameters["warpStrength"] =
                Clamp(0.012 + (intensity * 0.004), 0.012, 0.020);

            // Example: radius 0.2 gives a ring width of 0.084. The ring uses the radius before the
            // final radius clamp below.
            parameters["ringWidth"] =
                Clamp(radius * 0.42, 0.06, 0.12);

            parameters["ringSoftness"] = 0.014;

            // Subtle color fringing; this should read as light/energy, not RGB spam.
            parameters["chromaStrength"] =
                Clamp(0.004 + (intensity * 0.002), 0.004, 0.010);

            // Light attached to the target, not a full white display flash.
            parameters["flashStrength"] =
                Clamp(0.080 + (lightPulse * 0.24) + (intensity * 0.020), 0.080, 0.180);

            parameters["settleStrength"] = 0.100;

            // Example: light pulse 0.5 and intensity 1 give 0.08 + 0.12 + 0.02 = 0.22, which is
            // capped at 0.16.
            parameters["bloomStrength"] =
                Clamp(0.060 + (lightPulse * 0.24) + (intensity * 0.020), 0.060, 0.160);

            parameters["shockStrength"] =
                Clamp(0.010 + (intensity * 0.004), 0.010, 0.020);

            // Example: center 0.5 and secondary 0.4 give a bias of 0.022.
            parameters["directionalBiasX"] =
                Clamp((centerX - secondaryX) * 0.22, -0.12, 0.12);

            // Y carries an extra −0.02 and a range that reaches further up than down. Equal
            // anchors give −0.02.
            parameters["directionalBiasY"] =
                Clamp((centerY - secondaryY) * 0.22 - 0.02, -0.16, 0.08);

            parameters["holdStrength"] = 0.120;
            parameters["grainStrength"] = 0.040;

            // Example: a radius of 0.4 becomes 0.24 here, while its ring width was already capped
            // at 0.12.
            parameters["radius"] =
                Clamp(radius, 0.10, 0.24);

            return parameters;
        }

        /// <summary>
        /// Accent params take their life amount and anchor drift from the payoff carry-over,
        /// whatever the phase.
        /// </summary>
        internal static Dictionary<string, double> BuildAccentParams(
            VideoStoryCardData story,
            VideoStoryDirectorSectionSettings section,
            int seed,
            double fadeOutSec)
        {
            // A null section uses payoff defaults here, while BuildTransitionParams falls back to
            // reveal defaults.
            VideoStoryDirectorSectionSettings safeSection = section ?? VideoStoryDirectorSectionSettings.CreatePayoffDefaults();
            VideoStoryDirectorMotionSettings motion = story?.DirectorMotion ?? new VideoStoryDirectorMotionSettings();
            VideoStoryMicroLifeSettings life = story?.MicroLife ?? VideoStoryMicroLifeSettings.CreateDefaults();
            double transitionBoost = Clamp(life.TransitionMotionBoost, 0.0, 0.75);
            double payoffCarry = Clamp(life.PayoffCarryOverAmount, 0.0, 1.0);
            double inherit = Clamp(life.AnchorInheritance, 0.0, 1.0);
            // Full inheritance with full payoff carry-over gives 0, which keeps the center at the
            // section anchor.
            double carry = Clamp(1.0 - (inherit * payoffCarry), 0.0, 1.0);
            // Example: reveal 0.8, persistent 0.5, payoff 1.2 with carry-over 1 give t = 0.42 and
            // an amount of 0.8 + 0.4 × 0.42 = 0.968.
            double payoffLifeAmount = life.Enabled
                ? Lerp(Math.Max(0.0, Math.Max(life.RevealAmount, life.PersistentAmount * 0.55)), Math.Max(0.0, Math.Max(life.RevealAmount * 0.72, life.PayoffAmount)), Math.Max(0.22, 1.0 - (payoffCarry * 0.58)))
                : 0.0;
            // Strong base motion (above 4) gets a lighter underlay under the accent.
            double accentBaseIntensity = (motion.Strength <= 4.0 ? 0.28 : 0.18) + (transitionBoost * 0.22);

            // Example: strength 2 with boost 0.5 gives a base intensity of 0.28 + 0.11 = 0.39. The
            // lifeProfile is resolved for scene C whatever the segment's phase.
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["seed"] = seed,
                ["fadeOutSec"] = Math.Max(0, fadeOutSec),
                ["intensity"] = Math.Max(0.05, Math.Min(3.0, safeSection.Intensity)),
                ["baseMotionIntensity"] = accentBaseIntensity,
                ["centerX"] = Clamp(Lerp(safeSection.AnchorX, life.SecondaryAnchorX, carry * 0.35), 0.05, 0.95),
                ["centerY"] = Clamp(Lerp(safeSection.AnchorY, life.SecondaryAnchorY, carry * 0.35), 0.05, 0.95),
                ["radius"] = Clamp(Lerp(safeSection.FocusRadius, Math.Max(safeSection.FocusRadius, life.SecondaryAnchorRadius), carry * 0.28), 0.1, 0.45),
                ["lifeProfile"] = ResolvePhaseLifeProfile(life, VideoStoryScenePhase.SceneC),
                ["lifeAmount"] = payoffLifeAmount,
                ["secondaryX"] = Clamp(Lerp(life.SecondaryAnchorX, motion.AnchorX, payoffCarry * 0.22), 0.05, 0.95),
                ["secondaryY"] = Clamp(Lerp(life.SecondaryAnchorY, motion.AnchorY, payoffCarry * 0.22), 0.05, 0.95),
                ["secondaryRadius"] = Clamp(Lerp(life.SecondaryAnchorRadius, motion.AnchorRadius, payoffCarry * 0.14), 0.08, 0.38),
                ["particleAmount"] = life.Enabled ? Math.Max(0.0, Lerp(life.ParticleAmount * 0.24, life.ParticleAmount * 0.42, 0.72)) : 0.0,
                ["lightPulseAmount"] = life.Enabled ? Math.Max(0.0, Lerp(life.LightingPulseAmount * 0.82, life.LightingPulseAmount * 0.96, 0.78)) : 0.0,
                ["shadowAmount"] = life.Enabled ? Math.Max(0.0, Lerp(life.ShadowBreathAmount * 0.66, life.ShadowBreathAmount * 0.82, 0.74)) : 0.0,
                ["sourceDrift"] = life.Enabled ? Math.Max(0.0, Lerp(life.SourceDriftAmount * 0.6, life.SourceDriftAmount, 0.68)) : 0.0,
                ["destDrift"] = life.Enabled ? Math.Max(0.0, Lerp(life.DestinationDriftAmount * 0.68, life.DestinationDriftAmount, 0.78)) : 0.0
            };
        }

        /// <summary>
        /// Spans of 0.1 s or less are dropped. Three-stage params are added only for the gate
        /// effect.
        /// </summary>
        private static void AddTransitionRevealSegment(
            VideoStoryEffectPlan plan,
            VideoStoryScenePhase phase,
            double start,
            double end,
            string effectId,
            double fadeOutSec,
            string primaryPhaseKey,
            string secondaryPhaseKey,
            Dictionary<string, double> effectParams)
        {
            if (end <= start + 0.1)
                return;

            // The three-stage keys are written into the caller's dictionary before it is attached
            // to the segment.
            ApplyThreeStageTransitionParams(
                effectParams,
                effectId,
                phase,
                end - start);

            plan.Add(new VideoStoryEffectSegment
            {
                Role = VideoStoryEffectRole.Transition,
                Phase = phase,
                Ownership = VideoStoryEffectOwnership.TransitionHandoff,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = effectId,
                FadeOutSeconds = fadeOutSec,
                PrimaryPhaseKey = primaryPhaseKey,
                SecondaryPhaseKey = secondaryPhaseKey,
                AllowClipOverride = false,
                ProtectTransitionWindow = true,
                EffectParams = effectParams
            });
        }

        private static void ApplyThreeStageTransitionParams(
            Dictionary<string, double> effectParams,
            string effectId,
            VideoStoryScenePhase phase,
            double durationSeconds)
        {
            if (!string.Equals(
                    effectId,
                    "VS|Transition.CineThreeStageGate",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Durations under 0.18 s are treated as 0.18 s for the hold cap below.
            double safeDuration =
                Math.Max(0.18, durationSeconds);

            // Only RevealToC counts as the payoff transition. RevealToB and any other phase use
            // the reveal values.
            bool payoffTransition =
                phase == VideoStoryScenePhase.RevealToC;

            effectParams["threeStageTransitionActive"] = 1.0;
            // The payoff transition gives a larger share to pressure and less to the gate; all
            // three shares add up to 1.
            effectParams["stagePressureShare"] = payoffTransition ? 0.24 : 0.18;
            effectParams["stageGateShare"] = payoffTransition ? 0.44 : 0.50;
            effectParams["stageCommitShare"] = payoffTransition ? 0.32 : 0.32;
            effectParams["stagePressureIntensity"] = payoffTransition ? 1.04 : 0.86;
            effectParams["stageGateIntensity"] = payoffTransition ? 1.12 : 1.08;
            effectParams["stageCommitIntensity"] = payoffTransition ? 1.22 : 1.06;
            effectParams["stageGateDelay"] = payoffTransition ? 0.08 : 0.02;
            effectParams["stageCommitBias"] = payoffTransition ? 0.82 : 0.78;
            effectParams["stageTargetPreview"] = payoffTransition ? 0.42 : 0.18;
            effectParams["stagePressurePulse"] = payoffTransition ? 0.22 : 0.08;
            effectParams["stageCommitLock"] = 1.0;
            // Example: a 1.65 s RevealToB transition holds for at most 1.40 s, while a 1.0 s
            // transition holds for 1.0 s.
            effectParams["transitionHoldMaxSec"] =
                Math.Min(safeDuration, payoffTransition ? 1.24 : 1.40);
            effectParams["transitionDominanceClamp"] = 1.0;

            // Prevent the destination reveal from arriving during the source-pressure
            // half of the phrase. Larger existing values are kept.
            double currentDelay =
                effectParams.TryGetValue("targetRevealDelay", out double parsedDelay)
                    ? parsedDelay
                    : 0.0;

            double currentGamma =
                effectParams.TryGetValue("targetRevealGamma", out double parsedGamma)
                    ? parsedGamma
                    : 1.0;

            // The existing delay is kept when it is larger than 0.08.
            effectParams["targetRevealDelay"] =
                Math.Max(currentDelay, payoffTransition ? 0.08 : 0.08);

            // Gamma is at least 1.10 for the payoff transition and 1.18 for others. A larger
            // existing value is kept.
            effectParams["targetRevealGamma"] =
                Math.Max(currentGamma, payoffTransition ? 1.10 : 1.18);
        }

        private static void AddRevealSegment(
            VideoStoryEffectPlan plan,
            VideoStoryEffectRole role,
            VideoStoryScenePhase phase,
            VideoStoryEffectOwnership ownership,
            double start,
            double end,
            string effectId,
            double fadeOutSec,
            string primaryPhaseKey,
            string secondaryPhaseKey,
            bool protectTransition,
            Dictionary<string, double> effectParams)
        {
            // Spans of 0.1 s or less are dropped without any log.
            if (end <= start + 0.1)
                return;

            // AllowClipOverride is the inverse of protectTransition, so a protected reveal cannot
            // be replaced by a clip.
            plan.Add(new VideoStoryEffectSegment
            {
                Role = role,
                Phase = phase,
                Ownership = ownership,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = effectId,
                FadeOutSeconds = fadeOutSec,
                PrimaryPhaseKey = primaryPhaseKey,
                SecondaryPhaseKey = secondaryPhaseKey,
                AllowClipOverride = !protectTransition,
                ProtectTransitionWindow = protectTransition,
                EffectParams = effectParams
            });
        }

        /// <summary>
        /// End of a transition: the explicit or 1.65 s duration, capped 0.24 s before the next beat
        /// or 0.18 s before the end, then kept at least 0.1 s long where the timeline allows.
        /// Example: start 5, next beat 6 gives 5.76.
        /// </summary>
        private static double ResolveTransitionEnd(
            double start,
            double? nextBeatStart,
            double explicitDurationSeconds,
            double fadeOutSeconds,
            double totalDurationSeconds)
        {
            // Durations of 0.001 s or less count as unset and take the shared default transition
            // length.
            double defaultDuration = explicitDurationSeconds > 0.001
                ? explicitDurationSeconds
                : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds;

            double end;
            if (nextBeatStart.HasValue)
                end = nextBeatStart.Value - VideoStoryEffectDefaults.BeatLeadOutSeconds;
            else
                end = totalDurationSeconds - VideoStoryEffectDefaults.EndLeadSeconds;

            // A zero or negative fade uses the default transition fade, but only for the end
            // margin computed below.
            if (fadeOutSeconds <= 0)
                fadeOutSeconds = VideoStoryEffectDefaults.DefaultTransitionFadeSeconds;

            double preferredEnd = Math.Min(end, totalDurationSeconds);
            // The end keeps a quarter of the fade clear of the timeline's end.
            preferredEnd = Math.Min(preferredEnd, totalDurationSeconds - Math.Max(0.0, fadeOutSeconds * 0.25));

            // Example: start 5 and a 1.65 s duration give 6.65, unless the next-beat or end cap is
            // earlier.
            double capped = Math.Min(start + defaultDuration, preferredEnd);

            // A cap that falls inside the minimum window is pushed out to start plus the window,
            // limited by the timeline, so the result can pass the next-beat cap.
            if (capped < start + VideoStoryEffectDefaults.MinWindowSeconds)
                capped = Math.Min(totalDurationSeconds, start + VideoStoryEffectDefaults.MinWindowSeconds);

            // Reached only when the start itself lies past the end of the timeline.
            if (capped < start)
                capped = start;

            return capped;
        }
        /// <summary>
        /// End of an accent. An explicit duration wins, then 0.24 s before the next beat, then 0.18
        /// s before the end. It stays a quarter of the fade before the end and never before the
        /// start.
        /// </summary>
        private static double ResolveEnd(
            double start,
            double? nextBeatStart,
            double explicitDurationSeconds,
            double fadeOutSeconds,
            double totalDurationSeconds)
        {
            double end;

            // An explicit duration ignores the next beat. Example: start 2, a 5 s duration and a
            // next beat at 4 give 7 before the timeline caps.
            if (explicitDurationSeconds > 0.001)
                end = start + explicitDurationSeconds;
            else if (nextBeatStart.HasValue)
                end = nextBeatStart.Value - VideoStoryEffectDefaults.BeatLeadOutSeconds;
            else
                end = totalDurationSeconds - VideoStoryEffectDefaults.EndLeadSeconds;

            if (fadeOutSeconds <= 0)
                // Older cards may leave Accent FadeOut at 0. Keep-until-next-image
                // must still fade out instead of inheriting the motion earlier.
                fadeOutSeconds = VideoStoryEffectDefaults.DefaultRevealFadeSeconds;

            // Preserve-until-next-image:
            // explicit fade-out movement only eases to the end, never starts earlier
            end = Math.Min(end, totalDurationSeconds);
            // Example: total 10 and a 0.8 s fade cap the end at 9.8.
            end = Math.Min(end, totalDurationSeconds - Math.Max(0.0, fadeOutSeconds * 0.25));

            // An end before the start collapses to a zero-length window, which AddRevealSegment
            // then drops.
            if (end < start)
                end = start;

            return end;
        }

        /// <summary>
        /// Returns the id only if it is set, not a pass-through, on the right side of the
        /// transition/non-transition split, and registered; otherwise the fallback.
        /// </summary>
        internal static string NormalizeEffectId(string effectId, string fallback, bool requireTransition)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return fallback;

            // Pass-through ids are treated like blanks and also return the fallback.
            if (VideoStoryEffectCatalog.IsPassThrough(effectId))
                return fallback;

            // The transition split is decided only by the "VS|Transition." prefix, ignoring case.
            if (requireTransition && !effectId.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase))
                return fallback;

            if (!requireTransition && effectId.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase))
                return fallback;

            // The registry check comes last, so an id with the right prefix that the registry does
            // not know also returns the fallback.
            if (EffectRegistry.TryResolve(effectId, out _))
                return effectId;

            // The fallback itself is not checked against the registry or the transition split.
            return fallback;
        }

        /// <summary>
        /// Order of preference: a registered explicit transition, then a reveal id that is itself a
        /// registered transition, then a normalized non-transition reveal.
        /// </summary>
        internal static string ResolveImageStoryTransitionEffect(
            string? explicitTransitionEffectId,
            string? revealEffectId,
            string fallbackTransitionEffectId)
        {
            // Promotion runs first, so the three promoted transition ids are replaced with the
            // fallback before the registry check.
            string explicitTransition = PromoteStandardTransitionEffect(
                explicitTransitionEffectId,
                fallbackTransitionEffectId);

            // The raw input must be non-blank. Otherwise the fallback returned by promotion would
            // be accepted here as if the creator had chosen it.
            if (!string.IsNullOrWhiteSpace(explicitTransitionEffectId)
                && explicitTransition.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase)
                && EffectRegistry.TryResolve(explicitTransition, out _))
            {
                return explicitTransition;
            }

            // A blank reveal id promotes to the fallback transition, which this second check
            // accepts when registered. So two blank fields give the fallback transition.
            string revealTransition = PromoteStandardTransitionEffect(
                revealEffectId,
                fallbackTransitionEffectId);

            if (!string.IsNullOrWhiteSpace(revealTransition)
                && revealTransition.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase)
                && EffectRegistry.TryResolve(revealTransition, out _))
            {
                return revealTransition;
            }

            // Reached only when neither field gives a registered transition. A motion reveal id
            // then becomes the transition segment's effect.
            return NormalizeImageStoryRevealEffectId(
                revealEffectId,
                fallbackTransitionEffectId);
        }

        internal static string NormalizeImageStoryRevealEffectId(string? effectId, string fallback)
        {
            // The fallback passed in here is a transition id, and NormalizeEffectId returns it
            // without the split check, so rejected reveal ids come back as that transition.
            string normalized = NormalizeEffectId(
                effectId,
                fallback,
                requireTransition: false);

            // Image-story legacy compatibility:
            // InkReveal, RealitySlice and ShadowDelay are not used as image-story reveal effects.
            if (string.Equals(normalized, "VS|InkReveal", StringComparison.OrdinalIgnoreCase))
                return fallback;

            if (string.Equals(normalized, "VS|RealitySlice", StringComparison.OrdinalIgnoreCase))
                return fallback;

            if (string.Equals(normalized, "VS|ShadowDelay", StringComparison.OrdinalIgnoreCase))
                return fallback;

            return normalized;
        }

        /// <summary>
        /// Sets the plan's provenance, summaries and fingerprints. It runs last, so the
        /// fingerprints reflect the final segments.
        /// </summary>
        private static void FinalizeDirectorTruth(
            VideoStoryEffectPlan plan,
            VideoStoryCardData story,
            HookPlan? authorityPlan)
        {
            if (plan == null)
                return;

            bool authorityLocked = authorityPlan?.HookAuthorityLocked ?? false;
            // Computed once and reused for the ready flag, the legacy flag, the routing summary
            // and the fingerprint.
            bool allActivePhaseKeysNodeBased = AreAllActivePhaseKeysNodeBased(plan);

            // Written on every run, so an unlocked plan has DirectorTruthLocked set back to false.
            plan.DirectorTruthLocked = authorityLocked;
            // Ready only when every set phase key is a node key and at least one is set.
            plan.SequenceScaleReady = allActivePhaseKeysNodeBased;
            // Unlocked plans that use Start, Mid or End keys, such as the two-image and
            // single-image layouts, are flagged as legacy fallback.
            plan.LegacySemanticFallbackUsed = !allActivePhaseKeysNodeBased && !authorityLocked;
            // A PlanSource set earlier by a builder is kept, and only a blank one takes the
            // default label.
            plan.PlanSource = authorityLocked
                ? (string.IsNullOrWhiteSpace(plan.PlanSource) ? "HOOK_EXECUTION_PLAN" : plan.PlanSource)
                : (string.IsNullOrWhiteSpace(plan.PlanSource) ? "COMPATIBILITY_FALLBACK" : plan.PlanSource);
            // Locked plans always get the hook owner chain, while unlocked plans keep a chain a
            // builder already set.
            plan.OwnerChainSummary = authorityLocked
                ? "HookAuthority>HookExecutionPlanCompiler>SegmentResolver>Renderer"
                : (string.IsNullOrWhiteSpace(plan.OwnerChainSummary) ? "CompatibilityPlanBuilder>SegmentResolver>Renderer" : plan.OwnerChainSummary);

            string sequenceRoutingSummary = allActivePhaseKeysNodeBased
                ? BuildSequenceRoutingSummary(plan)
                : (authorityLocked ? "SequenceRouting=HookExecutionDiscretePlan" : "SequenceRouting=CompatibilityFallback");
            string directorExplainabilitySummary = BuildDirectorExplainabilitySummary(plan);
            plan.SequenceRoutingSummary = sequenceRoutingSummary;
            plan.DirectorExplainabilitySummary = directorExplainabilitySummary;

            // Two reasons are merged in order, authority first and then routing, and each is
            // skipped if already present.
            plan.ActivationReason = MergeSummary(
                plan.ActivationReason,
                authorityLocked
                    ? $"Authority=HookExecution:{authorityPlan?.DeliveryPackId}/{authorityPlan?.PrimaryDeliveryClass}"
                    : "Authority=UnlockedOrderedFallback");
            plan.ActivationReason = MergeSummary(plan.ActivationReason, sequenceRoutingSummary);
            plan.PlanSummary = MergeSummary(plan.PlanSummary, $"OwnerChain={plan.OwnerChainSummary}");
            plan.PlanSummary = MergeSummary(plan.PlanSummary, directorExplainabilitySummary);

            // Delivery fields are copied only when the hook plan carries a contract. Otherwise the
            // plan keeps whatever values it already had.
            if (authorityPlan?.DeliveryContract != null)
            {
                plan.DeliveryPackId = authorityPlan.DeliveryPackId.ToString();
                plan.PrimaryDeliveryClass = authorityPlan.PrimaryDeliveryClass.ToString();
                plan.TruthState = authorityPlan.DeliveryTruthState.ToString();
                plan.SceneBStageCount = authorityPlan.SceneBBuildStepCount;
                plan.DeliveryPlanSummary = authorityPlan.DeliveryContract.Summary;
            }

            // Applied before the fingerprints, so any pass-through replacements are part of them.
            ApplySceneDirectorBaseMotionMode(plan, story);

            string fingerprint = BuildDirectorFingerprint(plan, authorityPlan, allActivePhaseKeysNodeBased);
            plan.PlanFingerprint = fingerprint;
            // The hook plan hash is used when there is one, so the contract fingerprint stays the
            // same across rebuilds of the same hook.
            plan.StoryContractFingerprint = string.IsNullOrWhiteSpace(authorityPlan?.PlanHash)
                ? fingerprint
                : authorityPlan!.PlanHash;
            // The timeline fingerprint is built from the same segments, after every change above.
            plan.CompiledTimelineFingerprint = BuildCompiledTimelineFingerprint(plan);
        }

        /// <summary>
        /// With base motion off, motion carriers and base layers become pass-through while
        /// transitions and accent layers stay; every mode is still stamped into the params.
        /// </summary>
        private static void ApplySceneDirectorBaseMotionMode(VideoStoryEffectPlan plan, VideoStoryCardData story)
        {
            if (plan == null || story == null)
                return;

            SceneDirectorBaseMotionMode mode =
                SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode);
            // Only the Off mode removes motion. Every other mode is just stamped into the params
            // below.
            bool disableBaseMotion = mode == SceneDirectorBaseMotionMode.Off;

            int suppressedSegments = 0;
            int suppressedLayers = 0;

            // The default motion becomes pass-through only when it is a motion id, so later motion
            // segments built from the default also stay off.
            if (disableBaseMotion && IsMotionEffectId(plan.DefaultMotionEffectId))
                plan.DefaultMotionEffectId = "VS|PassThrough";

            foreach (VideoStoryEffectSegment segment in plan.OrderedSegments)
            {
                if (segment == null)
                    continue;

                // The mode is stamped on every segment's params, with false for video source mode.
                if (segment.EffectParams != null)
                    SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(segment.EffectParams, mode, false);

                // When Base Motion is off, only base motion carriers are suppressed;
                // transition windows are left untouched.
                if (disableBaseMotion && IsBaseMotionCarrierSegment(segment))
                {
                    // A carrier whose id is not a motion id keeps that id but still gets the
                    // summary notes.
                    if (IsMotionEffectId(segment.EffectId))
                    {
                        segment.EffectId = "VS|PassThrough";
                        suppressedSegments++;
                    }

                    segment.ExecutorSummary = MergeSummary(segment.ExecutorSummary, "BaseMotionOffBySceneDirector");
                    segment.TransitionPurposeSummary = MergeSummary(
                        segment.TransitionPurposeSummary,
                        "Base motion suppressed; SD visual layers/transitions remain active");
                }

                if (segment.EffectLayers == null)
                    continue;

                foreach (VideoStoryEffectLayer layer in segment.EffectLayers)
                {
                    if (layer?.EffectParams != null)
                        SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(layer.EffectParams, mode, false);

                    // Only base-role layers with a motion id are cleared. Accent and other layers
                    // keep their effects.
                    if (disableBaseMotion
                        && layer != null
                        && layer.Role == StoryEffectFamilyRole.Base
                        && IsMotionEffectId(layer.EffectId))
                    {
                        layer.EffectId = "VS|PassThrough";
                        layer.Notes = MergeSummary(layer.Notes, "BaseMotionOffBySceneDirector");
                        suppressedLayers++;
                    }
                }
            }

            if (disableBaseMotion)
            {
                Log.Information(
                    "[SCENE_DIRECTOR_BASE_MOTION_SUPPRESSED] Mode={Mode} Segments={Segments} Layers={Layers} Action=KeepSceneDirectorEffectsAndTransitions",
                    mode,
                    suppressedSegments,
                    suppressedLayers);
            }

            // The label is added even when nothing was suppressed, so the summary records the mode
            // in use.
            plan.PlanSummary = MergeSummary(
                plan.PlanSummary,
                "SceneDirectorBaseMotion=" + SceneDirectorBaseMotionModeHelper.GetLabel(mode));
        }

        /// <summary>
        /// Transitions are never carriers, even when their role is Motion.
        /// </summary>
        private static bool IsBaseMotionCarrierSegment(VideoStoryEffectSegment segment)
        {
            if (segment == null)
                return false;

            // Keep transition windows inviolate.
            if (segment.Role == VideoStoryEffectRole.Transition
                || VideoStoryEffectCatalog.IsTransition(segment.EffectId))
            {
                return false;
            }

            // A reveal or payoff segment counts as a carrier when its effect is a motion id, for
            // example a reveal using the anchor flow.
            return segment.Role == VideoStoryEffectRole.Motion
                || IsMotionEffectId(segment.EffectId);
        }

        private static bool IsMotionEffectId(string? effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return false;

            // Matches the "VS|Motion." prefix ignoring case, plus the exact "VS|BaseMotion" id.
            return effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|BaseMotion", StringComparison.OrdinalIgnoreCase);
        }

        private static string BuildDirectorFingerprint(
            VideoStoryEffectPlan plan,
            HookPlan? authorityPlan,
            bool sequenceScaleReady)
        {
            // The plan summary is part of the fingerprint, so any change to summary text also
            // changes it.
            var parts = new List<string>
            {
                plan.PlanSource ?? string.Empty,
                sequenceScaleReady ? "ORDERED_SEQUENCE" : (authorityPlan?.HookAuthorityLocked == true ? "HOOK_EXECUTION_DISCRETE_PLAN" : "COMPATIBILITY_FALLBACK"),
                authorityPlan?.PlanHash ?? string.Empty,
                plan.DefaultMotionEffectId ?? string.Empty,
                plan.PlanSummary ?? string.Empty,
                plan.TotalDurationSeconds.ToString("0.000")
            };

            foreach (VideoStoryEffectSegment segment in plan.OrderedSegments)
            {
                if (segment is null)
                    continue;

                // Times are formatted with "0.000" in the current culture, so the decimal
                // separator follows the thread's culture.
                parts.Add($"{segment.Role}:{segment.Phase}:{segment.StartSeconds:0.000}-{segment.EndSeconds:0.000}:{segment.EffectId}:{FormatProofPhaseKey(segment.PrimaryPhaseKey)}:{FormatProofPhaseKey(segment.SecondaryPhaseKey)}");
            }

            // Effect ids contain "|" as well, so this string works for comparison but cannot be
            // split back into its parts.
            return string.Join("|", parts);
        }

        private static string BuildCompiledTimelineFingerprint(VideoStoryEffectPlan plan)
        {
            // Effect ids are left out, so this fingerprint changes only when roles, timing or
            // phase keys change.
            IEnumerable<string> timelineParts = plan.OrderedSegments
                .Where(segment => segment != null)
                .Select(segment => $"{segment.Role}@{segment.StartSeconds:0.000}->{segment.EndSeconds:0.000}:{FormatProofPhaseKey(segment.PrimaryPhaseKey)}>{FormatProofPhaseKey(segment.SecondaryPhaseKey)}");

            return string.Join(";", timelineParts);
        }

        private static string BuildSequenceRoutingSummary(VideoStoryEffectPlan plan)
        {
            int nodeKeyCount = 0;
            var captures = new List<string>();

            foreach (VideoStoryEffectSegment segment in plan.OrderedSegments)
            {
                if (segment == null)
                    continue;

                // Each node key adds one capture, so a segment with both keys counts twice.
                if (IsNodePhaseKey(segment.PrimaryPhaseKey))
                {
                    captures.Add($"{segment.Phase}=P:{segment.PrimaryPhaseKey}");
                    nodeKeyCount++;
                }

                if (IsNodePhaseKey(segment.SecondaryPhaseKey))
                {
                    captures.Add($"{segment.Phase}=S:{segment.SecondaryPhaseKey}");
                    nodeKeyCount++;
                }
            }

            if (captures.Count == 0)
                return "SequenceRouting=OrderedDiscretePlan";

            // All node keys are counted, but only the first six captures are listed.
            return $"SequenceRouting=NodeKeys({nodeKeyCount}) [{string.Join(", ", captures.Take(6))}]";
        }

        private static string BuildDirectorExplainabilitySummary(VideoStoryEffectPlan plan)
        {
            var captures = new List<string>();
            foreach (VideoStoryEffectSegment segment in plan.OrderedSegments)
            {
                if (segment == null)
                    continue;

                string primary = NormalizeExplainabilityPhaseKey(segment.PrimaryPhaseKey);
                string secondary = NormalizeExplainabilityPhaseKey(segment.SecondaryPhaseKey);
                captures.Add($"{segment.Phase}/{segment.Role}:Primary={primary}; Secondary={secondary}; Effect={segment.EffectId}");

                // Stops after six segments to keep the summary short.
                if (captures.Count >= 6)
                    break;
            }

            if (captures.Count == 0)
                return "DirectorExplainability=NoSegments";

            return "DirectorExplainability=" + string.Join(" | ", captures);
        }

        private static bool IsNodePhaseKey(string? value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.StartsWith("Node:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool AreAllActivePhaseKeysNodeBased(VideoStoryEffectPlan plan)
        {
            bool observedAny = false;

            foreach (VideoStoryEffectSegment segment in plan.OrderedSegments)
            {
                if (segment == null)
                    continue;

                // Blank keys are ignored, and any single non-node key makes the whole check fail.
                if (!string.IsNullOrWhiteSpace(segment.PrimaryPhaseKey))
                {
                    if (!IsNodePhaseKey(segment.PrimaryPhaseKey))
                        return false;

                    observedAny = true;
                }

                if (!string.IsNullOrWhiteSpace(segment.SecondaryPhaseKey))
                {
                    if (!IsNodePhaseKey(segment.SecondaryPhaseKey))
                        return false;

                    observedAny = true;
                }
            }

            // A plan whose keys are all blank returns false.
            return observedAny;
        }

        private static string FormatProofPhaseKey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "-";

            // Example: "Node:3" becomes "Node(3)".
            if (value.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
                return value.Replace("Node:", "Node(") + ")";

            return value;
        }

        private static string NormalizeExplainabilityPhaseKey(string? value)
        {
            // Same format as the proof key: blank becomes "-", and "Node:2" becomes "Node(2)".
            if (string.IsNullOrWhiteSpace(value))
                return "-";

            if (value.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
                return value.Replace("Node:", "Node(") + ")";

            return value;
        }

        /// <summary>
        /// Appends with "; " unless the text is already there as a substring, so repeated runs do
        /// not grow the summary.
        /// </summary>
        private static string MergeSummary(string? current, string next)
        {
            // A blank next returns current unchanged, even when current is null.
            if (string.IsNullOrWhiteSpace(next))
                return current;

            if (string.IsNullOrWhiteSpace(current))
                return next;

            // The check is an ordinal substring test, so text contained in a longer entry is not
            // added again.
            if (!current.Contains(next, StringComparison.Ordinal))
                return current + "; " + next;

            return current;
        }

        /// <summary>
        /// Video sources keep their own timing: one carrier segment per clip, laid end to end, with
        /// no beats and no transitions.
        /// </summary>
        private static VideoStoryEffectPlan BuildVideoSourceStructurePlan(
            VideoStoryCardData story,
            double total,
            IReadOnlyList<StoryMediaUnit> videoSourceUnits)
        {
            // A null card uses the Global mode.
            SceneDirectorBaseMotionMode mode =
                SceneDirectorBaseMotionModeHelper.Normalize(story?.SceneDirectorBaseMotionMode ?? SceneDirectorBaseMotionMode.Global);
            bool baseMotionEnabled = SceneDirectorBaseMotionModeHelper.IsEnabled(mode);
            string baseMotionLabel = SceneDirectorBaseMotionModeHelper.GetLabel(mode);
            // With base motion disabled, every carrier renders pass-through.
            string carrierEffectId = baseMotionEnabled
                ? ResolveVideoSourceFinalBaseMotionEffectId(story)
                : "VS|PassThrough";

            bool beatLabCarrier = story?.IsBeatLabTrueOverlayCarrierMode() == true;

            // Beats and metamorphosis are off: beat 1 is 0, later beats are unset, and the plan is
            // marked as locked truth.
            var plan = new VideoStoryEffectPlan
            {
                BeatModeEnabled = false,
                MetamorphosisEnabled = false,
                TotalDurationSeconds = total,
                DefaultMotionEffectId = carrierEffectId,
                Beat1Seconds = 0,
                Beat2Seconds = null,
                Beat3Seconds = null,
                PlanSource = "VIDEO_SOURCE_STRUCTURE",
                ActivationReason = baseMotionEnabled
                    ? $"VideoSourceMode; Video timeline is preserved; Scene Director Base Motion is set to {baseMotionLabel}."
                    : "VideoSourceMode; Video timeline is preserved; Base Motion is disabled by Scene Director.",
                PlanSummary = $"VideoSourceMode; Sources={videoSourceUnits.Count}; Duration={total:F3}; BaseMotion={baseMotionLabel}; Carrier={carrierEffectId}",
                OwnerChainSummary = "VideoSourceTimeline>SceneDirectorProjection>Renderer",
                DeliveryPlanSummary = "Video source timeline with Scene Director visual overlay support",
                TruthState = "VideoSourceTimeline",
                DirectorTruthLocked = true,
                SequenceScaleReady = true,
                GmadUiState = "SkippedForVideoSourceMode",
                GmadReadinessSummary = baseMotionEnabled
                    ? "Video source mode keeps original timing; final Base Motion is user-enabled."
                    : "Video source mode keeps original motion.",
                GmadRenderProofSummary = baseMotionEnabled
                    ? "Hook visual mapping is skipped for video sources; final Base Motion is an explicit Scene Director render choice."
                    : "Base Motion and Hook visual mapping are skipped for video sources.",
                GmadFallbackSummary = "SkippedForVideoSourceMode"
            };

            double cursor = 0.0;
            int segmentIndex = 0;
            // At least 1, so the even-share division below never divides by zero.
            int unitCount = Math.Max(1, videoSourceUnits.Count);

            foreach (StoryMediaUnit unit in videoSourceUnits)
            {
                // The resolved duration wins, and the source duration is used only when the
                // resolved one is 0.001 s or less.
                double duration = unit.ResolvedDurationSeconds > 0.001
                    ? unit.ResolvedDurationSeconds
                    : unit.SourceDurationSeconds;

                // A clip of unknown length gets an even share of the timeline.
                if (duration <= 0.001)
                    duration = total / unitCount;

                // Each clip starts where the previous kept clip ended.
                double start = Math.Max(0.0, cursor);
                // Clips past the end are cut at total, and clips that start at or after total are
                // skipped.
                double end = Math.Min(Math.Max(start + 0.001, start + duration), total);
                if (end <= start + 0.001)
                    continue;

                // Each segment gets a fresh dictionary, so the carriers do not share params.
                var effectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["structureOnlyCarrier"] = 1.0,
                    ["hookVisualSuppressed"] = 1.0,
                    ["sceneDirectorVisualOwner"] = 0.0,
                    ["sceneDirectorApplied"] = 0.0,
                    ["sceneDirectorStructureCarrier"] = 1.0,
                    ["sceneDirectorVideoCarrier"] = 1.0,
                    ["videoSourceMode"] = 1.0,
                    ["baseMotionForceOff"] = baseMotionEnabled ? 0.0 : 1.0,
                    ["baseMotionUnderlaySuppressed"] = baseMotionEnabled ? 0.0 : 1.0,
                    ["baseMotionIntensity"] = baseMotionEnabled ? 0.58 : 0.0,
                    ["sceneDirectorCarrierStartSec"] = start,
                    ["sceneDirectorCarrierEndSec"] = end,
                    ["sceneDirectorCarrierPreservedHookMotion"] = baseMotionEnabled ? 1.0 : 0.0,
                    ["sceneDirectorBaseBoundary"] = 0.0,
                    ["videoSourceOrderIndex"] = unit.OrderIndex,
                    ["BeatLabTrueOverlayCarrier"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabFxOverlayOnly"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabCarrierContinuity"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabNoEffectSegmentDecode"] = beatLabCarrier ? 1.0 : 0.0
                };

                // Applied after the literal keys, with video source mode on.
                SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(effectParams, mode, videoSourceMode: true);

                // segmentIndex counts added segments only, so the ids and Video:n keys stay
                // consecutive when a clip is skipped.
                var segment = new VideoStoryEffectSegment
                {
                    Id = $"video-source-carrier-{segmentIndex}",
                    Role = VideoStoryEffectRole.Motion,
                    Phase = ResolveVideoSourceCarrierPhase(segmentIndex, unitCount),
                    Ownership = VideoStoryEffectOwnership.MotionDefault,
                    StartSeconds = start,
                    EndSeconds = end,
                    EffectId = carrierEffectId,
                    FadeOutSeconds = 0.0,
                    PrimaryPhaseKey = $"Video:{segmentIndex}",
                    SecondaryPhaseKey = null,
                    AllowClipOverride = false,
                    ProtectTransitionWindow = false,
                    ExecutorSummary = "VideoSourcePassThroughCarrier",
                    TransitionPurposeSummary = "Video source timeline carrier",
                    PhaseExplainabilitySummary = "Original video motion is preserved; Scene Director visuals may be layered on top.",
                    EffectParams = effectParams,
                    EffectLayers = new List<VideoStoryEffectLayer>
                    {
                        new VideoStoryEffectLayer
                        {
                            // The layer gets its own copy of the segment params, taken after the
                            // mode was applied.
                            Role = StoryEffectFamilyRole.Base,
                            EffectId = carrierEffectId,
                            EffectParams = new Dictionary<string, double>(effectParams, StringComparer.OrdinalIgnoreCase),
                            StartOffsetNormalized = 0.0,
                            EndOffsetNormalized = 1.0,
                            IntensityWeight = 1.0,
                            ExecutionOrder = 0,
                            AllowSuppression = true,
                            Notes = baseMotionEnabled
                                ? "Video source carrier with explicit Scene Director final Base Motion"
                                : "Video source pass-through carrier"
                        }
                    }
                };

                plan.Add(segment);
                // The cursor moves to the clipped end. Once it reaches the total, every later clip
                // is skipped.
                cursor = end;
                segmentIndex++;
            }

            // If every clip was skipped, one full-length carrier keeps the plan renderable.
            if (plan.Segments.Count == 0)
            {
                // The fallback params lack the per-clip keys such as the order index and the base
                // boundary.
                var effectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["structureOnlyCarrier"] = 1.0,
                    ["hookVisualSuppressed"] = 1.0,
                    ["sceneDirectorStructureCarrier"] = 1.0,
                    ["sceneDirectorVideoCarrier"] = 1.0,
                    ["videoSourceMode"] = 1.0,
                    ["baseMotionForceOff"] = baseMotionEnabled ? 0.0 : 1.0,
                    ["baseMotionUnderlaySuppressed"] = baseMotionEnabled ? 0.0 : 1.0,
                    ["baseMotionIntensity"] = baseMotionEnabled ? 0.58 : 0.0,
                    ["sceneDirectorCarrierStartSec"] = 0.0,
                    ["sceneDirectorCarrierEndSec"] = total,
                    ["sceneDirectorCarrierPreservedHookMotion"] = baseMotionEnabled ? 1.0 : 0.0,
                    ["BeatLabTrueOverlayCarrier"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabFxOverlayOnly"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabCarrierContinuity"] = beatLabCarrier ? 1.0 : 0.0,
                    ["BeatLabNoEffectSegmentDecode"] = beatLabCarrier ? 1.0 : 0.0
                };

                SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(effectParams, mode, videoSourceMode: true);

                // Spans the whole timeline as scene A with the first carrier id.
                plan.Add(new VideoStoryEffectSegment
                {
                    Id = "video-source-carrier-0",
                    Role = VideoStoryEffectRole.Motion,
                    Phase = VideoStoryScenePhase.SceneA,
                    Ownership = VideoStoryEffectOwnership.MotionDefault,
                    StartSeconds = 0.0,
                    EndSeconds = Math.Max(0.001, total),
                    EffectId = carrierEffectId,
                    PrimaryPhaseKey = "Video:0",
                    AllowClipOverride = false,
                    ExecutorSummary = "VideoSourcePassThroughCarrierFallback",
                    TransitionPurposeSummary = "Video source timeline carrier fallback",
                    EffectParams = effectParams,
                    EffectLayers = new List<VideoStoryEffectLayer>
                    {
                        new VideoStoryEffectLayer
                        {
                            Role = StoryEffectFamilyRole.Base,
                            EffectId = carrierEffectId,
                            EffectParams = new Dictionary<string, double>(effectParams, StringComparer.OrdinalIgnoreCase),
                            StartOffsetNormalized = 0.0,
                            EndOffsetNormalized = 1.0,
                            IntensityWeight = 1.0,
                            ExecutionOrder = 0,
                            AllowSuppression = true,
                            Notes = baseMotionEnabled
                                ? "Video source carrier fallback with explicit Scene Director final Base Motion"
                                : "Video source pass-through carrier fallback"
                        }
                    }
                });
            }

            // Logs the source count and the segment count, which differ when clips were skipped or
            // the fallback was used.
            Log.Information(
                "[VS_VIDEO_SOURCE_STRUCTURE_PLAN] Sources={Sources} Duration={Duration:F3} Segments={Segments} BaseMotion={BaseMotion} Carrier={Carrier}",
                videoSourceUnits.Count,
                total,
                plan.Segments.Count,
                baseMotionEnabled ? "On" : "Off",
                carrierEffectId);

            if (beatLabCarrier)
            {
                Log.Information("[BEAT_LAB_CARRIER_CONTINUITY_PROOF] Duration={Duration:F3} StructureSegments={Segments} Loops=false SegmentReplacement=false RawVideoSourceEnabled=true FxOverlayOnly=true",
                    total,
                    plan.Segments.Count);
                // Counts the segments whose structure-only flag is at least 0.5, and sums the
                // layers over all segments.
                Log.Information("[BEAT_LAB_RENDER_PLAN_SHAPE_PROOF] StructureCarriers={StructureCarriers} SceneDirectorVisualSegments=0 FxLayers={FxLayers} PlanSource={PlanSource}",
                    plan.Segments.Count(x => x.EffectParams != null && x.EffectParams.TryGetValue("structureOnlyCarrier", out double v) && v >= 0.5),
                    plan.Segments.Sum(x => x.EffectLayers?.Count ?? 0),
                    plan.PlanSource);
            }

            return plan;
        }

        /// <summary>
        /// Only a real global motion effect carries into video mode; anything else uses the anchor
        /// flow.
        /// </summary>
        private static string ResolveVideoSourceFinalBaseMotionEffectId(VideoStoryCardData story)
        {
            string globalEffectId = story?.GlobalEffectId;
            // Unlike NormalizeEffectId, the registry is not consulted here, so any id with the
            // "VS|Motion." prefix is accepted.
            if (!string.IsNullOrWhiteSpace(globalEffectId)
                && globalEffectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
                && !VideoStoryEffectCatalog.IsPassThrough(globalEffectId)
                && !VideoStoryEffectCatalog.IsTransition(globalEffectId))
            {
                return globalEffectId;
            }

            return "VS|Motion.CineAnchorFlow";
        }

        /// <summary>
        /// First clip is A, last is C and the rest are B; a single clip is A.
        /// </summary>
        private static VideoStoryScenePhase ResolveVideoSourceCarrierPhase(int index, int totalUnits)
        {
            if (index <= 0)
                return VideoStoryScenePhase.SceneA;

            // Example: three clips map to A, B and C, and two clips map to A and C.
            if (index >= totalUnits - 1)
                return VideoStoryScenePhase.SceneC;

            return VideoStoryScenePhase.SceneB;
        }
    }
}
