/*
 * Turns a transition event's start and end boundary tokens into a pair of existing media files for
 * previewing. TryResolve reads the tokens from the event's phase keys, or else from a "start->end"
 * value in its metadata or notes. It then tries the story's timing map and, if that fails, the
 * story's adaptive media units, joining both failure reasons when neither works. A token either
 * matches a map node by name or is read as Node:n, Start, Mid/Middle or End and turned into an
 * index. Each resulting source must name a file that exists on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Bridges Scene Director transition boundaries to real media sources.
/// Source of truth is the adaptive story-media basePreviewTimingMap and adaptive basePreviewUnits.
/// </summary>
public sealed class SceneDirectorTransitionPreviewSourceResolver
{
    /// <summary>
    /// A single static logger tagged with this class name as Component, shared by all the static
    /// helpers below.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorTransitionPreviewSourceResolver)); 

    public bool TryResolve(
        VideoStoryCardData? story,
        SceneDirectorTransitionEvent? transition,
        out SceneDirectorTransitionPreviewSourcePair? sourcePair,
        out string reason)
    {
        sourcePair = null;
        // Every return path below overwrites this value, so it only shows if a new early return
        // forgets to set reason.
        reason = "Transition preview source resolver did not run.";

        if (story == null)
        {
            reason = "Story data is missing.";
            Log.Warning("[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_NO_STORY] Reason={Reason}", reason);
            return false;
        }

        if (transition == null)
        {
            reason = "Transition event is missing.";
            Log.Warning("[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_NO_EVENT] Reason={Reason}", reason);
            return false;
        }

        Log.Information(
            "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_BEGIN] EventId={EventId} Effect={EffectId} BoundaryStart={BoundaryStart} BoundaryEnd={BoundaryEnd} TimingMapPath={TimingMapPath}",
            transition.EventId,
            transition.TransitionEffectId ?? "<none>",
            transition.BoundaryStartMediaUnitId ?? "<none>",
            transition.BoundaryEndMediaUnitId ?? "<none>",
            story.SceneDirectorBasePreviewTimingMapPath ?? "<none>");

        // On success this leaves reason empty; the later branches replace it.
        if (!TryResolveBoundaryTokens(transition, out var startToken, out var endToken, out reason))
        {
            Log.Warning(
                "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_TOKEN_FAIL] EventId={EventId} Effect={EffectId} Reason={Reason} Notes={Notes}",
                transition.EventId,
                transition.TransitionEffectId ?? "<none>",
                reason,
                transition.Notes ?? "<none>");
            return false;
        }

        // The timing map is tried first. Its failure text is kept in mapReason so it can be
        // combined with the adaptive-unit failure below.
        if (TryResolveFromBasePreviewTimingMap(story, startToken, endToken, out sourcePair, out var mapReason))
        {
            reason = "Resolved from BasePreviewTimingMap.";
            Log.Information(
                "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_MAP_OK] EventId={EventId} Boundary={Boundary} StartPath={StartPath} EndPath={EndPath} Fingerprint={Fingerprint}",
                transition.EventId,
                startToken + "->" + endToken,
                sourcePair?.Start.PhysicalPath ?? "<none>",
                sourcePair?.End.PhysicalPath ?? "<none>",
                sourcePair?.CacheFingerprint ?? "<none>");
            return true;
        }

        Log.Warning(
            "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_MAP_FAIL] EventId={EventId} Boundary={Boundary} TimingMapPath={TimingMapPath} Reason={Reason}",
            transition.EventId,
            startToken + "->" + endToken,
            story.SceneDirectorBasePreviewTimingMapPath ?? "<none>",
            mapReason);

        if (TryResolveFromAdaptiveMediaUnits(story, startToken, endToken, out sourcePair, out var unitReason))
        {
            reason = "Resolved from AdaptiveStoryMediaUnits.";
            Log.Information(
                "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVER_UNITS_OK] EventId={EventId} Boundary={Boundary} StartPath={StartPath} EndPath={EndPath} Fingerprint={Fingerprint}",
                transition.EventId,
                startToken + "->" + endToken,
                sourcePair?.Start.PhysicalPath ?? "<none>",
                sourcePair?.End.PhysicalPath ?? "<none>",
                sourcePair?.CacheFingerprint ?? "<none>");
            return true;
        }

        // For example: "BasePreviewTimingMap failed: BasePreviewTimingMap has fewer than two
        // nodes.; AdaptiveStoryMediaUnits failed: Adaptive story media has fewer than two units."
        reason = "BasePreviewTimingMap failed: " + mapReason + "; AdaptiveStoryMediaUnits failed: " + unitReason;
        Log.Warning(
            "[SD_TRANSITION_PREVIEW_SOURCE_UNRESOLVED] EventId={EventId} Effect={EffectId} Boundary={Boundary} Reason={Reason} NextStep={NextStep}",
            transition.EventId,
            transition.TransitionEffectId ?? "<none>",
            startToken + "->" + endToken,
            reason,
            "Verify boundary tokens, BasePreviewTimingMap node tokens, and adaptive media visual anchors.");
        return false;
    }

    private static bool TryResolveBoundaryTokens(
        SceneDirectorTransitionEvent transition,
        out string startToken,
        out string endToken,
        out string reason)
    {
        startToken = string.Empty;
        endToken = string.Empty;
        reason = string.Empty;

        // The event's own phase keys take priority; metadata and notes are consulted only when
        // these are unavailable.
        if (transition.TryGetBoundaryPhaseKeys(out startToken, out endToken))
        {
            return true;
        }

        if (TryResolveBoundaryTokensFromMetadata(transition, out startToken, out endToken))
        {
            return true;
        }

        reason = "Transition has no usable boundary source tokens.";
        return false;
    }

    /// <summary>
    /// Only the TransitionBoundarySnapTarget key is read. The metadata dictionary is checked before
    /// the notes, and a metadata value that fails to split still lets the notes be tried.
    /// </summary>
    private static bool TryResolveBoundaryTokensFromMetadata(
        SceneDirectorTransitionEvent transition,
        out string startToken,
        out string endToken)
    {
        startToken = string.Empty;
        endToken = string.Empty;

        if (transition.ProjectionStringMetadata.TryGetValue("TransitionBoundarySnapTarget", out var metaTarget) &&
            TrySplitBoundaryPair(metaTarget, out startToken, out endToken))
        {
            return true;
        }

        if (TryReadNoteToken(transition.Notes, "TransitionBoundarySnapTarget", out var noteTarget) &&
            TrySplitBoundaryPair(noteTarget, out startToken, out endToken))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// "Start -&gt; End" splits into "Start " and " End" and trims to Start and End, which
    /// succeeds. "A-&gt;B-&gt;C" uses A and B and ignores the rest. "-&gt;B" leaves one part and
    /// fails, and "Start-&gt;start" fails because the tokens are equal ignoring case.
    /// </summary>
    private static bool TrySplitBoundaryPair(string? value, out string startToken, out string endToken)
    {
        startToken = string.Empty;
        endToken = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Split(new[] { "->" }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        startToken = parts[0].Trim();
        endToken = parts[1].Trim();
        return !string.IsNullOrWhiteSpace(startToken) &&
               !string.IsNullOrWhiteSpace(endToken) &&
               !string.Equals(startToken, endToken, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryResolveFromBasePreviewTimingMap(
        VideoStoryCardData story,
        string startToken,
        string endToken,
        out SceneDirectorTransitionPreviewSourcePair? sourcePair,
        out string reason)
    {
        sourcePair = null;
        reason = string.Empty;

        // A failed load and a null map both count as a missing map.
        if (!SceneDirectorBasePreviewTimingMapService.TryLoad(story.SceneDirectorBasePreviewTimingMapPath, out var timingMap) ||
            timingMap is null)
        {
            reason = "BasePreviewTimingMap is missing or not readable.";
            return false;
        }

        if (timingMap.Nodes is null || timingMap.Nodes.Count < 2)
        {
            reason = "BasePreviewTimingMap has fewer than two nodes.";
            return false;
        }

        // The start token is checked first, so when both tokens are unknown, only the start token
        // appears in the reason.
        if (!TryResolveNodeFromMap(timingMap.Nodes, startToken, out var startNode, out var startIndex))
        {
            reason = "BasePreviewTimingMap has no start node for token " + startToken + ".";
            return false;
        }

        if (!TryResolveNodeFromMap(timingMap.Nodes, endToken, out var endNode, out var endIndex))
        {
            reason = "BasePreviewTimingMap has no end node for token " + endToken + ".";
            return false;
        }

        // The builder's reason flows straight into this method's reason, so a missing file is
        // reported with the token that caused it.
        if (!TryBuildSourceFromTimingNode(startToken, startNode, startIndex, out var startSource, out reason))
        {
            return false;
        }

        if (!TryBuildSourceFromTimingNode(endToken, endNode, endIndex, out var endSource, out reason))
        {
            return false;
        }

        sourcePair = new SceneDirectorTransitionPreviewSourcePair(startSource, endSource, "BasePreviewTimingMap");
        Log.Debug(
            "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVED_MAP] Boundary={Boundary} Start={StartPath} End={EndPath}",
            startToken + "->" + endToken,
            startSource.PhysicalPath,
            endSource.PhysicalPath);
        return true;
    }

    /// <summary>
    /// A node whose Token equals the token, ignoring case, wins first, and the earliest such node
    /// is used. Otherwise the token is read as a positional index. With five nodes, "Mid" gives
    /// index 2, while "Node:7" parses to 7 and is rejected by the range check.
    /// </summary>
    private static bool TryResolveNodeFromMap(
        IReadOnlyList<SceneDirectorBasePreviewNodeTiming> nodes,
        string token,
        out SceneDirectorBasePreviewNodeTiming? node,
        out int index)
    {
        node = null;
        index = -1;

        var exact = nodes
            .Select((item, itemIndex) => new { item, itemIndex })
            .FirstOrDefault(x => string.Equals(x.item.Token, token, StringComparison.OrdinalIgnoreCase));

        if (exact is not null)
        {
            node = exact.item;
            index = exact.itemIndex;
            return true;
        }

        if (!TryResolveTokenIndex(token, nodes.Count, out index))
        {
            return false;
        }

        // Node:n indexes are not range-checked when parsed and can be negative or too large, so
        // they are checked here.
        if (index < 0 || index >= nodes.Count)
        {
            return false;
        }

        node = nodes[index];
        return true;
    }

    /// <summary>
    /// Turns a map node into a preview source only when its SourcePath names an existing file. The
    /// slide id falls back to the token when blank, and video is judged from the file extension.
    /// </summary>
    private static bool TryBuildSourceFromTimingNode(
        string token,
        SceneDirectorBasePreviewNodeTiming? node,
        int index,
        out SceneDirectorTransitionPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;

        if (node == null)
        {
            reason = "Timing node for " + token + " is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(node.SourcePath) || !File.Exists(node.SourcePath))
        {
            reason = "Timing node " + token + " has no existing source path.";
            return false;
        }

        source = new SceneDirectorTransitionPreviewSource(
            token,
            node.SourcePath,
            string.IsNullOrWhiteSpace(node.SlideId) ? token : node.SlideId,
            IsVideoPath(node.SourcePath),
            index,
            node.StartSeconds,
            node.EndSeconds,
            "BasePreviewTimingMapNode");
        return true;
    }

    private static bool TryResolveFromAdaptiveMediaUnits(
        VideoStoryCardData story,
        string startToken,
        string endToken,
        out SceneDirectorTransitionPreviewSourcePair? sourcePair,
        out string reason)
    {
        sourcePair = null;
        reason = string.Empty;

        // Null entries are removed first, so the two-unit minimum and the index range below count
        // only real units.
        var units = story.GetPreferredAdaptiveStoryMediaUnits()
            .Where(x => x is not null)
            .ToList();

        if (units.Count < 2)
        {
            reason = "Adaptive story media has fewer than two units.";
            return false;
        }

        if (!TryBuildSourceFromUnitToken(units, startToken, out var startSource, out reason))
        {
            return false;
        }

        if (!TryBuildSourceFromUnitToken(units, endToken, out var endSource, out reason))
        {
            return false;
        }

        sourcePair = new SceneDirectorTransitionPreviewSourcePair(startSource, endSource, "AdaptiveStoryMediaUnits");
        Log.Debug(
            "[SD_TRANSITION_PREVIEW_SOURCE_RESOLVED_UNITS] Boundary={Boundary} Start={StartPath} End={EndPath}",
            startToken + "->" + endToken,
            startSource.PhysicalPath,
            endSource.PhysicalPath);
        return true;
    }

    /// <summary>
    /// Units are never matched by name; only the positional forms (Node:n, Start, Mid/Middle, End)
    /// can resolve here. A unit counts as video if it is flagged as a clip or if its file has a
    /// video extension.
    /// </summary>
    private static bool TryBuildSourceFromUnitToken(
        IReadOnlyList<StoryMediaUnit> units,
        string token,
        out SceneDirectorTransitionPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;

        if (!TryResolveTokenIndex(token, units.Count, out var index))
        {
            reason = "Adaptive story media could not resolve token " + token + ".";
            return false;
        }

        if (index < 0 || index >= units.Count)
        {
            reason = "Adaptive story media token " + token + " resolved outside media range.";
            return false;
        }

        var unit = units[index];
        var path = ResolveUnitPreviewPath(unit);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            reason = $"Adaptive story media unit {index} has no existing preview source.";
            return false;
        }

        source = new SceneDirectorTransitionPreviewSource(
            token,
            path,
            unit.DisplayName,
            unit.IsVideoClip || IsVideoPath(path),
            index,
            unit.SegmentStartSeconds,
            unit.SegmentEndSeconds,
            "AdaptiveStoryMediaUnit");
        return true;
    }

    /// <summary>
    /// Prefers the unit's visual anchor path when that file exists, then its SourcePath when that
    /// file exists, and otherwise returns null.
    /// </summary>
    private static string? ResolveUnitPreviewPath(StoryMediaUnit? unit)
    {
        if (unit is null)
        {
            return null;
        }

        var visualAnchor = unit.ResolveVisualAnchorPath();
        if (!string.IsNullOrWhiteSpace(visualAnchor) && File.Exists(visualAnchor))
        {
            return visualAnchor;
        }

        return unit.SourcePath is not null && File.Exists(unit.SourcePath)
            ? unit.SourcePath
            : null;
    }

    /// <summary>
    /// Node:n is parsed with the invariant culture and not range-checked, so callers must check it.
    /// Mid resolves to count/2: 4 gives 2, 2 gives 1, and 1 gives 0. End resolves to count - 1. Any
    /// other token fails, and a count of zero or less fails for every token.
    /// </summary>
    private static bool TryResolveTokenIndex(string token, int count, out int index)
    {
        index = -1;
        if (count <= 0 || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var normalized = token.Trim();

        if (normalized.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(
                normalized.Substring("Node:".Length),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out index);
        }

        if (string.Equals(normalized, "Start", StringComparison.OrdinalIgnoreCase))
        {
            index = 0;
            return true;
        }

        if (string.Equals(normalized, "Mid", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Middle", StringComparison.OrdinalIgnoreCase))
        {
            index = Math.Max(0, Math.Min(count - 1, count / 2));
            return true;
        }

        if (string.Equals(normalized, "End", StringComparison.OrdinalIgnoreCase))
        {
            index = Math.Max(0, count - 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads key=value pairs separated by semicolons. For example,
    /// "Foo=1;TransitionBoundarySnapTarget=Start-&gt;End" yields "Start-&gt;End". Parts with no '='
    /// or a leading '=' are skipped. The first pair whose key matches decides the result, so a
    /// blank value returns false without looking at later pairs.
    /// </summary>
    private static bool TryReadNoteToken(string? notes, string key, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(notes) || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        foreach (var part in notes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var equalsIndex = part.IndexOf('=');
            if (equalsIndex <= 0)
            {
                continue;
            }

            if (string.Equals(part.Substring(0, equalsIndex).Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                value = part.Substring(equalsIndex + 1).Trim();
                return !string.IsNullOrWhiteSpace(value);
            }
        }

        return false;
    }

    /// <summary>
    /// The extension is compared in lower case. A null path gives a null extension and so counts as
    /// not video.
    /// </summary>
    private static bool IsVideoPath(string? path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".wmv" or ".mkv" or ".webm";
    }
}
