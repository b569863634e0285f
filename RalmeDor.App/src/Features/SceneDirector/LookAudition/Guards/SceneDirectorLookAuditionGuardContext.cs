/*
 * Bundles the timeline, selected target and story that the look guards read, and derives from them
 * the values the guards test. These are whether captions count as visible, whether the safe zone
 * is on, how many enabled looks sit on the target, how many of those share a look family with the
 * item, and a vertical position for the target.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorLookAuditionGuardContext
{
    public SceneDirectorTimeline? Timeline { get; init; }
    public SceneDirectorTargetBinding? SelectedTarget { get; init; }
    public VideoStoryCardData? Story { get; init; }
    public double PlayheadSeconds { get; init; }
    public double TotalDurationSeconds { get; init; }
    public string? ActiveMediaUnitId { get; init; }

    public bool HasSelectedTarget => SelectedTarget is not null;
    /// <summary>
    /// With no story or no caption settings, both caption flags default to true, so the guards
    /// assume captions are burned in and the safe zone is on.
    /// </summary>
    public bool CaptionsLikelyVisible => Story?.Captions?.BurnInEnabled ?? true;
    public bool CaptionSafeZoneEnabled => Story?.Captions?.SafeZoneGuardEnabled ?? true;

    public int CountTargetLooks()
    {
        if (Timeline is null || SelectedTarget is null)
        {
            return 0;
        }

        return Timeline.Events.OfType<SceneDirectorLocalEffectEvent>()
            .Count(x => x.IsEnabled && x.TargetBinding?.TargetId == SelectedTarget.TargetId);
    }

    public int CountSimilarTargetLooks(SceneDirectorLookAuditionItem item)
    {
        if (Timeline is null || SelectedTarget is null)
        {
            return 0;
        }

        return Timeline.Events.OfType<SceneDirectorLocalEffectEvent>().Count(x =>
        {
            if (!x.IsEnabled || x.TargetBinding?.TargetId != SelectedTarget.TargetId)
            {
                return false;
            }

            // Existing events use EffectId when ToyId is null, and both sides go through the same
            // family lookup before being compared.
            return SceneDirectorLookGuardHeuristics.GetLookFamily(x.ToyId ?? x.EffectId) ==
                SceneDirectorLookGuardHeuristics.GetLookFamily(item.ToyId);
        });
    }

    /// <summary>
    /// Returns a normalized Y, or 0.5 when no target is selected. A rect uses YNorm plus half its
    /// height, capped at 1 (YNorm 0.7 with HeightNorm 0.4 gives 0.9), and a negative height adds
    /// nothing. Other kinds use YNorm as is.
    /// </summary>
    public double ResolveTargetY()
    {
        if (SelectedTarget is null)
        {
            return 0.5;
        }

        return SelectedTarget.Kind switch
        {
            SceneDirectorTargetKind.Rect => Math.Min(1, SelectedTarget.YNorm + Math.Max(0, SelectedTarget.HeightNorm * 0.5)),
            _ => SelectedTarget.YNorm
        };
    }
}
