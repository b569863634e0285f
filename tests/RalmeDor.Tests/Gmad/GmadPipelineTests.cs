using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using RalmeDor.Core.Obdemex.MicroAnimation.Resolution;
using RalmeDor.Core.Obdemex.MicroAnimation.Targeting;
using RalmeDor.Core.Obdemex.MicroAnimation.Timing;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Gmad;

public class GmadPipelineTests
{
    /// <summary>
    /// The first line is always the Hook and every later line a plain Line. OrderIndex follows the
    /// position.
    /// </summary>
    private static VideoStoryCardData Story(params string[] lines)
    {
        var story = new VideoStoryCardData();
        for (var i = 0; i < lines.Length; i++)
        {
            story.StoryLines.Add(new VideoStoryLineData { Text = lines[i], OrderIndex = i, Role = i == 0 ? VideoStoryLineRole.Hook : VideoStoryLineRole.Line });
        }

        return story;
    }

    [Fact]
    public void Narration_cues_become_a_bound_and_timed_action()
    {
        var story = Story("The old mirror in the hallway cracked.", "Then her reflection blinked!", "Follow for part 2.");

        var extraction = new GmadCueExtractor().Extract(story, 10);
        var resolution = new GmadActionResolver().Resolve(extraction);
        var binding = new GmadTargetBinder().Bind(story, extraction, resolution);
        var timing = new GmadActionTimingPlanner().Plan(story, extraction, resolution, binding, 10);

        // Cues come out in narration order: the crack line, then the blink line. The CTA line adds
        // a Cta zone but no cue.
        Assert.Equal(new[] { GmadActionFamily.CrackSpread, GmadActionFamily.EyeBlink }, extraction.Cues.Select(x => x.Family));
        Assert.Equal(GmadThemeProfile.HorrorMirror, extraction.Theme);
        Assert.NotNull(extraction.Timeline.FindZone(GmadNarrativeZone.Cta));
        Assert.Equal(GmadPlanStatus.Selected, resolution.Status);
        // Of the two cues, the crack becomes the primary family, bound to the reflection with high
        // confidence.
        Assert.Equal(GmadActionFamily.CrackSpread, resolution.PrimaryFamily);
        Assert.Equal(GmadTargetKind.Reflection, binding.PrimaryTarget);
        Assert.Equal(GmadTargetConfidence.High, binding.Confidence);
        Assert.True(timing.IsApproved);
        Assert.Equal(GmadNarrativeZone.Build, timing.Zone);
        Assert.True(timing.StartSeconds <= timing.PeakSeconds && timing.PeakSeconds <= timing.EndSeconds);
        var window = extraction.Timeline.FindZone(GmadNarrativeZone.Build)!;
        // The peak must land inside the Build zone's window, not just anywhere in the clip.
        Assert.InRange(timing.PeakSeconds, window.StartSeconds, window.EndSeconds);
    }

    [Fact]
    public void Resolver_follows_settings_then_authority_then_scores()
    {
        var extraction = new GmadCueExtractor().Extract(Story("The mirror cracked."), 8);
        var resolver = new GmadActionResolver();

        // Disabled settings stop resolution first. An extraction with no narration reports
        // NoNarration.
        Assert.Equal(GmadPlanStatus.Disabled, resolver.Resolve(extraction, new GmadCardSettings { Enabled = false }).Status);
        Assert.Equal(GmadPlanStatus.NoNarration, resolver.Resolve(new GmadExtractionResult()).Status);

        // A forced family wins over the extracted crack cue.
        var forced = resolver.Resolve(extraction, new GmadCardSettings { ForcedFamily = GmadActionFamily.LightFlicker });
        Assert.Equal(GmadActionFamily.LightFlicker, forced.PrimaryFamily);

        var rejected = resolver.Resolve(extraction, null, new GmadAuthorityDirective
        {
            HookAuthorityLocked = true,
            PreferredPrimaryFamily = GmadActionFamily.CrackSpread,
            TruthState = HookDeliveryTruthState.Rejected
        });
        // A rejected truth state under a locked authority leaves only ambient motion. The result
        // is still marked as chosen by the authority.
        Assert.Equal(GmadPlanStatus.AmbientOnly, rejected.Status);
        Assert.True(rejected.SelectedByAuthority);

        // A target the family cannot carry leaves the locked family passive instead of retargeting.
        var light = new GmadCueExtractor().Extract(Story("The light flickered in the hall."), 8);
        GmadAuthorityDirective Lock(GmadTargetKind target) => new()
        {
            HookAuthorityLocked = true,
            PreferredPrimaryFamily = GmadActionFamily.LightFlicker,
            PreferredPrimaryTarget = target,
            TruthState = HookDeliveryTruthState.Executable
        };
        // Hair cannot carry LightFlicker, so the plan drops to AmbientOnly. A light-source target
        // keeps it Selected and Executable.
        Assert.Equal(GmadPlanStatus.AmbientOnly, resolver.Resolve(light, null, Lock(GmadTargetKind.Hair)).Status);
        var locked = resolver.Resolve(light, null, Lock(GmadTargetKind.LightSource));
        Assert.Equal(GmadPlanStatus.Selected, locked.Status);
        Assert.Equal("Executable", locked.AuthorityExecutionState);
    }

    [Fact]
    public void Resolver_reports_a_remap_when_the_truth_gate_requires_one()
    {
        var extraction = new GmadCueExtractor().Extract(Story("The mirror cracked."), 8);
        // The directive says Executable, but the resolver still reports RemapRequired while
        // keeping the action Selected.
        var remapped = new GmadActionResolver().Resolve(extraction, null, new GmadAuthorityDirective
        {
            HookAuthorityLocked = true,
            PreferredPrimaryFamily = GmadActionFamily.CrackSpread,
            TruthState = HookDeliveryTruthState.Executable
        });

        Assert.Equal(GmadPlanStatus.Selected, remapped.Status);
        Assert.Equal("RemapRequired", remapped.AuthorityExecutionState);
    }

    [Fact]
    public void Binder_prefers_a_detected_region_and_maps_it_back()
    {
        var story = Story("Then she blinked.");
        var extraction = new GmadCueExtractor().Extract(story, 6);
        var resolution = new GmadActionResolver().Resolve(extraction, new GmadCardSettings { PreferUnderAnimation = false });
        // The face is detected at higher confidence than the eyes and becomes the target. Its
        // centre is 0.3 + 0.4 / 2 = 0.5.
        var detection = new VisualTargetDetectionSnapshot
        {
            Candidates =
            {
                new VisualTargetCandidate { Kind = VisualTargetKind.Face, Confidence = 0.9, X = 0.3, Y = 0.2, Width = 0.4, Height = 0.4, SourceProvider = "test" },
                new VisualTargetCandidate { Kind = VisualTargetKind.Eyes, Confidence = 0.5, X = 0.4, Y = 0.3, Width = 0.2, Height = 0.1, SourceProvider = "test" }
            }
        };

        var binding = new GmadTargetBinder().Bind(story, extraction, resolution, detection);

        Assert.Equal(GmadActionFamily.EyeBlink, resolution.PrimaryFamily);
        Assert.True(binding.UsedVisualDetection);
        Assert.Equal(GmadTargetKind.Face, binding.PrimaryTarget);
        Assert.Equal(0.5, binding.AnchorX, 3);
        Assert.Equal(GmadTargetConfidence.High, binding.Confidence);
    }

    [Fact]
    public void Binder_keeps_the_locked_target_when_only_a_broader_region_is_detected()
    {
        var story = Story("Then she blinked.");
        var extraction = new GmadCueExtractor().Extract(story, 6);
        var resolution = new GmadActionResolver().Resolve(extraction, new GmadCardSettings { PreferUnderAnimation = false });
        var detection = new VisualTargetDetectionSnapshot
        {
            Candidates = { new VisualTargetCandidate { Kind = VisualTargetKind.Face, Confidence = 0.9, X = 0.3, Y = 0.2, Width = 0.4, Height = 0.4, SourceProvider = "test" } }
        };
        // The lock names the eyes while only a face is found. The target stays Eyes, anchored at
        // the face centre of 0.5.
        var authority = new GmadAuthorityDirective { HookAuthorityLocked = true, PreferredPrimaryTarget = GmadTargetKind.Eyes };

        var binding = new GmadTargetBinder().Bind(story, extraction, resolution, detection, authority);

        Assert.True(binding.BoundByAuthority);
        Assert.Equal(GmadTargetKind.Eyes, binding.PrimaryTarget);
        Assert.Equal(0.5, binding.AnchorX, 3);
    }

    [Fact]
    public void Timing_law_vetoes_unbound_targets_and_heavy_cta_payoffs()
    {
        var story = Story("Horns grew from her head.", "Subscribe for more.");
        var extraction = new GmadCueExtractor().Extract(story, 10);
        var planner = new GmadActionTimingPlanner();
        var resolution = new GmadResolvedAction { Status = GmadPlanStatus.Selected, PrimaryFamily = GmadActionFamily.EyeBlink, Zone = GmadNarrativeZone.Reveal };

        // A target with no confidence is vetoed, and the veto reason names the failed binding.
        var unbound = planner.Plan(story, extraction, resolution, new GmadTargetBinding { Confidence = GmadTargetConfidence.None }, 10);
        Assert.False(unbound.IsApproved);
        Assert.Contains("Target binding failed", unbound.VetoReason);

        // A horn growth in the CTA zone is refused even when bound with high confidence.
        var cta = new GmadResolvedAction { Status = GmadPlanStatus.Selected, PrimaryFamily = GmadActionFamily.HornGrowth, Zone = GmadNarrativeZone.Cta };
        Assert.False(planner.Plan(story, extraction, cta, new GmadTargetBinding { Confidence = GmadTargetConfidence.High }, 10).IsApproved);

        // A default resolution is not Selected and is never approved.
        Assert.False(planner.Plan(story, extraction, new GmadResolvedAction(), new GmadTargetBinding(), 10).IsApproved);
    }

    [Fact]
    public void Timing_law_refuses_cues_that_leave_no_room_in_their_window()
    {
        var story = Story("Then she blinked.");
        var planner = new GmadActionTimingPlanner();
        var bound = new GmadTargetBinding { Confidence = GmadTargetConfidence.High };
        GmadExtractionResult Window(double start, double end) => new()
        {
            Timeline = new GmadNarrativeTimeline { Zones = { new GmadZoneWindow { Zone = GmadNarrativeZone.Reveal, StartSeconds = start, EndSeconds = end } } }
        };
        var blink = new GmadResolvedAction { Status = GmadPlanStatus.Selected, PrimaryFamily = GmadActionFamily.EyeBlink, Zone = GmadNarrativeZone.Reveal };
        var late = new GmadResolvedAction
        {
            Status = GmadPlanStatus.Selected,
            PrimaryFamily = GmadActionFamily.EyeBlink,
            Zone = GmadNarrativeZone.Reveal,
            PrimaryCue = new GmadCue { StartSeconds = 7, EndSeconds = 7.5 }
        };

        // A 0.08 s Reveal window leaves no room for the blink. A cue at 7–7.5 s lies outside the
        // 5–6 s window.
        Assert.False(planner.Plan(story, Window(5, 5.08), blink, bound, 10).IsApproved);
        Assert.False(planner.Plan(story, Window(5, 6), late, bound, 10).IsApproved);
    }

    [Fact]
    public void Narrative_timeline_follows_beat_markers_and_call_to_action()
    {
        var plain = GmadTimelineFactory.Create(Story("A quiet street.", "Nothing moved."), 10);
        // Without beat markers, a 10 s clip's hook ends at 2.4 s and the reveal starts at 6.2 s.
        // No CTA line means no Cta zone.
        Assert.Equal(2.4, plain.FindZone(GmadNarrativeZone.Hook)!.EndSeconds, 3);
        Assert.Equal(6.2, plain.RevealStartSeconds!.Value, 3);
        Assert.Null(plain.FindZone(GmadNarrativeZone.Cta));
        // A time on a shared edge belongs to the earlier zone.
        Assert.Equal(GmadNarrativeZone.Hook, plain.ResolveZoneForTime(2.4));
        // Times before zero belong to no zone.
        Assert.Equal(GmadNarrativeZone.Unknown, plain.ResolveZoneForTime(-1));

        var beats = Story("A quiet street.", "Follow for more.");
        beats.BeatMarkersEnabled = true;
        beats.Beat2StartSeconds = 4;
        beats.Beat3StartSeconds = 5;
        // The markers place Reveal at 4 s and Payoff at 5 s. The 1 s CTA line ends the 10 s clip,
        // so it starts at 9 s.
        beats.StoryLines[1].DurationSeconds = 1;
        var timeline = GmadTimelineFactory.Create(beats, 10);

        Assert.Equal(4, timeline.RevealStartSeconds!.Value, 3);
        Assert.Equal(5, timeline.PayoffStartSeconds!.Value, 3);
        Assert.Equal(9, timeline.CtaStartSeconds!.Value, 3);
        Assert.Equal(GmadNarrativeZone.Cta, timeline.ResolveZoneForTime(9.2));

        // With no line durations, a 3 s clip's CTA starts at 3 s, the clip's end.
        var shortClip = GmadTimelineFactory.Create(Story("A quiet street.", "Follow for more."), 3);
        Assert.Equal(3, shortClip.CtaStartSeconds!.Value, 3);
    }
}
