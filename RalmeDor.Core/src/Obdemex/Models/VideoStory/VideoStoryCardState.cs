using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>Output of the lane reveal renderer: the plan file it wrote.</summary>
public sealed class VideoStoryLaneRevealState
{
    public string LaneRendererPlanPath { get; set; } = string.Empty;
}

/// <summary>Playback state of the story film: its timeline and the clips on its source strip.</summary>
public sealed class VideoStoryPlaybackState
{
    public VideoStoryPlaybackTimeline? Timeline { get; set; }
}

public sealed class VideoStoryPlaybackTimeline
{
    public VideoStorySourceStrip? SourceStrip { get; set; }
}

public sealed class VideoStorySourceStrip
{
    public List<VideoStoryClipData> Clips { get; set; } = new();
}

/// <summary>The transport between story beats and the transition plan it carries.</summary>
public sealed class VideoStoryTransportCapsule
{
    public VideoStoryTransitionPlan? TransitionPlan { get; set; }
}

public sealed class VideoStoryTransitionPlan
{
    public string TransitionImagePath { get; set; } = string.Empty;
}

/// <summary>The story template applied last.</summary>
public sealed class VideoStoryTemplateStamp
{
    public string TemplateName { get; set; } = string.Empty;
}
