/*
 * Builds the guide panel state for a Story Card and passes guide commands to one
 * StoryCardWizardPersistence instance. Every call rebuilds the step route through
 * StoryCardWizardRouteBuilder using that same instance, so the steps reflect the stored mode,
 * position and preferences. In Suggested mode, Build offers only a "Start guide" prompt. In any
 * other mode it copies the current step's texts, action and navigation flags. MoveBack and Skip do
 * nothing unless the rebuilt route has a step marked current.
 */
using System;
using System.Linq;
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardWizardController
{
    /// <summary>
    /// The only holder of guide state here. Every route builder created in this class gets this
    /// same instance.
    /// </summary>
    private readonly StoryCardWizardPersistence _persistence = new();

    public StoryCardGuidanceWizardState Build(ObdemexCardData? card)
    {
        var state = new StoryCardGuidanceWizardState();
        if (card is null)
        {
            state.Title = "Open a Story Card first";
            state.Detail = "The guide follows the currently active Story Card.";
            state.WhyText = "Focus a Story Card, then open the guide again.";
            state.PrimaryButtonText = "Close";
            state.PrimaryActionKey = "close";
            return state;
        }

        state.Mode = _persistence.GetMode(card.Id);
        var routeBuilder = new StoryCardWizardRouteBuilder(_persistence);
        state.Steps = routeBuilder.Build(card);
        
        // An empty route returns early, so the title, detail and button texts keep their defaults.
        if (state.Steps.Count == 0)
        {
            return state;
        }

        // If no step is marked current, the first step is shown instead.
        var activeStep = state.Steps.FirstOrDefault(x => x.IsCurrent) ?? state.Steps[0];
        state.ActiveStepIndex = activeStep.Index;
        // The button pulses while any required step is still not completed. Optional steps never
        // cause it to pulse.
        state.PulseGuideButton = state.Steps.Any(x => !x.IsOptional && !x.IsCompleted);

        if (state.Mode == CreatorFlowWizardMode.Suggested)
        {
            state.Header = "Guided mode";
            state.Title = activeStep.Title;
            state.Detail = activeStep.Detail;
            state.WhyText = "Start the guide to let the app walk you through the next required step without taking over the full card.";
            state.PrimaryButtonText = "Start guide";
            state.PrimaryActionKey = "enter_guided";
            state.BlockReason = string.Empty;
            return state;
        }

        state.Header = "Guide is active";
        state.Title = activeStep.Title;
        state.Detail = activeStep.Detail;
        state.WhyText = activeStep.WhyText;
        state.PrimaryButtonText = activeStep.ButtonText;
        state.PrimaryActionKey = activeStep.ActionKey;
        state.BlockReason = activeStep.BlockReason;
        state.IsBlocked = activeStep.IsBlocked;
        // Example: with 4 steps and the active index at 3, CanGoBack is true and CanSkip is false.
        state.CanGoBack = activeStep.Index > 0;
        state.CanSkip = activeStep.Index < state.Steps.Count - 1;
        state.IsOptional = activeStep.IsOptional;

        return state;
    }

    public void EnterGuidedMode(ObdemexCardData? card)
    {
        if (card is null)
        {
            return;
        }
        
        // The mode is stored before the route is built, so the route used for snapping already
        // reflects guided mode.
        _persistence.EnterGuidedMode(card.Id);
        
        // Snap to active step on entry
        var routeBuilder = new StoryCardWizardRouteBuilder(_persistence);
        var route = routeBuilder.Build(card);
        _persistence.SnapToActive(card.Id, route);
    }

    public void ExitGuidedMode(ObdemexCardData? card)
    {
        if (card is null)
        {
            return;
        }

        _persistence.ExitGuidedMode(card.Id);
    }

    public bool IsAutoGuideSuppressed(Guid cardId)
    {
        return _persistence.IsAutoGuideSuppressed(cardId);
    }

    public void SetAutoGuideSuppressed(Guid cardId, bool suppressed)
    {
        _persistence.SetAutoGuideSuppressed(cardId, suppressed);
    }

    public void MoveBack(ObdemexCardData? card)
    {
        if (card is null) return;

        var routeBuilder = new StoryCardWizardRouteBuilder(_persistence);
        var route = routeBuilder.Build(card);
        // With no current step there is no position to move from, so the call does nothing.
        var activeStep = route.FirstOrDefault(x => x.IsCurrent);

        if (activeStep != null)
        {
            _persistence.MoveBack(card.Id, route, activeStep.Index);
        }
    }

    public void Skip(ObdemexCardData? card)
    {
        if (card is null) return;

        var routeBuilder = new StoryCardWizardRouteBuilder(_persistence);
        var route = routeBuilder.Build(card);
        var activeStep = route.FirstOrDefault(x => x.IsCurrent);

        if (activeStep != null)
        {
            _persistence.Skip(card.Id, route, activeStep.Index);
        }
    }

    /// <summary>Returns true when the creator has explicitly entered guided mode for this card.</summary>
    public bool IsGuidedMode(ObdemexCardData? card)
    {
        if (card is null)
        {
            return false;
        }

        return _persistence.GetMode(card.Id) == CreatorFlowWizardMode.Guided;
    }

    /// <summary>Returns the active guide step for a given step key, or null if not found.</summary>
    public StoryCardWizardStep? GetStep(ObdemexCardData? card, string stepKey)
    {
        if (string.IsNullOrWhiteSpace(stepKey))
        {
            return null;
        }

        var route = Build(card);
        // Steps are matched by key ignoring case, against the route that Build has just rebuilt.
        return route.Steps.FirstOrDefault(x => string.Equals(x.Key, stepKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies an exact step preference for the given step key.
    /// </summary>
    public void FocusStep(ObdemexCardData? card, string stepKey)
    {
        if (card is null || string.IsNullOrWhiteSpace(stepKey))
        {
            return;
        }

        // This only records the preference. Nothing is rebuilt here.
        _persistence.SetPreferredStep(card.Id, stepKey, true);
    }

    /// <summary>Clears any pending exact-step preference.</summary>
    public void ClearExactPreference(ObdemexCardData? card)
    {
        if (card is null)
        {
            return;
        }

        _persistence.ClearExactPreference(card.Id);
    }

    /// <summary>Returns the current guide step, or null if none is current.</summary>
    public StoryCardWizardStep? GetActiveStep(ObdemexCardData? card)
    {
        // This goes through the full Build, so the result follows the same stored state as the
        // panel.
        var route = Build(card);
        return route.Steps.FirstOrDefault(x => x.IsCurrent);
    }
}
