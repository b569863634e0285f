/*
 * Describes how one action family's micro-life effects may run: which effect roles are permitted,
 * how far each role's weight may go, padding around the active window, and per-role segment
 * budgets. AllowsRole and ClampWeight turn a segment role into a yes/no answer and a capped
 * weight. All properties are init-only, so every value is fixed at construction and the catalog
 * can hand out shared instances.
 */
using System;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects
{
    public sealed class MicroLifeExecutorPolicy
    {
        public GmadActionFamily Family { get; init; }
        public string Label { get; init; } = string.Empty;
        public MicroLifeExecutionMode Mode { get; init; }
        public double LeadPadSeconds { get; init; } = 0.12;
        public double TailPadSeconds { get; init; } = 0.24;
        public double AmbientWeightMultiplier { get; init; } = 0.62;
        public double MotionWeightCap { get; init; } = 0.92;
        /// <summary>
        /// Reveal and transition caps have no initializer and stay 0 unless set, so ClampWeight
        /// returns 0 for those roles.
        /// </summary>
        public double RevealWeightCap { get; init; }
        public double TransitionWeightCap { get; init; }
        public double PayoffWeightCap { get; init; } = 0.72;
        public double MinMotionWeight { get; init; } = 0.40;
        public double MinPeakMotionWeight { get; init; } = 0.66;
        public double MinPeakAccentWeight { get; init; } = 0.72;
        public bool AllowMotion { get; init; } = true;
        public bool AllowReveal { get; init; }
        public bool AllowTransition { get; init; }
        public bool AllowPayoffAccent { get; init; }
        public bool SuppressTransitionsDuringActiveWindow { get; init; } = true;
        public bool SuppressBaseMotionOnPeak { get; init; }
        public int MaxMotionSegments { get; init; } = 2;
        public int MaxAccentSegments { get; init; } = 1;
        public bool PreserveReadability { get; init; } = true;

        /// <summary>
        /// AmbientWithAccentPeak satisfies both this and IsAccentPreferred, so the two flags are
        /// not exclusive.
        /// </summary>
        public bool IsAmbientPreferred => Mode is MicroLifeExecutionMode.AmbientAuto or MicroLifeExecutionMode.AmbientWithAccentPeak;
        public bool IsAccentPreferred => Mode is MicroLifeExecutionMode.AccentOnly or MicroLifeExecutionMode.AmbientWithAccentPeak;

        public bool AllowsRole(VideoStoryEffectRole role)
        {
            // Any role other than the four listed is refused.
            return role switch
            {
                VideoStoryEffectRole.Motion => AllowMotion,
                VideoStoryEffectRole.Reveal => AllowReveal,
                VideoStoryEffectRole.Transition => AllowTransition,
                VideoStoryEffectRole.PayoffAccent => AllowPayoffAccent,
                _ => false
            };
        }

        public double ClampWeight(VideoStoryEffectRole role, double weight)
        {
            var cap = role switch
            {
                VideoStoryEffectRole.Motion => MotionWeightCap,
                VideoStoryEffectRole.Reveal => RevealWeightCap,
                VideoStoryEffectRole.Transition => TransitionWeightCap,
                VideoStoryEffectRole.PayoffAccent => PayoffWeightCap,
                _ => 0
            };

            // Clamps into [0, cap]. For example, a Motion weight of 1.2 with the default cap 0.92
            // gives 0.92, and -0.3 gives 0. An unlisted role gets cap 0 and so always yields 0. A
            // negative cap would make Math.Clamp throw, because min would exceed max.
            return Math.Clamp(weight, 0, cap);
        }
    }
}
