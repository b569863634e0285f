/*
 * Per-card wizard navigation state is stored through one CreatorFlowSessionPersistence instance
 * owned by this object. Mode switches reset the step preference. MoveBack, Skip and SnapToActive
 * turn a position in a step list into a stored step key, which is either pinned exactly or only
 * suggested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.CreatorFlow;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardWizardPersistence
{
    private readonly CreatorFlowSessionPersistence _sessions = new();

    public CreatorFlowWizardMode GetMode(Guid cardId) => _sessions.GetMode(cardId);

    public string GetPreferredStepKey(Guid cardId) => _sessions.GetPreferredStepKey(cardId);

    public void EnterGuidedMode(Guid cardId)
    {
        _sessions.SetMode(cardId, CreatorFlowWizardMode.Guided);
        _sessions.ClearExactPreference(cardId);
    }

    public void ExitGuidedMode(Guid cardId)
    {
        _sessions.SetMode(cardId, CreatorFlowWizardMode.Expert);
        // Expert mode stores an empty, non-exact key, which ShouldPreferExactStep and the route
        // builder both treat as no preference.
        _sessions.SetPreferredStep(cardId, string.Empty, preferExact: false);
    }

    public bool IsAutoGuideSuppressed(Guid cardId) => _sessions.IsAutoGuideSuppressed(cardId);

    public void SetAutoGuideSuppressed(Guid cardId, bool suppressed) => _sessions.SetAutoGuideSuppressed(cardId, suppressed);

    public void SetPreferredStep(Guid cardId, string stepKey, bool preferExact = false) => _sessions.SetPreferredStep(cardId, stepKey, preferExact);

    /// <summary>
    /// An exact preference counts only when a non-blank key is also stored, so a leftover flag with
    /// an empty key is ignored.
    /// </summary>
    public bool ShouldPreferExactStep(Guid cardId) => _sessions.ShouldPreferExactStep(cardId) && !string.IsNullOrWhiteSpace(_sessions.GetPreferredStepKey(cardId));

    public void ClearExactPreference(Guid cardId) => _sessions.ClearExactPreference(cardId);

    public void MoveBack(Guid cardId, IReadOnlyList<StoryCardWizardStep> steps, int currentIndex)
    {
        if (steps.Count == 0)
        {
            return;
        }

        // This is clamped at the first step: from index 3 the target is 2, and from index 0 it
        // stays 0. The key is pinned exactly, so Build honours it even if that step is already
        // done.
        var targetIndex = Math.Max(0, currentIndex - 1);
        SetPreferredStep(cardId, steps[targetIndex].Key, preferExact: true);
    }

    public void Skip(Guid cardId, IReadOnlyList<StoryCardWizardStep> steps, int currentIndex)
    {
        if (steps.Count == 0)
        {
            return;
        }

        // This is clamped at the last step: with eight steps, index 7 stays on 7.
        var targetIndex = Math.Min(steps.Count - 1, currentIndex + 1);
        SetPreferredStep(cardId, steps[targetIndex].Key, preferExact: true);
    }

    public void SnapToActive(Guid cardId, IReadOnlyList<StoryCardWizardStep> steps)
    {
        // The preference is non-exact, so Build may still pull the wizard back to an earlier
        // unfinished required step. Nothing is stored when no step is marked current.
        var current = steps.FirstOrDefault(x => x.IsCurrent);
        if (current != null)
        {
            SetPreferredStep(cardId, current.Key, preferExact: false);
        }
    }
}
