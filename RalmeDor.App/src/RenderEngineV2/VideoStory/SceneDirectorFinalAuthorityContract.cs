using System;
using System.Collections.Generic;
using System.Globalization;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// The render side of Scene Director user authority: which events are final user edits, the
/// hashes that identify a target and an authored layer, and the proof stamped on each render
/// layer so preview and final can be compared.
/// </summary>
internal static class SceneDirectorFinalAuthorityContract
{
    private const string ProofStageKey = "SceneDirectorFinalProofStage";

    public static bool IsUserFinalEvent(SceneDirectorEventBase? sceneEvent)
        => SceneDirectorUserAuthorityGate.IsUserAuthorityEvent(sceneEvent);

    public static string BuildTargetHash(SceneDirectorTargetBinding? target)
        => SceneDirectorAmbientEventAdapter.BuildTargetHash(target);

    /// <summary>
    /// Hash of what the user authored for one layer: event, effect, target and window.
    /// </summary>
    public static double BuildAuthoringPlanHash(
        SceneDirectorEventBase? sceneEvent,
        SceneDirectorTargetBinding? target,
        double startSeconds,
        double endSeconds,
        string? effectId)
    {
        if (sceneEvent == null)
            return 0;

        return SceneDirectorPreviewFinalPlanParityContract.StableOrdinalIgnoreCaseHash(string.Join("|",
            "authoring-v1",
            sceneEvent.EventId.ToString("D"),
            (effectId ?? string.Empty).Trim(),
            BuildTargetHash(target),
            startSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            endSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            sceneEvent.StackOrder.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Records on the event which render stage last carried its user authority.
    /// </summary>
    public static void StampCommon(SceneDirectorEventBase? sceneEvent, string stage)
    {
        if (sceneEvent == null || !IsUserFinalEvent(sceneEvent))
            return;

        sceneEvent.ProjectionStringMetadata[ProofStageKey] = stage ?? string.Empty;
    }

    public static void StampRenderLayer(
        SceneDirectorEventBase? sceneEvent,
        SceneDirectorTargetBinding? target,
        Dictionary<string, double>? values,
        Dictionary<string, string>? metadata,
        double startSeconds,
        double endSeconds,
        string? effectId)
    {
        if (sceneEvent == null)
            return;

        bool userFinal = IsUserFinalEvent(sceneEvent);
        double planHash = BuildAuthoringPlanHash(sceneEvent, target, startSeconds, endSeconds, effectId);
        if (values != null)
        {
            values["sceneDirectorUserFinalAuthority"] = userFinal ? 1d : 0d;
            values["sceneDirectorAuthoringPlanHash"] = planHash;
            values["sceneDirectorAuthoringStartSeconds"] = startSeconds;
            values["sceneDirectorAuthoringEndSeconds"] = endSeconds;
        }

        if (metadata != null)
        {
            metadata["SceneDirectorEventId"] = sceneEvent.EventId.ToString("D");
            metadata["SceneDirectorUserFinalAuthority"] = userFinal ? "true" : "false";
            metadata["SceneDirectorAuthoringPlanHash"] = planHash.ToString("0", CultureInfo.InvariantCulture);
            metadata["SceneDirectorTargetHash"] = BuildTargetHash(target);
            if (!metadata.ContainsKey(ProofStageKey))
                metadata[ProofStageKey] = "RenderLayerStamped";
        }
    }
}
