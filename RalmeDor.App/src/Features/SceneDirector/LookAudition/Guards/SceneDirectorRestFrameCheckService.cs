/*
 * Adds one Info fade-out reminder when the item's toy id maps to the Energy, Impact or Tension
 * family. Focus and all other families add nothing.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorRestFrameCheckService
{
    public void Evaluate(SceneDirectorLookAuditionItem item, List<SceneDirectorLookGuardMessage> messages)
    {
        if (!SceneDirectorLookGuardHeuristics.IsHarshEndingRisk(item.ToyId))
        {
            return;
        }

        messages.Add(new SceneDirectorLookGuardMessage(
            SceneDirectorLookGuardSeverity.Info,
            "Check the fade-out.",
            "If the end frame feels harsh, use a softer strength or shorter hit."));
    }
}
