/*
 * Drives the hover audition state for toy previews. StartToyAudition normalizes the toy id, anchor
 * time and target, then either leaves an identical running audition untouched or overwrites the
 * state with a fresh toy audition. Stop resets the state through its Clear method. Times and
 * target geometry are compared within 0.01, so small differences do not restart an audition.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAuditionService
{
    /// <summary>
    /// Applied both to the anchor time in seconds and to each target geometry value.
    /// </summary>
    private const double TimeEqualityTolerance = 0.01d;

    public void StartToyAudition(
        SceneDirectorHoverAuditionState state,
        string toyId,
        double anchorTimeSeconds,
        SceneDirectorTargetBinding? targetBinding)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        var normalizedToyId = NormalizeId(toyId, nameof(toyId));
        var normalizedAnchorTimeSeconds = NormalizeSeconds(anchorTimeSeconds);
        var normalizedTarget = NormalizeTarget(targetBinding);

        // Returning early keeps StartedAtUtc and PreviewEventId from the running audition, so
        // repeated calls with the same input do not restart it.
        if (IsSameToyAudition(state, normalizedToyId, normalizedAnchorTimeSeconds, normalizedTarget))
        {
            return;
        }

        state.IsActive = true;
        state.ToyId = normalizedToyId;
        // Clearing BehaviorId marks the state as a toy audition; IsSameToyAudition only matches
        // when BehaviorId is blank.
        state.BehaviorId = null;
        state.AnchorTimeSeconds = normalizedAnchorTimeSeconds;
        state.TargetBinding = normalizedTarget;
        state.PreviewQuality = SceneDirectorPreviewQualityHint.Auto;
        state.StartedAtUtc = DateTime.UtcNow;
        state.PreviewEventId = null;
    }

    public void Stop(SceneDirectorHoverAuditionState state)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        // Skips Clear when the state already holds no audition, toy, behavior, target or preview
        // event.
        if (!state.IsActive &&
            string.IsNullOrWhiteSpace(state.ToyId) &&
            string.IsNullOrWhiteSpace(state.BehaviorId) &&
            state.TargetBinding is null &&
            !state.PreviewEventId.HasValue)
        {
            return;
        }

        state.Clear();
    }

    private static string NormalizeId(string value, string paramName)
    {
        // Ids are trimmed but keep their case, so Spark and spark count as different toys in the
        // comparison below.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Id is required.", paramName);
        }

        return value.Trim();
    }

    private static double NormalizeSeconds(double value)
    {
        // NaN, infinities, zero and negative values all become 0; for example -2.5 gives 0 and 3.2
        // stays 3.2.
        if (!double.IsFinite(value) || value <= 0)
        {
            return 0;
        }

        return value;
    }

    private static SceneDirectorTargetBinding? NormalizeTarget(SceneDirectorTargetBinding? targetBinding)
    {
        if (targetBinding is null)
        {
            return null;
        }

        // Normalize is called on the result of Clone, not on the caller's binding.
        var clone = targetBinding.Clone();
        clone.Normalize();
        return clone;
    }

    private static bool IsSameToyAudition(
        SceneDirectorHoverAuditionState state,
        string toyId,
        double anchorTimeSeconds,
        SceneDirectorTargetBinding? targetBinding)
    {
        return state.IsActive
            && string.Equals(state.ToyId, toyId, StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(state.BehaviorId)
            && NearlyEqual(state.AnchorTimeSeconds, anchorTimeSeconds)
            && HaveEquivalentTarget(state.TargetBinding, targetBinding);
    }

    private static bool NearlyEqual(double left, double right)
        => Math.Abs(left - right) <= TimeEqualityTolerance;

    private static bool HaveEquivalentTarget(
        SceneDirectorTargetBinding? left,
        SceneDirectorTargetBinding? right)
    {
        // Also covers the case where both are null.
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        // TargetId and Kind must match exactly; position and size may differ by up to 0.01, so an
        // XNorm of 0.500 and one of 0.509 count as equal.
        return left.TargetId == right.TargetId &&
               left.Kind == right.Kind &&
               NearlyEqual(left.XNorm, right.XNorm) &&
               NearlyEqual(left.YNorm, right.YNorm) &&
               NearlyEqual(left.WidthNorm, right.WidthNorm) &&
               NearlyEqual(left.HeightNorm, right.HeightNorm) &&
               NearlyEqual(left.RadiusNorm, right.RadiusNorm);
    }
}
