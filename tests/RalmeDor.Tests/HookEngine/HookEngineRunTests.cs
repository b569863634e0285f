using System.Reflection;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Tests.Story;
using Xunit;

namespace RalmeDor.Tests.HookEngine;

/// <summary>
/// The hook engine panel's run: the card's context (settings, nodes, lines, narration timing and
/// visual evidence), the engine's planning, and its suggestions on the story, which the window's
/// close path applies. Generate itself decodes the images with WPF, so the planning runs through
/// the same chain as HookEngineServiceTests.
/// </summary>
public class HookEngineRunTests
{
    /// <summary>
    /// Any type of the app assembly serves to locate it.
    /// </summary>
    private static readonly Assembly App = typeof(StoryCardGuidanceRules).Assembly;

    private static object? Call(string type, string method, params object?[] args)
    {
        try
        {
            // GetMethod matches by name alone, so an overloaded method name would raise
            // AmbiguousMatchException.
            return App.GetType(type, throwOnError: true)!.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    [Fact]
    public void Run_plans_from_the_card_and_its_selected_suggestion_becomes_the_applied_plan()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, false, ("Nobody opened the door under the lighthouse for years.", 3.0), ("Then the light inside started to flicker.", 3.0), ("Finally I saw what was waiting behind it.", 3.0));
        var story = card.VideoStory!;
        story.StoryLines[0].Role = VideoStoryLineRole.Hook;
        story.HookEngine.IntensityPreference = HookIntensityPreference.High;
        story.HookEngine.KeepManualTiming = false;
        // The timing analysis covers the joined line text over 9 s, matching the three 3.0 s
        // lines.
        var timing = new NarrationTimingAnalysisService().Analyze(new NarrationTimingAnalysisRequest { SourceText = string.Join(" ", story.StoryLines.Select(x => x.Text)), DurationSeconds = 9.0 });

        var context = (HookEngineContext)Call("RalmeDor.App.ObdemexCanvas.Views.VideoStoryHookInputResolver", "BuildHookEngineContext", card, story, "voice.mp3", 9.0, timing)!;

        Assert.Equal(card.Id, context.CardId);
        Assert.Equal(HookIntensityPreference.High, context.IntensityPreference);
        Assert.Equal(3, context.VisualStoryNodes.Count);
        Assert.Equal(3, context.VisualEvidenceMaps.Count);
        Assert.All(context.VisualStoryNodes, n => Assert.NotNull(n.VisualEvidence));
        Assert.Equal("Nobody opened the door under the lighthouse for years.", context.HookLineText);
        Assert.StartsWith("Then the light", context.FullStoryText);
        Assert.Same(timing, context.NarrationTiming);
        Assert.Equal(9.0, context.AudioDurationSeconds);

        // The story images are analysed with WPF, which does not load here: the planning runs from
        // the narration, its timing and the evidence hints.
        context.VisualStoryNodes.Clear();
        context.StoryMediaUnits.Clear();
        context.StoryImagePaths.Clear();
        var (_, planTiming, contract, scores, scenePlan) = HookEngineServiceTests.Plan(context);
        var advisor = new HookPlanV2Advisor();
        // Rejected hypotheses carry their reason and the rest carry null.
        var ranked = contract.Hypotheses.Select(x => (advisor.MapToLegacyHookType(x.Family), x.Family, x.Score, x.IsRejected ? x.RejectedReason : null!)).ToList();
        var authority = new HookAuthorityController();
        var decision = authority.BuildDecision(context, planTiming, contract, scenePlan, ranked, filmicDecision: null);
        var plan = authority.BuildAuthorizedDraft(decision, decision.PrimaryHookType, decision.PrimaryFamily, context, scores, planTiming, contract, scenePlan);
        plan = authority.FinalizePlan(plan, decision, decision.PrimaryHookType, decision.PrimaryFamily, scenePlan, contract, 1);
        plan.HookExecutionPlan = new HookExecutionPlanBuilder().Build(plan, context, planTiming);
        // The hash is set so the run result can be traced into LastPlanHash.
        plan.PlanHash = "plan-1";
        var result = new HookRunResult { SelectedPlan = plan, Suggestions = { new HookSuggestion { Rank = 1, Plan = plan } } };
        // This stale locked plan from an earlier run is not replaced by applying the result.
        // HasHookPlan stays false until the close path swaps in the selected plan.
        story.HookEngine.AppliedPlan = new HookPlan { HookAuthorityLocked = true, HookExecutionPlan = new HookExecutionPlan(), PlanHash = "earlier-run" };

        Call("RalmeDor.App.ObdemexCanvas.Views.VideoStoryHookInputResolver", "ApplyHookRunResult", story.HookEngine, result);

        Assert.Same(plan, Assert.Single(story.HookEngine.Suggestions).Plan);
        // Index 0 points at the rank-1 suggestion.
        Assert.Equal(0, story.HookEngine.SelectedSuggestionIndex);
        Assert.Equal("plan-1", story.HookEngine.LastPlanHash);
        Assert.NotNull(story.HookEngine.LastRunUtc);
        Assert.False(StoryCardGuidanceRules.HasHookPlan(story));

        // The window's close path.
        Assert.True((bool)Call("RalmeDor.App.Features.Story.Integration.HookV2.HookAuthorityStateResolver", "HasAppliedAuthorityPlan", story, true)!);
        Assert.Same(plan, story.HookEngine.AppliedPlan);
        Assert.True(StoryCardGuidanceRules.HasHookPlan(story));
    }
}
