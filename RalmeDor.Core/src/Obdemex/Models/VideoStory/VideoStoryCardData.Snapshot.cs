using System;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public partial class VideoStoryCardData
{
    /// <summary>The Scene Director state as it was at the last commit.</summary>
    public SceneDirectorSnapshot? SceneDirectorCommittedSnapshot { get; set; }

    /// <summary>
    /// Stores a copy of the committed timeline with the story's flags, projected plan and
    /// structure segments, dated to the commit.
    /// </summary>
    public void CaptureCommittedSceneDirectorSnapshot(DateTime committedAtUtc)
    {
        var timeline = SceneDirectorTimelineCloneUtility.Clone(SceneDirector ?? new SceneDirectorTimeline());
        SceneDirectorCommittedSnapshot = SceneDirectorTimelineCloneUtility.CreateSnapshot(this, timeline, committedAtUtc);
    }
}
