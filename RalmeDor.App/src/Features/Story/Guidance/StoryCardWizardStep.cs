/*
 * Represents one wizard step as a mutable data object. Build fills in its texts and completion
 * flags when creating it, then sets IsCurrent, Pulse, IsBlocked and BlockReason in a later pass.
 */
using RalmeDor.App.Features.CreatorFlow;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardWizardStep
{
    /// <summary>
    /// This must match the step's position in Build's list.
    /// </summary>
    public int Index { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string WhyText { get; set; } = string.Empty;
    public string ButtonText { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public CreatorFlowSurface Surface { get; set; } = CreatorFlowSurface.StoryCard;
    public bool IsOptional { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsBlocked { get; set; }
    public bool Pulse { get; set; }
    public string BlockReason { get; set; } = string.Empty;
}
