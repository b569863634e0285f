using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Everything one hook run reads: the card's story media (units, nodes or the legacy image
/// triplet), the narration text and timing, the user's engine settings and the visual evidence
/// gathered for the nodes.
/// </summary>
public sealed class HookEngineContext
{
    public Guid CardId { get; set; }

    // Engine settings, with the same defaults as HookEngineState.
    public HookMode HookMode { get; set; }
    public HookIntensityPreference IntensityPreference { get; set; } = HookIntensityPreference.Medium;
    public bool EnableMicroLife { get; set; } = true;
    public bool KeepManualTiming { get; set; } = true;
    public bool KeepManualRevealStructure { get; set; }
    public bool AvoidHardCuts { get; set; } = true;
    public bool LockHookType { get; set; }
    public HookType? LockedHookType { get; set; }
    public bool UseStoryTimingUnitV1 { get; set; } = StoryTimingUnitFeatureGate.IsStoryTimingUnitV1Enabled;

    /// <summary>
    /// When true, Generate builds visual story nodes from the media before scoring.
    /// </summary>
    public bool PreferSequenceInput { get; set; } = true;

    /// <summary>
    /// "LegacyTriplet" until a run finds three or more nodes ("StillSequence" or
    /// "AdaptiveMediaSequence").
    /// </summary>
    public string InputMode { get; set; } = "LegacyTriplet";

    // Legacy three-image input; kept in step with the media units and nodes by the Sync methods.
    public string Image1Path { get; set; } = string.Empty;
    public string Image2Path { get; set; } = string.Empty;
    public string Image3Path { get; set; } = string.Empty;

    /// <summary>
    /// Ordered still image paths of the story, used when no media units are given.
    /// </summary>
    public List<string> StoryImagePaths { get; set; } = new();
    public List<StoryMediaUnit> StoryMediaUnits { get; set; } = new();
    public List<VisualStoryNode> VisualStoryNodes { get; set; } = new();

    // Narration.
    public string HookLineText { get; set; } = string.Empty;
    public string FullStoryText { get; set; } = string.Empty;
    public List<string> StoryLineTexts { get; set; } = new();
    public string VoiceoverPath { get; set; } = string.Empty;
    public double AudioDurationSeconds { get; set; }
    public double? ExistingBeat1Seconds { get; set; }
    public double? ExistingBeat2Seconds { get; set; }
    public double? ExistingBeat3Seconds { get; set; }
    public NarrationTimingMap? NarrationTiming { get; set; }
    public string NarrationTimingSourceSummary { get; set; } = string.Empty;

    // Visual evidence gathered for the nodes.
    public Dictionary<string, double> VisualEvidenceHints { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<VisualEvidenceMap> VisualEvidenceMaps { get; set; } = new();
    public List<SceneSemanticProbeResult> SceneSemanticProbes { get; set; } = new();

    public bool HasStoryText =>
        !string.IsNullOrWhiteSpace(HookLineText)
        || !string.IsNullOrWhiteSpace(FullStoryText)
        || (StoryLineTexts?.Any(x => !string.IsNullOrWhiteSpace(x)) ?? false);

    public bool HasStoryMediaUnits => StoryMediaUnits?.Any(x => x is not null) ?? false;

    /// <summary>
    /// How many story images the run works with: the nodes when there are any, else the media
    /// units, else the ordered image paths.
    /// </summary>
    public int ResolvedNodeCount
    {
        get
        {
            var nodeCount = GetOrderedStoryNodes().Count;
            if (nodeCount > 0)
                return nodeCount;

            var unitCount = GetOrderedStoryMediaUnits().Count;
            if (unitCount > 0)
                return unitCount;

            return GetOrderedStoryImagePaths().Count;
        }
    }

    public IReadOnlyList<StoryMediaUnit> GetOrderedStoryMediaUnits()
    {
        return (StoryMediaUnits ?? new List<StoryMediaUnit>())
            .Where(x => x is not null)
            .OrderBy(x => x.OrderIndex)
            .ToList();
    }

    public IReadOnlyList<VisualStoryNode> GetOrderedStoryNodes()
    {
        return (VisualStoryNodes ?? new List<VisualStoryNode>())
            .Where(x => x is not null)
            .OrderBy(x => x.SequenceIndex)
            .ToList();
    }

    /// <summary>
    /// The ordered still paths, or the legacy triplet when none are set. Blank and repeated paths
    /// are dropped.
    /// </summary>
    public IReadOnlyList<string> GetOrderedStoryImagePaths()
    {
        var source = StoryImagePaths is { Count: > 0 }
            ? StoryImagePaths
            : new List<string> { Image1Path, Image2Path, Image3Path };
        return source
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// First, middle and last ordered media unit. The middle index rounds away from zero, so with
    /// two units the middle is the last one, and one unit fills all three.
    /// </summary>
    public (StoryMediaUnit? First, StoryMediaUnit? Second, StoryMediaUnit? Third) GetRepresentativeStoryMediaUnits()
    {
        var ordered = GetOrderedStoryMediaUnits();
        if (ordered.Count == 0)
            return (null, null, null);

        var last = ordered.Count - 1;
        var middle = ordered.Count <= 1 ? 0 : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);
        return (ordered[0], ordered[middle], ordered[last]);
    }

    public void SyncLegacyImageTripletFromMediaUnits()
    {
        var (first, second, third) = GetRepresentativeStoryMediaUnits();
        ApplyTriplet(first?.ResolveVisualAnchorPath(), second?.ResolveVisualAnchorPath(), third?.ResolveVisualAnchorPath());
    }

    public void SyncLegacyImageTripletFromNodes()
    {
        var ordered = GetOrderedStoryNodes().Where(x => x.HasSource).ToList();
        if (ordered.Count == 0)
            return;

        var last = ordered.Count - 1;
        var middle = ordered.Count <= 1 ? 0 : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);
        ApplyTriplet(ordered[0].SourcePath, ordered[middle].SourcePath, ordered[last].SourcePath);
    }

    private void ApplyTriplet(string? path1, string? path2, string? path3)
    {
        // Blank slots keep their previous path, so a partly resolved triplet never wipes input.
        if (!string.IsNullOrWhiteSpace(path1))
            Image1Path = path1;
        if (!string.IsNullOrWhiteSpace(path2))
            Image2Path = path2;
        if (!string.IsNullOrWhiteSpace(path3))
            Image3Path = path3;
    }
}
