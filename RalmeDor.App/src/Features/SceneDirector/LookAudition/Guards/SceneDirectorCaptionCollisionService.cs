/*
 * Adds at most one caption tip for a look audition item, checking conditions in a fixed order and
 * stopping at the first warning. When captions are not likely visible, nothing is added. A
 * disabled safe zone, or a selected target that sits low in the frame, gives a warning. Otherwise,
 * a scene-scoped or full-category look gets an info tip.
 */
namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorCaptionCollisionService
{
    public void Evaluate(
        SceneDirectorLookAuditionGuardContext context,
        SceneDirectorLookAuditionItem item,
        List<SceneDirectorLookGuardMessage> messages)
    {
        if (!context.CaptionsLikelyVisible)
        {
            return;
        }

        if (!context.CaptionSafeZoneEnabled)
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Warning,
                "Caption safe zone is off.",
                "Preview the final video before posting if captions sit near this look."));
            return;
        }

        if (context.HasSelectedTarget && SceneDirectorLookGuardHeuristics.IsLowerCaptionRisk(context.ResolveTargetY()))
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Warning,
                "May fight with captions.",
                "This target is near the lower Shorts area. Try a softer version or move it higher."));
            return;
        }

        // Contains is case-sensitive here, so a scope label of "scene" or a category of "full"
        // does not match.
        if (item.ScopeLabel.Contains("Scene") ||
            item.Category.Contains("Full"))
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Info,
                "Preview with captions.",
                "Full-frame looks can make text harder to read."));
        }
    }
}
