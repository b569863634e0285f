/*
 * Event data that holds a single StoryCardWizardStep, set once in the constructor and exposed
 * through the read-only Step property.
 */
using System;
using RalmeDor.App.Features.Story.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Guidance;

public sealed class WizardProgressRailStepRequestedEventArgs : EventArgs
{
    public WizardProgressRailStepRequestedEventArgs(StoryCardWizardStep step)
    {
        Step = step;
    }

    public StoryCardWizardStep Step { get; }
}
