/*
 * Flags a selected target that already carries many enabled looks. Four or more looks gives a
 * warning to replace one instead of stacking. Exactly three gives an info note, and fewer looks or
 * no selected target adds nothing.
 */
namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorLookAntiOverloadGuard
{
    public void Evaluate(SceneDirectorLookAuditionGuardContext context, List<SceneDirectorLookGuardMessage> messages)
    {
        if (!context.HasSelectedTarget)
        {
            return;
        }

        // Only enabled local effect events bound to this target id are counted, so disabled looks
        // don't add to the load.
        var count = context.CountTargetLooks();
        if (count >= 4)
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Warning,
                "Target is already busy.",
                "Try replacing one look instead of stacking more."));
        }
        else if (count == 3)
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Info,
                "Almost full.",
                "This target already has three looks."));
        }
    }
}
