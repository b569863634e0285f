/*
 * Turns a GMAD plan snapshot, plus the session's preview and render plans, into one availability
 * report. Evaluate fills each field through its own resolver. Family state comes from the plan
 * status, executor data from a capability registry the service owns, and target certainty from the
 * binding. Preview visibility compares the action's time range with a head window parsed from the
 * plan summary, and render trust compares the preview and render parity fingerprints. BuildReason
 * then picks the first problem in a fixed priority order.
 */
using System;
using System.Globalization;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Animation
{
    public sealed class GmadFamilyAvailabilityService
    {
        private readonly GmadCapabilityRegistry _registry = new();

        public GmadFamilyAvailabilitySnapshot Evaluate(
            VideoStoryCardData story,
            StoryRevealSessionState state,
            VideoStoryEffectPlan? plan,
            GmadPlanSnapshot snapshot,
            bool isRenderPlan)
        {
            var availability = new GmadFamilyAvailabilitySnapshot();
            // A missing snapshot yields a report with only Reason and Summary set; every other
            // field keeps its default.
            if (snapshot == null)
            {
                availability.Reason = "No GMAD snapshot exists yet.";
                availability.Summary = availability.Reason;
                return availability;
            }

            availability.Family = snapshot.Resolution.PrimaryFamily;
            availability.PlanStatus = snapshot.Resolution.Status;
            availability.FamilyState = ResolveFamilyState(snapshot);
            availability.ExecutorAvailability = _registry.ResolveExecutorAvailability(snapshot.Resolution.PrimaryFamily);
            availability.TargetCertainty = ResolveTarget(snapshot.TargetBinding);
            availability.PreviewVisibility = ResolvePreviewVisibility(state, plan, snapshot, isRenderPlan);
            availability.RenderTrust = ResolveRenderTrust(state, plan, isRenderPlan);
            availability.RequiresDedicatedExecutor = _registry.RequiresDedicatedExecutor(snapshot.Resolution.PrimaryFamily);
            availability.IsFallbackOnly = snapshot.Resolution.Status == GmadPlanStatus.Ambient || snapshot.TargetBinding.UsedFallback;
            // Renderable needs approved timing, an executor that is not Unavailable, and some
            // target; preview visibility and render trust do not affect it.
            availability.IsRenderable = snapshot.Timing.IsApproved &&
                                        availability.ExecutorAvailability != GmadExecutorAvailabilityState.Unavailable &&
                                        availability.TargetCertainty != GmadVisualTargetCertaintyState.NoTarget;
            availability.Reason = BuildReason(snapshot, availability);
            availability.Summary =
                $"Family={availability.FamilyState}; Executor={availability.ExecutorAvailability}; Target={availability.TargetCertainty}; Preview={availability.PreviewVisibility}; Render={availability.RenderTrust}";
            return availability;
        }

        private static GmadFamilyAvailabilityState ResolveFamilyState(GmadPlanSnapshot snapshot)
        {
            // A Selected plan becomes FallbackOnly when the PrimaryLooksFallback heuristic
            // matches; any status not listed falls to PlannedOnly.
            return snapshot.Resolution.Status switch
            {
                GmadPlanStatus.Selected => snapshot.PrimaryLooksFallback()
                    ? GmadFamilyAvailabilityState.FallbackOnly
                    : GmadFamilyAvailabilityState.VisibleSelected,
                GmadPlanStatus.Ambient => GmadFamilyAvailabilityState.AmbientOnly,
                GmadPlanStatus.NoSignal or GmadPlanStatus.WeakSignal => GmadFamilyAvailabilityState.NoInputSignal,
                GmadPlanStatus.BlockedByCooldown or GmadPlanStatus.BlockedByTiming => GmadFamilyAvailabilityState.Blocked,
                _ => GmadFamilyAvailabilityState.PlannedOnly
            };
        }

        private static GmadVisualTargetCertaintyState ResolveTarget(GmadTargetBinding? binding)
        {
            if (binding == null || binding.PrimaryTarget == GmadTargetKind.None || binding.Confidence == GmadTargetConfidence.None)
            {
                return GmadVisualTargetCertaintyState.NoTarget;
            }

            // Fallback binding outranks confidence, so a High-confidence binding that used
            // fallback still reports FallbackTarget.
            if (binding.UsedFallback)
            {
                return GmadVisualTargetCertaintyState.FallbackTarget;
            }

            return binding.Confidence switch
            {
                GmadTargetConfidence.High => GmadVisualTargetCertaintyState.StrongVisualTarget,
                GmadTargetConfidence.Medium => GmadVisualTargetCertaintyState.SoftTarget,
                GmadTargetConfidence.Weak => GmadVisualTargetCertaintyState.FallbackTarget,
                _ => GmadVisualTargetCertaintyState.NoTarget
            };
        }

        private static GmadPreviewVisibilityState ResolvePreviewVisibility(
            StoryRevealSessionState? state,
            VideoStoryEffectPlan? plan,
            GmadPlanSnapshot snapshot,
            bool isRenderPlan)
        {
            if (!snapshot.Timing.IsApproved)
            {
                return GmadPreviewVisibilityState.TimingRejected;
            }

            // For a render plan, the passed plan is the render side, so the head window comes from
            // the session's preview plan. Otherwise the passed plan is preferred, with the session
            // preview plan as backup.
            var effectivePlan = isRenderPlan ? state?.PreviewPlan : (plan ?? state?.PreviewPlan);
            if (effectivePlan == null)
            {
                return GmadPreviewVisibilityState.Unknown;
            }

            double headStart = 0;
            double headEnd = effectivePlan.TotalDurationSeconds;
            // Without a parsable HeadWindow marker, the whole plan counts as the head. A plan
            // duration of 0.01 s or less falls back to the extraction timeline duration, or 0 if
            // that is absent.
            if (!TryResolveHeadWindow(effectivePlan.PlanSummary, out headStart, out headEnd))
            {
                headStart = 0;
                headEnd = effectivePlan.TotalDurationSeconds > 0.01
                    ? effectivePlan.TotalDurationSeconds
                    : snapshot.Extraction?.Timeline?.TotalDurationSeconds ?? 0;
            }

            // An empty or inverted window, such as 0->0, can show nothing and is reported as
            // timing-rejected.
            if (headEnd <= headStart + 0.001)
            {
                return GmadPreviewVisibilityState.TimingRejected;
            }

            // Each bound allows 0.001 s of slack. With a head of 0->4 and an action of 3.5->5, the
            // end exceeds 4.001, so the overlap check runs: 3.5..4 is 0.5 s wide, giving
            // PartiallyPreviewed.
            if (snapshot.Timing.StartSeconds >= headStart - 0.001 && snapshot.Timing.EndSeconds <= headEnd + 0.001)
            {
                return GmadPreviewVisibilityState.InsidePreviewHead;
            }

            double overlapStart = Math.Max(headStart, snapshot.Timing.StartSeconds);
            double overlapEnd = Math.Min(headEnd, snapshot.Timing.EndSeconds);
            return overlapEnd > overlapStart + 0.001
                ? GmadPreviewVisibilityState.PartiallyPreviewed
                : GmadPreviewVisibilityState.OutsidePreviewHead;
        }

        private static GmadRenderTrustState ResolveRenderTrust(
            StoryRevealSessionState? state,
            VideoStoryEffectPlan? plan,
            bool isRenderPlan)
        {
            // Left is always the preview side and right the render side. With isRenderPlan, the
            // passed plan supplies the render fingerprint and the session supplies the preview
            // one; otherwise the roles swap.
            var leftFingerprint = !isRenderPlan ? plan?.GmadParityFingerprint : state?.PreviewPlan?.GmadParityFingerprint;
            var rightFingerprint = isRenderPlan ? plan?.GmadParityFingerprint : state?.RenderPlan?.GmadParityFingerprint;
            var snapshot = GmadParityVerifier.Compare(leftFingerprint, rightFingerprint);
            if (!snapshot.HasBothFingerprints)
            {
                return GmadRenderTrustState.Unknown;
            }

            return snapshot.IsMatch ? GmadRenderTrustState.Trusted : GmadRenderTrustState.Broken;
        }

        /// <summary>
        /// Parses a segment like HeadWindow=1.5-&gt;4 into 1.5 and 4. The marker is matched in any
        /// case, the segment ends at ';' or the string end, and parsing uses invariant culture, so
        /// a decimal comma fails. A missing marker, a part count other than two (as in 0-&gt;,
        /// where the empty entry is dropped) or a failed parse returns false, and the caller then
        /// resets the values.
        /// </summary>
        private static bool TryResolveHeadWindow(string? summary, out double startSeconds, out double endSeconds)
        {
            startSeconds = 0;
            endSeconds = 0;
            if (string.IsNullOrWhiteSpace(summary))
            {
                return false;
            }

            var markerIndex = summary.IndexOf("HeadWindow=", StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return false;
            }

            var valueStart = markerIndex + "HeadWindow=".Length;
            var valueEnd = summary.IndexOf(';', valueStart);
            var value = valueEnd >= 0 ? summary[valueStart..valueEnd] : summary[valueStart..];
            var parts = value.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out startSeconds) &&
                   double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out endSeconds);
        }

        /// <summary>
        /// Order of precedence: timing veto, missing executor, no target, action outside the
        /// preview head, unknown parity, then the resolution reason. PartiallyPreviewed and Broken
        /// trust produce no reason of their own.
        /// </summary>
        private static string BuildReason(GmadPlanSnapshot snapshot, GmadFamilyAvailabilitySnapshot availability)
        {
            // A veto only counts while timing is unapproved, so veto text left behind by an
            // ambient downgrade is not shown.
            if (!snapshot.Timing.IsApproved && !string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
            {
                return snapshot.Timing.VetoReason;
            }

            if (availability.ExecutorAvailability == GmadExecutorAvailabilityState.Unavailable)
            {
                return "The selected family has no visible executor in the current runtime.";
            }

            if (availability.TargetCertainty == GmadVisualTargetCertaintyState.NoTarget)
            {
                return "The selected family has no trustworthy visual target.";
            }

            if (availability.PreviewVisibility == GmadPreviewVisibilityState.OutsidePreviewHead)
            {
                return "The current preview window does not include the planned GMAD action range.";
            }

            if (availability.RenderTrust == GmadRenderTrustState.Unknown)
            {
                return "Preview/render parity is missing, so the creator cannot trust the score yet.";
            }

            return string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason)
                ? "GMAD availability has been evaluated."
                : snapshot.Resolution.ResolutionReason;
        }
    }

    internal static class GmadPlanSnapshotTruthExtensions
    {
        /// <summary>
        /// The reason text is searched for fallback or restrained confidence in any letter case,
        /// alongside the fallback-binding and Ambient-status checks.
        /// </summary>
        public static bool PrimaryLooksFallback(this GmadPlanSnapshot snapshot)
        {
            return snapshot is not null &&
                   (snapshot.TargetBinding.UsedFallback ||
                    snapshot.Resolution.Status == GmadPlanStatus.Ambient ||
                    snapshot.Resolution.ResolutionReason.Contains("fallback", StringComparison.OrdinalIgnoreCase) ||
                    snapshot.Resolution.ResolutionReason.Contains("restrained confidence", StringComparison.OrdinalIgnoreCase));
        }
    }
}
