using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// One video unit per Scene Director video event that carries the raw video source (the primary
    /// flag or RawVideoSource="true" metadata), in timeline order, each playing the event's source
    /// window. Disabled events only with includeDisabled.
    /// </summary>
    private List<StoryMediaUnit> GetSceneBackedRawVideoMediaUnits(bool requireFile, bool includeDisabled)
    {
        var units = new List<StoryMediaUnit>();
        var videos = (SceneDirector?.Events ?? Enumerable.Empty<SceneDirectorEventBase>())
            .OfType<SceneDirectorVideoEvent>()
            .Where(x => (includeDisabled || x.IsEnabled)
                && (x.IsPrimaryRawVideoSource
                    || (x.ProjectionStringMetadata.TryGetValue("RawVideoSource", out var flag)
                        && string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase))))
            .OrderBy(x => x.StartTimeSeconds);
        foreach (var video in videos)
        {
            if (requireFile && !File.Exists(video.SourcePath))
            {
                continue;
            }

            var unit = CreateVideoUnit(video.SourcePath, units.Count);
            unit.SegmentStartSeconds = video.SourceInSeconds;
            unit.SegmentEndSeconds = video.SourceOutSeconds;
            unit.SourceDurationSeconds = video.SourceDurationSeconds;
            units.Add(unit);
        }

        return units;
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
