namespace RalmeDor.App.Features.CreatorFlow;

/// <summary>
/// The one highlighted next move of the creator flow; ActionKey names the command the card runs.
/// </summary>
public sealed class CreatorFlowNextAction
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string ButtonText { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public CreatorFlowSurface Surface { get; set; } = CreatorFlowSurface.StoryCard;
}

/// <summary>
/// One row of the step list; Order sorts the rows, and IsCurrent marks the step the flow is on.
/// </summary>
public sealed class CreatorFlowStep
{
    public CreatorFlowStepKind Kind { get; set; }
    public int Order { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public CreatorFlowStepState State { get; set; }
    public string StateLabel { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public bool Pulse { get; set; }
}

public sealed class CreatorFlowStatusChip
{
    public string Text { get; set; } = string.Empty;
    public CreatorFlowStatusChipTone Tone { get; set; }
    public bool Pulse { get; set; }
}

public sealed class CreatorFlowAttentionRequest
{
    public CreatorFlowSurface Surface { get; set; }
    public string Headline { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}

/// <summary>
/// The whole creator-flow view state. NextAction and both lists start non-null, while Attention
/// stays null unless something asks for attention.
/// </summary>
public sealed class CreatorFlowSnapshot
{
    public string Headline { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public CreatorFlowNextAction NextAction { get; set; } = new();
    public List<CreatorFlowStep> Steps { get; set; } = new();
    public List<CreatorFlowStatusChip> StatusChips { get; set; } = new();
    public bool CanRender { get; set; }
    public bool PulseNextAction { get; set; }
    public CreatorFlowAttentionRequest? Attention { get; set; }
}
