/*
 * Decides whether a hook suggestion should be hidden because it duplicates a protected user event
 * or an already committed event. The decision uses start-time tolerance, time overlap and target
 * proximity. IsProtectedUserEvent gates suppression, and GetTarget supplies the local-effect or
 * behavior bindings for the proximity check.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

public static class SceneDirectorOwnershipRules
{
    /// <summary>
    /// An event is protected if it has any lock state other than None, any user-side ownership
    /// (AutoDisabledByUser included), or a User source. Null is not protected.
    /// </summary>
    public static bool IsProtectedUserEvent(SceneDirectorEventBase? sceneEvent)
    {
        if (sceneEvent == null)
        {
            return false;
        }

        return sceneEvent.LockState != SceneDirectorEventLockState.None
               || sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserCreated
               || sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserModifiedAuto
               || sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserLocked
               || sceneEvent.OwnershipState == SceneDirectorOwnershipState.AutoDisabledByUser
               || sceneEvent.Source == SceneDirectorEventSource.User;
    }

    public static bool ShouldSuppressHookSuggestion(SceneDirectorEventBase? userEvent, SceneDirectorEventBase? hookEvent)
    {
        if (userEvent == null || hookEvent == null)
        {
            return false;
        }

        if (!IsProtectedUserEvent(userEvent))
        {
            return false;
        }

        if (userEvent.Kind != hookEvent.Kind)
        {
            return false;
        }

        // Transitions match when their starts differ by at most 0.35 s. Other kinds need at least
        // 0.12 s of overlap and a shared target zone.
        return userEvent.Kind switch
        {
            SceneDirectorEventKind.Transition => Math.Abs(userEvent.StartTimeSeconds - hookEvent.StartTimeSeconds) <= 0.35,
            _ => HasMeaningfulTimeOverlap(userEvent, hookEvent) && ShareTargetZone(userEvent, hookEvent)
        };
    }

    /// <summary>
    /// Unlike suppression, this does not require the committed event to be protected. Every kind
    /// needs starts within 0.35 s, and kinds other than the three listed never match.
    /// </summary>
    public static bool ShouldTreatAsAlreadyAccepted(SceneDirectorEventBase? committedEvent, SceneDirectorEventBase? hookEvent)
    {
        if (committedEvent == null || hookEvent == null)
        {
            return false;
        }

        if (committedEvent.Kind != hookEvent.Kind)
        {
            return false;
        }

        if (Math.Abs(committedEvent.StartTimeSeconds - hookEvent.StartTimeSeconds) > 0.35)
        {
            return false;
        }

        return committedEvent.Kind switch
        {
            SceneDirectorEventKind.Transition => true,
            SceneDirectorEventKind.LocalEffect => ShareTargetZone(committedEvent, hookEvent),
            SceneDirectorEventKind.Behavior => ShareTargetZone(committedEvent, hookEvent),
            _ => false
        };
    }

    /// <summary>
    /// Overlap is the shared span and is negative when the events are disjoint. For example, 1–3 s
    /// and 2.9–5 s overlap by 0.1 s, which is below the threshold.
    /// </summary>
    public static bool HasMeaningfulTimeOverlap(SceneDirectorEventBase left, SceneDirectorEventBase right)
    {
        var overlap = Math.Min(left.EndTimeSeconds, right.EndTimeSeconds) - Math.Max(left.StartTimeSeconds, right.StartTimeSeconds);
        return overlap >= 0.12;
    }

    /// <summary>
    /// Matches on the same target ID or on positions within 0.20 in normalized coordinates. For
    /// example, dx 0.12 and dy 0.16 give a distance of 0.20, which counts. An event without a
    /// binding never shares a zone.
    /// </summary>
    public static bool ShareTargetZone(SceneDirectorEventBase left, SceneDirectorEventBase right)
    {
        var leftTarget = GetTarget(left);
        var rightTarget = GetTarget(right);
        if (leftTarget == null || rightTarget == null)
        {
            return false;
        }

        if (leftTarget.TargetId == rightTarget.TargetId)
        {
            return true;
        }

        var dx = leftTarget.XNorm - rightTarget.XNorm;
        var dy = leftTarget.YNorm - rightTarget.YNorm;
        return Math.Sqrt(dx * dx + dy * dy) <= 0.20;
    }

    public static SceneDirectorTargetBinding? GetTarget(SceneDirectorEventBase? sceneEvent)
    {
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent localEffect => localEffect.TargetBinding,
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding,
            _ => null
        };
    }
}
