using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>
/// Scene Director state stored on the story card: the authored timeline, the committed state and
/// the projection that overrides the render.
/// </summary>
public partial class VideoStoryCardData
{
    public SceneDirectorTimeline? SceneDirector { get; set; }
    public bool SceneDirectorEnabled { get; set; }
    public int SceneDirectorModelVersion { get; set; }
    public SceneCommitState? SceneDirectorCommitState { get; set; }
#pragma warning disable CS0618
    public List<SceneDirectorCommittedStructureSegment>? SceneDirectorCommittedStructureSegments { get; set; }
#pragma warning restore CS0618

    public SceneDirectorProjectedPlan? SceneDirectorProjectedPlan { get; set; }
    public DateTime? SceneDirectorProjectedAtUtc { get; set; }
    public string? SceneDirectorProjectionSummary { get; set; }
    public bool SceneDirectorRenderOverrideEnabled { get; set; }

    public SceneDirectorTimeline EnsureSceneDirectorTimeline()
    {
        SceneDirector ??= new SceneDirectorTimeline();
        return SceneDirector;
    }

    public bool HasSceneDirectorTimeline()
    {
        return SceneDirector != null && (SceneDirector.HasAnyEvents() || SceneDirector.HasAnyTargets());
    }

    /// <summary>
    /// Drops the projected plan, so the render no longer follows Scene Director; the reason is kept
    /// as the projection summary.
    /// </summary>
    public void ClearSceneDirectorProjectedOverrideState(string reason)
    {
        SceneDirectorProjectedPlan = null;
        SceneDirectorProjectedAtUtc = null;
        SceneDirectorRenderOverrideEnabled = false;
        SceneDirectorProjectionSummary = reason ?? string.Empty;
    }

    /// <summary>
    /// Keeps the stored flags in step after a load or save: the commit state exists, a timeline
    /// with events or targets keeps Scene Director enabled, and without a projected plan there is
    /// no render override.
    /// </summary>
    public void RefreshSceneDirectorPersistenceState()
    {
        SceneDirectorCommitState ??= new SceneCommitState();
        if (HasSceneDirectorTimeline())
        {
            SceneDirectorEnabled = true;
        }

        if (SceneDirectorProjectedPlan == null)
        {
            SceneDirectorRenderOverrideEnabled = false;
        }
    }
}
