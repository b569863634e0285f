/*
 * Adds one Info hint to try another family when a target is selected and the context reports at
 * least one similar look on it. Otherwise the message list is left unchanged.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorLookSimilarityGuard
{
    public void Evaluate(
        SceneDirectorLookAuditionGuardContext context,
        SceneDirectorLookAuditionItem item,
        List<SceneDirectorLookGuardMessage> messages)
    {
        // Without a selected target, no similarity count is taken at all.
        if (!context.HasSelectedTarget)
        {
            return;
        }

        var similarCount = context.CountSimilarTargetLooks(item);
        if (similarCount <= 0)
        {
            return;
        }

        messages.Add(new SceneDirectorLookGuardMessage(
            SceneDirectorLookGuardSeverity.Info,
            "Similar look already placed.",
            "Try a different family if the shot starts feeling repetitive."));
    }
}
