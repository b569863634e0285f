using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using Xunit;

namespace RalmeDor.Tests.HookEngine;

/// <summary>
/// HookEngineService.Generate decodes the story images with WPF, which does not run here. These
/// tests run the same planning chain that Generate joins, from made-up image descriptors:
/// narrative, timing, action contract, scene owner plan, authority decision, finalized plan and
/// the master execution plan.
/// </summary>
public class HookEngineServiceTests
{
    /// <summary>
    /// The hook line and the story are kept apart because the segmenter and analyzer take them
    /// separately, while the timing source joins them.
    /// </summary>
    private const string HookLine = "Nobody opened the door under the lighthouse for years.";
    private const string Story = "Then the light inside started to flicker. Finally I saw what was waiting behind it.";

    /// <summary>
    /// Portrait 1080x1920, so AspectRatio is 1080 / 1920 = 0.5625. SubjectX also names the path,
    /// e.g. "scene-0.45.png", so the three images get distinct paths.
    /// </summary>
    private static HookImageDescriptor Image(double subjectX, double contrast, double leak) => new()
    {
        Path = $"scene-{subjectX:0.00}.png",
        Exists = true,
        Width = 1080,
        Height = 1920,
        AspectRatio = 0.5625,
        AverageLuma = 0.32,
        Contrast = contrast,
        EdgeDensity = 0.42,
        CenterEnergy = 0.55,
        DarkEdgeCoverage = 0.48,
        LowDetailRegionRatio = 0.30,
        SubjectX = subjectX,
        SubjectY = 0.46,
        LeftEnergy = 0.4,
        RightEnergy = 0.6,
        SymmetryScore = 0.5,
        DepthOpportunity = 0.52,
        LeakSurface = leak,
        ReflectionOpportunity = 0.2
    };

    /// <summary>
    /// The hotspot score mirrors the dominant light, and the portrait score is 80 % of the door
    /// score, e.g. 0.62 gives 0.496.
    /// </summary>
    private static HookSceneHeuristicSet Heuristics(double door, double light) => new()
    {
        DoorFrameScore = door,
        DominantLightSourceScore = light,
        BrightHotspotScore = light,
        BrightHotspotX = 0.5,
        BrightHotspotY = 0.35,
        CenterVerticalPortalScore = door * 0.8,
        EdgeDarknessScore = 0.5,
        Confidence = 0.8
    };

    /// <summary>
    /// Builds a context with 9 s of audio and no word timings, so the timing comes from text and
    /// duration alone.
    /// </summary>
    private static (HookEngineContext Context, HookTimingDescriptor Timing, HookActionContract Contract, HookScoreSet Scores, SceneUnderstandingPlan ScenePlan)
        Plan(string hookLine, string story)
    {
        var context = new HookEngineContext { CardId = Guid.NewGuid(), HookLineText = hookLine, FullStoryText = story, AudioDurationSeconds = 9.0, KeepManualTiming = false };
        // The hook line is prepended so the timing map covers the hook sentence as well as the
        // story.
        context.NarrationTiming = new NarrationTimingAnalysisService().Analyze(new NarrationTimingAnalysisRequest { SourceText = hookLine + " " + story, DurationSeconds = 9.0 });
        return Plan(context);
    }

    /// <summary>
    /// Internal so other tests can run the chain on a context they prepared themselves.
    /// </summary>
    internal static (HookEngineContext Context, HookTimingDescriptor Timing, HookActionContract Contract, HookScoreSet Scores, SceneUnderstandingPlan ScenePlan)
        Plan(HookEngineContext context)
    {
        var (hookLine, story) = (context.HookLineText, context.FullStoryText);
        // Across the three scenes the subject moves left to right, contrast rises and the leak
        // surface falls.
        var (i1, i2, i3) = (Image(0.45, 0.5, 0.5), Image(0.5, 0.55, 0.45), Image(0.55, 0.62, 0.3));
        // Across the three scenes the door score falls and the light score rises.
        var (h1, h2, h3) = (Heuristics(0.62, 0.58), Heuristics(0.5, 0.66), Heuristics(0.3, 0.72));
        var narrative = new HookNarrativeAnalyzer().Analyze(hookLine, story);
        var segments = new HookNarrativeSegmenter().Build(hookLine, story, context.StoryLineTexts);
        // Timing is planned before any contract exists, which is why actionContract is null. The
        // contract builder below then consumes this timing, so the order cannot be swapped.
        var timing = new HookTimingPlannerV2().Analyze(context, narrative, segments, actionContract: null, emitLog: false);
        var focus = new HookSceneFocusClassifier().Classify(narrative, i1, i2, i3, h1, h2, h3);
        var scores = new HookScoreSet { SuggestionConfidenceScore = 0.6, RetentionPotentialScore = 0.6, CuriosityPotentialScore = 0.6, HiddenRevealFitScore = 0.55, ThresholdCueScore = 0.6, RevealCompatibilityScore12 = 0.5, RevealCompatibilityScore23 = 0.5 };
        var contract = new HookActionContractBuilder().Build(context, narrative, segments, timing, scores, i1, i2, i3, h1, h2, h3, focus);
        var authority = new HookAuthorityController();
        // The vision providers get an empty node list, so the scene owner plan rests on the
        // descriptors and heuristics above.
        var scenePlan = authority.BuildSceneOwnerPlan(context, narrative, scores, i1, i2, i3, h1, h2, h3, focus, contract, new SceneVisionProviderManager().Analyze(context, new List<VisualStoryNode>()));
        // The scene plan is applied back onto the contract before returning, so callers see the
        // contract after authority.
        authority.ApplyToContract(scenePlan, contract);
        return (context, timing, contract, scores, scenePlan);
    }

    [Fact]
    public void AuthorityChain_BuildsLockedThreeScenePlanWithExecutionPlan()
    {
        var (context, timing, contract, scores, scenePlan) = Plan(HookLine, Story);
        var advisor = new HookPlanV2Advisor();
        // Rejected hypotheses carry their reason; the others carry null.
        var ranked = contract.Hypotheses
            .Select(x => (advisor.MapToLegacyHookType(x.Family), x.Family, x.Score, x.IsRejected ? x.RejectedReason : null!))
            .ToList();
        var authority = new HookAuthorityController();

        var decision = authority.BuildDecision(context, timing, contract, scenePlan, ranked, filmicDecision: null);
        var plan = authority.BuildAuthorizedDraft(decision, decision.PrimaryHookType, decision.PrimaryFamily, context, scores, timing, contract, scenePlan);
        plan = authority.FinalizePlan(plan, decision, decision.PrimaryHookType, decision.PrimaryFamily, scenePlan, contract, 1);
        var execution = new HookExecutionPlanBuilder().Build(plan, context, timing);
        new HookExecutionValidator().ValidateOrThrow(execution);

        Assert.True(plan.HookAuthorityLocked);
        Assert.True(plan.Beat1Seconds < plan.Beat2Seconds && plan.Beat2Seconds < plan.Beat3Seconds);
        Assert.True(plan.Beat3Seconds <= 9.0);
        Assert.NotNull(contract.DeliveryContract);
        // The 1 ms tolerance absorbs floating rounding where one window ends and the next starts.
        Assert.True(execution.SceneAHoldEndSeconds <= execution.RevealABStartSeconds + 0.001);
        Assert.True(execution.RevealBCEndSeconds <= execution.SceneCPayoffStartSeconds + 0.001);
        Assert.NotEmpty(execution.Segments);
    }

    [Fact]
    public void DeliveryPack_FollowsStoryThemeAndRejectsIndecisiveContracts()
    {
        // Sea, boat and whale wording should select the ocean pack.
        var (_, _, ocean, _, _) = Plan("The sea went silent around the boat.", "Then something huge moved under the water. Finally the whale surfaced.");
        Assert.Equal(HookDeliveryPackId.OceanThreatPack, ocean.DeliveryContract!.DeliveryPackId);

        // This contract is weak: confidence 0.2 and decisiveness 0.05. The pack still follows the
        // family, but the truth state is Rejected.
        var weak = new HookActionContract { PrimaryFamily = HookStrategyFamily.ReflectionMismatch, Confidence = 0.2, Decisiveness = 0.05 };
        var delivery = HookDeliveryPackSelector.BuildContract(new HookEngineContext(), new HookNarrativeDescriptor(), weak, new HookScoreSet());
        Assert.Equal(HookDeliveryPackId.ReflectionDreadPack, delivery.DeliveryPackId);
        Assert.Equal(HookDeliveryTruthState.Rejected, delivery.TruthState);

        var reflection = new HookActionContract { PrimaryFamily = HookStrategyFamily.ReflectionMismatch };
        // "season" contains "sea", yet the reflection family and the mirror wording must still win
        // over the ocean pack.
        var season = new HookEngineContext { FullStoryText = "Every season she searched the mirror for her double." };
        Assert.Equal(HookDeliveryPackId.ReflectionDreadPack, HookDeliveryPackSelector.SelectPack(season, new HookNarrativeDescriptor(), reflection, new HookScoreSet()));
    }

    [Fact]
    public void Generate_RefusesAMissingContext()
    {
        Assert.Throws<ArgumentNullException>(() => new HookEngineService().Generate(null!));
    }
}
