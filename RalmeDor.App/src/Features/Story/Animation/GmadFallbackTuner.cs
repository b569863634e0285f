/*
 * Post-processes a GMAD plan snapshot after planning. It clamps the target geometry, then runs one
 * ordered chain of checks and returns a sentence saying what happened. A check can leave the
 * snapshot alone, soften a selected action to ambient carry through DowngradeToAmbient, or mark it
 * blocked through Block. Both helpers write status, reason and timing approval into the same
 * snapshot object, so the caller sees the change through the snapshot it passed in. The first
 * matching check wins, so their order decides the outcome.
 */
using System;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Animation
{
    public static class GmadFallbackTuner
    {
        public static string Apply(GmadPlanSnapshot snapshot, VideoStoryCardData story)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (story == null) throw new ArgumentNullException(nameof(story));

            // Clamping runs before the enabled check, so even a disabled card leaves with anchors
            // in 0.08..0.92 and radius in 0.08..0.42; an AnchorX of 1.3, for example, becomes
            // 0.92.
            NormalizeTarget(snapshot);

            if (!snapshot.Settings.Enabled)
            {
                return "GMAD disabled on card settings.";
            }

            if (snapshot.Resolution.Status == GmadPlanStatus.NoSignal || snapshot.Resolution.Status == GmadPlanStatus.WeakSignal)
            {
                return "No fallback applied. The system stayed conservative because no usable cue contract exists.";
            }

            if (snapshot.Resolution.Status == GmadPlanStatus.BlockedByCooldown ||
                snapshot.Resolution.Status == GmadPlanStatus.BlockedByTiming)
            {
                return string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason)
                    ? "GMAD stayed blocked by an upstream rule."
                    : snapshot.Resolution.ResolutionReason;
            }

            bool heavyFamily = IsHeavyFamily(snapshot.Resolution.PrimaryFamily);
            // A missing PrimaryCue never compares equal to Weak, so then only the score decides:
            // 0.80 counts as weak, 0.82 does not.
            bool weakPrimary = snapshot.Resolution.PrimaryCue?.Strength == GmadCueStrength.Weak ||
                               snapshot.Resolution.PrimaryScore < 0.82;
            // The <= comparison relies on the numeric order of the GmadTargetConfidence values, so
            // None and Weak both count as weak binding.
            bool weakBinding = snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.None ||
                               snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Weak;

            // Timing is checked before any target or cue rule, so a vetoed action is softened or
            // blocked here whatever its status. A non-empty VetoReason vetoes even when IsApproved
            // is true.
            if (!snapshot.Timing.IsApproved || !string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
            {
                string vetoReason = string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason)
                    ? "Timing law rejected the current action."
                    : snapshot.Timing.VetoReason;

                if (snapshot.Settings.AllowAmbientCarry && !snapshot.HookAuthorityLocked)
                {
                    DowngradeToAmbient(snapshot, $"Timing fallback: {vetoReason}");
                    return $"Ambient fallback applied because timing was unsafe. {vetoReason}";
                }

                Block(snapshot, $"Render blocked by timing: {vetoReason}");
                return $"Render blocked because timing stayed unsafe. {vetoReason}";
            }

            // Weak binding only matters in strict mode; without StrictTargetBinding, a selected
            // action with no target goes on to the cue checks.
            if (snapshot.Resolution.Status == GmadPlanStatus.Selected && weakBinding && snapshot.Settings.StrictTargetBinding)
            {
                if (snapshot.Settings.AllowAmbientCarry && !snapshot.HookAuthorityLocked)
                {
                    DowngradeToAmbient(snapshot, "Target confidence is too weak for a creator-facing visible action.");
                    return "Ambient fallback applied because the target binding stayed too weak.";
                }

                Block(snapshot, "Target confidence is too weak for strict binding mode.");
                return "Render blocked because the target binding stayed too weak.";
            }

            if (snapshot.Resolution.Status == GmadPlanStatus.Selected && weakPrimary && heavyFamily)
            {
                // Only a weak cue strength with a high score can pass here. If the weakness came
                // from a score below 0.82, the 0.86 threshold cannot be met, so that case always
                // reaches the downgrade.
                if (!snapshot.HookAuthorityLocked &&
                    snapshot.Resolution.PrimaryScore >= 0.86 && snapshot.TargetBinding.Confidence >= GmadTargetConfidence.Medium)
                {
                    // After normalization the radius is at least 0.08, so 0.08 becomes 0.12. A
                    // radius of 0.40 would give 0.44 but is capped at 0.42.
                    snapshot.TargetBinding.Radius = Math.Clamp(snapshot.TargetBinding.Radius + 0.04, 0.10, 0.42);
                    snapshot.Resolution.ResolutionReason = "Heavy family survived weak-cue hardening because the score stayed high enough for visible output.";
                    return "Weak cue was tolerated because the selected family still scored high enough for visible output.";
                }

                DowngradeToAmbient(snapshot, "Heavy family was selected from a weak cue, so the action was softened to ambient carry.");
                return "Ambient fallback applied because a heavy family was only weakly promised by narration.";
            }

            // Even when the cue was strong enough above, a heavy family whose target came from
            // fallback binding is still softened.
            if (snapshot.Resolution.Status == GmadPlanStatus.Selected && snapshot.TargetBinding.UsedFallback && heavyFamily)
            {
                DowngradeToAmbient(snapshot, "Heavy fallback stayed too uncertain for creator-facing output.");
                return "Ambient fallback applied because a heavy family depended on fallback targeting.";
            }

            if (snapshot.Resolution.Status == GmadPlanStatus.Ambient)
            {
                return "Ambient carry preserved by policy. No extra fallback was needed.";
            }

            return "No fallback applied. GMAD stayed inside production-safe bounds.";
        }

        private static void NormalizeTarget(GmadPlanSnapshot snapshot)
        {
            snapshot.TargetBinding.AnchorX = Math.Clamp(snapshot.TargetBinding.AnchorX, 0.08, 0.92);
            snapshot.TargetBinding.AnchorY = Math.Clamp(snapshot.TargetBinding.AnchorY, 0.08, 0.92);
            snapshot.TargetBinding.Radius = Math.Clamp(snapshot.TargetBinding.Radius, 0.08, 0.42);
        }

        private static bool IsHeavyFamily(GmadActionFamily family)
        {
            return family is GmadActionFamily.PulseSweep or GmadActionFamily.ParticleSwarm or GmadActionFamily.ReflectionTrain or GmadActionFamily.GlassBend or GmadActionFamily.WarpShimmer or GmadActionFamily.SpecimenInspect or GmadActionFamily.RefractionSlice;
        }

        /// <summary>
        /// Setting timing to approved lets GmadFamilyAvailabilityService count the ambient carry as
        /// renderable; any existing VetoReason is left in place.
        /// </summary>
        private static void DowngradeToAmbient(GmadPlanSnapshot snapshot, string reason)
        {
            snapshot.Resolution.Status = GmadPlanStatus.Ambient;
            snapshot.Resolution.ResolutionReason = reason;
            snapshot.Timing.IsApproved = true;
        }

        /// <summary>
        /// Every block is recorded as BlockedByTiming, including the target-binding case. The
        /// reason is always appended to BlockedReasons, but an earlier VetoReason is kept rather
        /// than overwritten.
        /// </summary>
        private static void Block(GmadPlanSnapshot snapshot, string reason)
        {
            snapshot.Resolution.Status = GmadPlanStatus.BlockedByTiming;
            snapshot.Resolution.ResolutionReason = reason;
            snapshot.Resolution.BlockedReasons.Add(reason);
            snapshot.Timing.IsApproved = false;
            if (string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
            {
                snapshot.Timing.VetoReason = reason;
            }
        }
    }
}
