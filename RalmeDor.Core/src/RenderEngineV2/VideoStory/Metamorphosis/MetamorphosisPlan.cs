/*
 * Turns a story card's beat times and per-transition settings into a plan of three still phases
 * separated by two timed transition windows, or into a disabled plan that carries a reason.
 * TryBuild first runs MetamorphosisValidator, which supplies the story end time. It then uses
 * BuildTransitionWindow to build the first window from Beat2 toward Beat3 and the second from
 * Beat3 toward the story end, rejecting either window if it is shorter than
 * MetamorphosisDefaults.MinWindowSec. Next, the phase lengths are measured from the gaps around
 * the windows, reconciled against the story end, and raised to a minimum. On every failure path
 * the out plan and disabledReason carry the same message and the method returns false.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis
{
    /// <summary>
    /// The plan cannot change once built, because every property has an init setter. A disabled
    /// plan keeps zero times and empty image paths.
    /// </summary>
    public sealed class MetamorphosisPlan
    {
        public bool Enabled { get; init; }
        public string DisabledReason { get; init; } = string.Empty;

        public string StartImagePath { get; init; } = string.Empty;
        public string MidImagePath { get; init; } = string.Empty;
        public string EndImagePath { get; init; } = string.Empty;

        public double StoryEndSeconds { get; init; }
        public double PhaseASeconds { get; init; }
        public MetamorphosisTransitionWindow Transition1 { get; init; }
        public double PhaseBSeconds { get; init; }
        public MetamorphosisTransitionWindow Transition2 { get; init; }
        public double PhaseCSeconds { get; init; }

        /// <summary>
        /// Sums the five parts in play order; for example, 3 + 4 + 1 + 4 + 2 gives 14 seconds.
        /// </summary>
        public double TotalSeconds => PhaseASeconds + Transition1.DurationSec + PhaseBSeconds + Transition2.DurationSec + PhaseCSeconds;
    }

    public static class MetamorphosisPlanner
    {
        /// <summary>
        /// Both out values are always assigned, and disabledReason stays empty on success.
        /// </summary>
        public static bool TryBuild(
            RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData story,
            out MetamorphosisPlan plan,
            out string disabledReason)
        {
            // This placeholder makes plan assigned before any return; every path below replaces
            // it.
            plan = new MetamorphosisPlan { Enabled = false, DisabledReason = "Uninitialized." };
            disabledReason = string.Empty;

            if (!MetamorphosisValidator.TryValidate(
                story,
                out double storyEndSec,
                out var err))
            {
                disabledReason = err;
                plan = new MetamorphosisPlan { Enabled = false, DisabledReason = err };
                return false;
            }

            // The null-forgiving Value reads rely on the validator having succeeded. If a null got
            // through, Value would throw InvalidOperationException.
            double beat2 = story.Beat2StartSeconds!.Value;
            double beat3 = story.Beat3StartSeconds!.Value;

            // The seed falls back from DirectorSeed to TransitionSeed and then to a fixed
            // constant, so a story with zero in both still gets a nonzero, repeatable seed.
            int baseSeed = story.DirectorSeed != 0 ? story.DirectorSeed : (story.TransitionSeed != 0 ? story.TransitionSeed : 1337);
            int tr1Seed = baseSeed;
            // XOR with a nonzero constant always gives a value different from tr1Seed, yet it
            // comes from the same base, so both windows can be reproduced from one story seed.
            int tr2Seed = baseSeed ^ 0x5F356495;

            // The first window starts at Beat2, and passing Beat3 as nextBeatSec limits how late
            // it can end.
            var tr1 = BuildTransitionWindow(
                startSec: beat2,
                nextBeatSec: beat3,
                storyEndSec: storyEndSec,
                effectId: story.Beat1TransitionEffectId,
                durOverride: story.Beat1TransitionDurationSec,
                fadeOut: story.Beat1TransitionFadeOutSec,
                intensity: story.Beat1TransitionIntensity,
                seed: tr1Seed);

            if (tr1.DurationSec < MetamorphosisDefaults.MinWindowSec)
            {
                disabledReason = $"Transition1 window too small ({tr1.DurationSec:F3}s). Fix=Move Beat2 earlier or increase spacing.";
                plan = new MetamorphosisPlan { Enabled = false, DisabledReason = disabledReason };
                return false;
            }

            // Passing null for nextBeatSec makes the story end the limit for the second window
            // instead.
            var tr2 = BuildTransitionWindow(
                startSec: beat3,
                nextBeatSec: null,
                storyEndSec: storyEndSec,
                effectId: story.Beat2TransitionEffectId,
                durOverride: story.Beat2TransitionDurationSec,
                fadeOut: story.Beat2TransitionFadeOutSec,
                intensity: story.Beat2TransitionIntensity,
                seed: tr2Seed);

            if (tr2.DurationSec < MetamorphosisDefaults.MinWindowSec)
            {
                disabledReason = $"Transition2 window too small ({tr2.DurationSec:F3}s). Fix=Move Beat3 earlier or increase StoryEnd duration.";
                plan = new MetamorphosisPlan { Enabled = false, DisabledReason = disabledReason };
                return false;
            }

            // A pre-hook at or below 0.001 counts as none, and any larger value is limited to 2.5
            // seconds.
            double preHook = (story.PreHookDurationSec > 0.001) ? story.PreHookDurationSec : 0.0;
            preHook = MetamorphosisDefaults.Clamp(preHook, 0.0, 2.5);

            // Phase A is the time before the first window minus the pre-hook, never below zero.
            // The next two lines give the gap between the windows and the time after the second
            // window.
            double phaseAStart = Math.Max(0.0, tr1.StartSec - preHook);
            double transitionBetweenAB = Math.Max(0.0, tr2.StartSec - tr1.EndSec);
            double tailAfterTr2 = Math.Max(0.0, storyEndSec - tr2.EndSec);

            // Worked example, assuming each window's DurationSec equals its end minus its start:
            // windows 4–8 and 9–13 with story end 14 and pre-hook 1 give 3 + 4 + 1 + 4 + 1 = 13.
            // That leaves a delta of 1, which the next step adds to the tail so the total is 14
            // again.
            double measured = phaseAStart + tr1.DurationSec + transitionBetweenAB + tr2.DurationSec + tailAfterTr2;
            double delta = storyEndSec - measured;
            // Only differences above half a millisecond are corrected, and the whole correction
            // goes into the tail, kept at zero or above.
            if (Math.Abs(delta) > 0.0005)
            {
                tailAfterTr2 = Math.Max(0.0, tailAfterTr2 + delta);
            }

            // Each phase is raised to at least MinPhaseSec after the reconciliation, and the added
            // time is not taken back from any other phase.
            phaseAStart = Math.Max(MetamorphosisDefaults.MinPhaseSec, phaseAStart);
            transitionBetweenAB = Math.Max(MetamorphosisDefaults.MinPhaseSec, transitionBetweenAB);
            tailAfterTr2 = Math.Max(MetamorphosisDefaults.MinPhaseSec, tailAfterTr2);

            // Image paths are trimmed here, and Trim would throw on a null path.
            plan = new MetamorphosisPlan
            {
                Enabled = true,
                DisabledReason = string.Empty,
                StartImagePath = story.ImageStartPath.Trim(),
                MidImagePath = story.ImageMidPath.Trim(),
                EndImagePath = story.ImageEndPath.Trim(),
                StoryEndSeconds = storyEndSec,
                PhaseASeconds = phaseAStart,
                Transition1 = tr1,
                PhaseBSeconds = transitionBetweenAB,
                Transition2 = tr2,
                PhaseCSeconds = tailAfterTr2
            };

            return true;
        }

        /// <summary>
        /// Clamps fade-out and intensity, limits the window end by the next beat or the story end,
        /// applies any duration override within that limit, and supplies a default effect id when
        /// none is given.
        /// </summary>
        private static MetamorphosisTransitionWindow BuildTransitionWindow(
            double startSec,
            double? nextBeatSec,
            double storyEndSec,
            string effectId,
            double durOverride,
            double fadeOut,
            double intensity,
            int seed)
        {
            // A zero, negative or near-zero fade-out takes the default, and then any value is
            // clamped to 0–3 seconds.
            if (fadeOut <= 0.001)
            {
                fadeOut = MetamorphosisDefaults.DefaultFadeOutSec;
            }
            fadeOut = MetamorphosisDefaults.Clamp(fadeOut, 0.0, 3.0);

            // An intensity at or below 0.001 becomes 1.0, and then it is clamped to 0–3.
            if (intensity <= 0.001)
            {
                intensity = 1.0;
            }
            intensity = MetamorphosisDefaults.Clamp(intensity, 0.0, 3.0);

            // The latest allowed end is the next beat, or the story end, minus its lead time; it
            // is never before startSec and never past the story end.
            double endSec;
            if (nextBeatSec.HasValue)
            {
                endSec = Math.Max(startSec, nextBeatSec.Value - MetamorphosisDefaults.NextBeatLeadSec);
            }
            else
            {
                endSec = Math.Max(startSec, storyEndSec - MetamorphosisDefaults.StoryEndLeadSec);
            }
            endSec = Math.Min(endSec, storyEndSec);

            // An override above 0.001 wins; otherwise the span up to endSec is used. Either value
            // is then clamped to 0.2–30 seconds.
            double dur = durOverride > 0.001 ? durOverride : Math.Max(0.001, endSec - startSec);
            dur = MetamorphosisDefaults.Clamp(dur, 0.2, 30.0);

            // The window still stops at endSec, so neither the 0.2-second minimum nor a long
            // override can push it further. With start 4 and endSec 8, an override of 10 ends at
            // 8, while an override of 1 ends at 5.
            double end = Math.Min(startSec + dur, endSec);
            double posDur = Math.Max(0.0, end - startSec);

            // Fade-out is capped at 85% of the actual span, so a 2-second window allows at most
            // 1.7 seconds. For a span of 0.001 or less, the cap is skipped.
            if (posDur > 0.001)
            {
                fadeOut = Math.Min(fadeOut, posDur * 0.85);
            }

            // A blank or whitespace effect id falls back to a fixed default id.
            if (string.IsNullOrWhiteSpace(effectId))
            {
                effectId = "VS|Transition.CineThreeStageGate";
            }

            // The window is built from startSec and the limited end, not from startSec plus the
            // raw duration.
            return new MetamorphosisTransitionWindow(
                startSec,
                end,
                effectId,
                fadeOut,
                intensity,
                seed);
        }
    }
}
