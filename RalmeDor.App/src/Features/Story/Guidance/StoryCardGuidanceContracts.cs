/*
 * Plain data holders for Story Card guidance: a short text snapshot with headline, detail and
 * legend, and the wizard state a guided UI binds to, holding the step list, active index, button
 * text, action key and flags.
 */
using System.Collections.Generic;
using RalmeDor.App.Features.CreatorFlow;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardGuidanceSnapshot
{
    public string Headline { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string LegendText { get; set; } = string.Empty;
}

public sealed class StoryCardGuidanceWizardState
{
    /// <summary>
    /// Derived from the current Steps list, so it follows whatever list is assigned; an empty list
    /// means no steps.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;
    /// <summary>
    /// Read-only view of Mode; set Mode to change it.
    /// </summary>
    public bool IsGuided => Mode == CreatorFlowWizardMode.Guided;
    public CreatorFlowWizardMode Mode { get; set; }
    public List<StoryCardWizardStep> Steps { get; set; } = [];
    /// <summary>
    /// Meant to index into Steps; nothing in this class keeps it within the list's range.
    /// </summary>
    public int ActiveStepIndex { get; set; }
    public string Header { get; set; } = "Guided mode";
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string WhyText { get; set; } = string.Empty;
    public string PrimaryButtonText { get; set; } = string.Empty;
    public string PrimaryActionKey { get; set; } = string.Empty;
    public string BlockReason { get; set; } = string.Empty;
    public bool IsBlocked { get; set; }
    public bool CanGoBack { get; set; }
    public bool CanSkip { get; set; }
    public bool IsOptional { get; set; }
    public bool PulseGuideButton { get; set; }
}
