/*
 * Post-processes a story's effect plan before preview or render. Each segment gets
 * narration-locked parameters from a matching envelope, and is then routed to transition handling
 * or to micro-life plus layer merging. After the loop, the animation director, the GMAD rollout
 * and layer parity run in that order over the whole plan. Their summaries are written into the
 * session state and the plan, and logged. Both the plan and the state are changed in place.
 */
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Features.Story.Effects;

public sealed class StoryEffectPlanAugmenter
{
    private static readonly ILogger Log = Serilog.Log.ForContext<StoryEffectPlanAugmenter>();
    private readonly StoryEffectEnvelopeBuilder _envelopeBuilder = new();
    private readonly StoryEffectMicroLifeOrchestrator _microLife = new();
    private readonly StoryEffectTransitionOrchestrator _transitions = new();
    private readonly Animation.StoryAnimationDirector _animationDirector = new();
    private readonly GmadEffectRolloutAugmenter _gmadRollout = new();

    /// <summary>
    /// If any argument is null, the method returns without touching anything. isRenderPlan only
    /// labels the Source text and is passed on to the rollout.
    /// </summary>
    public void Augment(VideoStoryCardData story, StoryRevealSessionState state, VideoStoryEffectPlan plan, bool isRenderPlan)
    {
        if (story is null || state is null || plan is null) return;
        var envelopes = _envelopeBuilder.Build(state.Timeline, state.RevealPlan, plan);
        int passive = 0, transitionClamps = 0, protectedImageC = 0;
        foreach (var segment in plan.OrderedSegments)
        {
            // Envelopes are matched by exact segment id. A segment with no matching envelope gets
            // one built on demand, but that envelope is not added to the list later given to the
            // animation director.
            var envelope = envelopes.FirstOrDefault(e => string.Equals(e.SegmentId, segment.Id, StringComparison.Ordinal))
                           ?? _envelopeBuilder.BuildForSegment(state.Timeline, state.RevealPlan, segment);
            // A new dictionary is created only when none exists. An existing dictionary keeps
            // whatever key comparer it already had.
            segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            segment.EffectParams["NLRS_V2"] = 1;
            segment.EffectParams["NarrationLocked"] = 1;
            // Enum values are stored as doubles because the parameter map holds only numbers.
            segment.EffectParams["nlrsZone"] = (double)envelope.ZoneType;
            segment.EffectParams["nlrsPhase"] = (double)segment.Phase;
            segment.EffectParams["nlrsMotionIntensityCap"] = envelope.MotionIntensityCap;
            if (segment.Role is VideoStoryEffectRole.Transition or VideoStoryEffectRole.Reveal)
            {
                _transitions.Apply(segment, envelope);
                // Any presence cap below 0.999 counts as a clamp. A cap of 0.95 counts, while 1.0
                // does not.
                if (envelope.TargetPresenceCap < 0.999)
                    transitionClamps++;
            }
            else
            {
                _microLife.Apply(segment, envelope);
                // Runs after micro-life, so the Base, Build and Lock layers receive the parameters
                // it set.
                VideoStoryEffectLayerParity.MergeSegmentParamsIntoLayers(segment, segment.EffectParams, true,
                    new[] { StoryEffectFamilyRole.Base, StoryEffectFamilyRole.Build, StoryEffectFamilyRole.Lock });
            }
            if (envelope.IsCtaPassive) passive++;
            if (!envelope.AllowImageCFull) protectedImageC++;
        }

        // Runs after every segment has its narration parameters, and uses the same envelope list
        // built before the loop.
        var animationResult = _animationDirector.Apply(plan, envelopes);
        state.AnimationSummary = animationResult.Summary;

        var rollout = _gmadRollout.Apply(story, state, plan, isRenderPlan);
        // Runs after the rollout, so stack parity covers any segments or parameters the rollout
        // changed. Its result is embedded in the governance summary.
        var stackChanges = VideoStoryEffectLayerParity.EnsurePlan(plan);
        state.EffectGovernanceSummary = $"Segments={plan.Segments.Count}; Passive={passive}; TransitionClamps={transitionClamps}; ImageCProtection={protectedImageC}; Source={(isRenderPlan ? "Render" : "Preview")}; Animation={animationResult.Summary}; GMADRollout={rollout.Summary}; StackParity={stackChanges}";
        // Later calls on the same plan append another "; Animation=…" segment rather than
        // replacing the earlier one.
        if (string.IsNullOrWhiteSpace(plan.PlanSummary))
            plan.PlanSummary = "Animation=" + animationResult.Summary + "; GMADRollout=" + rollout.Summary;
        else
            plan.PlanSummary += "; Animation=" + animationResult.Summary + "; GMADRollout=" + rollout.Summary;
        Log.Information("[NLRS_V2_EFFECT_POLICY] Source={Source} Segments={Segments} Passive={Passive} TransitionClamps={TransitionClamps} ImageCProtected={ImageCProtected} Summary={Summary}",
            isRenderPlan ? "Render" : "Preview", plan.Segments.Count, passive, transitionClamps, protectedImageC, state.EffectGovernanceSummary);
        Log.Information("[NLRS_V4_ANIMATION_POLICY] Source={Source} Readable={Readable} Build={Build} Handoff={Handoff} Reveal={Reveal} Payoff={Payoff} Passive={Passive} Summary={Summary}",
            isRenderPlan ? "Render" : "Preview", animationResult.ReadableHoldCount, animationResult.TensionBuildCount, animationResult.HandoffRevealCount, animationResult.RevealPressureCount, animationResult.PayoffBloomCount, animationResult.PassiveHoldCount, animationResult.Summary);
    }

}
