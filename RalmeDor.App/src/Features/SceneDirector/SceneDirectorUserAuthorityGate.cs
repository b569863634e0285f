using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// App-side entry to the user authority rules: every edit that goes through the Scene Director
/// command path is a final user edit, and the render keeps a proof of it.
/// </summary>
public static class SceneDirectorUserAuthorityGate
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorUserAuthorityGate));

    public static bool IsUserAuthorityEvent(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent != null &&
               (SceneDirectorUserAuthorityCore.IsUserFinal(sceneEvent) ||
                SceneDirectorOwnershipRules.IsProtectedUserEvent(sceneEvent));
    }

    /// <summary>
    /// Stamps the replacement as a final user edit before a command stores it. The previous
    /// version's reason is kept when it had one.
    /// </summary>
    public static void PrepareForCommandUpsert(
        SceneDirectorEventBase replacement,
        SceneDirectorEventBase? previous,
        string source,
        string detail,
        string? cardId)
    {
        if (replacement == null)
        {
            return;
        }

        string reason = string.IsNullOrWhiteSpace(detail) ? source : detail;
        if (previous != null &&
            SceneDirectorUserAuthorityCore.IsUserFinal(previous) &&
            previous.ProjectionStringMetadata.TryGetValue(SceneDirectorUserAuthorityCore.UserFinalReasonKey, out string? previousReason) &&
            !string.IsNullOrWhiteSpace(previousReason) &&
            string.IsNullOrWhiteSpace(reason))
        {
            reason = previousReason;
        }

        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(replacement, reason);
        Log.Debug("[SCENE_DIRECTOR_USER_AUTHORITY] CardId={CardId} EventId={EventId} Source={Source} Replaces={Replaces}",
            cardId ?? "<none>", replacement.EventId, source, previous != null);
    }

    public static void ClaimTargetEditAuthority(SceneDirectorEventBase sceneEvent, string? cardId, string reason)
    {
        if (sceneEvent == null)
        {
            return;
        }

        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(sceneEvent, reason);
        Log.Debug("[SCENE_DIRECTOR_TARGET_AUTHORITY] CardId={CardId} EventId={EventId} Reason={Reason}",
            cardId ?? "<none>", sceneEvent.EventId, reason);
    }

    /// <summary>
    /// Carries the event's user authority into the render params, so the effect side keeps a user
    /// edit (and its target) away from recipes and caches.
    /// </summary>
    public static void StampRenderProofParams(
        SceneDirectorEventBase? sceneEvent,
        SceneDirectorTargetBinding? target,
        Dictionary<string, double>? values)
    {
        if (sceneEvent == null || values == null)
        {
            return;
        }

        bool userFinal = IsUserAuthorityEvent(sceneEvent);
        values[SceneDirectorUserAuthorityCore.UserFinalNumericKey] = userFinal ? 1d : 0d;
        values["sceneDirectorUserTargetAuthority"] = userFinal && target != null ? 1d : 0d;
    }
}
