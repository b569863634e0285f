/*
 * Grades the current shot into a health level, with a title, a detail text, two intent labels, a
 * variant label and a caption status. Analyze gathers counts from the visible events and timeline
 * targets, then tests conditions in a fixed order: no targets, more than three events at the
 * playhead, no manual look, then several events without a transition. The first condition that
 * holds decides the result, and Ready is returned otherwise. Every result is built by Build, which
 * derives the caption status from the burn-in flag and from whether any target reaches low in the
 * frame.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed class SceneDirectorCoreBrainAnalyzer
{
    public SceneDirectorCoreBrainSummary Analyze(
        SceneDirectorSessionController controller,
        VideoStoryCardData story)
    {
        // The caption contract is computed before the null check so that even the empty summary
        // carries it.
        var caption = SceneDirectorCaptionVisualContract.FromStory(story);
        var timeline = controller?.ActiveTimeline;
        if (controller == null || timeline == null)
        {
            return SceneDirectorCoreBrainSummary.Empty with { CaptionContract = caption };
        }

        var visible = controller.GetVisibleEvents();
        var playhead = controller.SessionState.PlayheadSeconds;
        // Unlike IsManualLook, this count does not filter on IsEnabled, so disabled events at the
        // playhead still count towards Busy.
        var activeCount = visible.Count(x => x.ContainsTime(playhead));
        var totalTargets = timeline.Targets.Count;
        var transitions = visible.Count(x => x.Kind == SceneDirectorEventKind.Transition);
        var manualLooks = visible.Count(IsManualLook);
        var lowerCaptionTarget = timeline.Targets.Any(IsLowerCaptionRisk);
        // A missing story or caption settings are treated as captions on.
        var captionsVisible = story?.Captions?.BurnInEnabled ?? true;

        // Order decides ties. For example, no targets with five active events reports NeedsFocus,
        // not Busy.
        if (totalTargets == 0)
        {
            return Build(
                SceneDirectorShotHealthLevel.NeedsFocus,
                "Needs a focus point",
                "No target exists yet. SD cannot protect captions or guide the viewer's eye without one.",
                "Guide the eye",
                "Add focus",
                "Cleaner",
                caption,
                lowerCaptionTarget,
                captionsVisible);
        }

        if (activeCount > 3)
        {
            return Build(
                SceneDirectorShotHealthLevel.Busy,
                "Moment is overloaded",
                "Too many layers are active at the playhead. Keep the strongest one and reduce the rest.",
                "Reduce visual noise",
                "Make reveal cleaner",
                "More local",
                caption,
                lowerCaptionTarget,
                captionsVisible);
        }

        if (manualLooks == 0)
        {
            return Build(
                SceneDirectorShotHealthLevel.NeedsImpact,
                "Needs a directed move",
                "Targets exist, but no manual look is shaping the shot yet.",
                "Make it tense",
                "Guide the eye",
                "Balanced cinematic",
                caption,
                lowerCaptionTarget,
                captionsVisible);
        }

        // A single visible look with no transition skips this branch and is reported as Ready.
        if (transitions == 0 && visible.Count > 1)
        {
            return Build(
                SceneDirectorShotHealthLevel.NeedsImpact,
                "Needs beat connection",
                "Looks are present, but image boundaries still need a directed transition pass.",
                "Make reveal hit harder",
                "Connect the beat",
                "Faster hit",
                caption,
                lowerCaptionTarget,
                captionsVisible);
        }

        return Build(
            SceneDirectorShotHealthLevel.Ready,
            "Shot health OK",
            "Focus, looks and safety are readable. Preview once, then keep only what helps the beat.",
            "Polish the reveal",
            "Keep it clean",
            "Cleaner",
            caption,
            lowerCaptionTarget,
            captionsVisible);
    }

    private static SceneDirectorCoreBrainSummary Build(
        SceneDirectorShotHealthLevel level,
        string title,
        string detail,
        string primaryIntent,
        string secondaryIntent,
        string bestVariant,
        SceneDirectorCaptionVisualContract caption,
        bool lowerCaptionTarget,
        bool captionsVisible)
    {
        // The burn-in flag is tested first, so with captions off a low target does not change the
        // status.
        var captionStatus = !captionsVisible
            ? "Captions off"
            : lowerCaptionTarget
                ? "Caption diagnostic: lower target"
                : "Caption diagnostic: clear";

        return new SceneDirectorCoreBrainSummary(
            level,
            title,
            detail,
            primaryIntent,
            secondaryIntent,
            bestVariant,
            captionStatus,
            caption);
    }

    /// <summary>
    /// Only enabled, non-transition events whose source is not BeatExplicitDynamicEffect count as
    /// manual looks.
    /// </summary>
    private static bool IsManualLook(SceneDirectorEventBase sceneEvent)
        => sceneEvent.Kind != SceneDirectorEventKind.Transition &&
           sceneEvent.Source != SceneDirectorEventSource.BeatExplicitDynamicEffect &&
           sceneEvent.IsEnabled;

    /// <summary>
    /// Estimates the target's lowest normalized Y: rectangles add their height, ellipses add their
    /// radius, and other kinds use YNorm alone. For example, a rectangle at 0.5 with height 0.2
    /// reaches 0.7 and is flagged, while an ellipse at 0.5 with radius 0.15 reaches 0.65 and is
    /// not.
    /// </summary>
    private static bool IsLowerCaptionRisk(SceneDirectorTargetBinding target)
    {
        var bottom = target.Kind switch
        {
            SceneDirectorTargetKind.Rectangle => target.YNorm + target.HeightNorm,
            SceneDirectorTargetKind.Ellipse => target.YNorm + target.RadiusNorm,
            _ => target.YNorm
        };

        return bottom >= 0.68;
    }
}
