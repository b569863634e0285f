/*
 * Enforces one policy over a run of effect segments, checking each candidate and counting the
 * segments that were actually applied. The caller asks TryAllow first and calls MarkApplied only
 * after applying a segment. TryAllow never consumes budget itself, so skipping MarkApplied lets
 * the same budget admit more segments. BuildSummary reports the counts against the budgets.
 */
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects
{
    public sealed class MicroLifeRolloutGate
    {
        private readonly MicroLifeExecutorPolicy _policy;
        private readonly bool _ambientOnly;
        private int _motionCount;
        private int _accentCount;

        public MicroLifeRolloutGate(MicroLifeExecutorPolicy policy, bool ambientOnly)
        {
            _policy = policy;
            _ambientOnly = ambientOnly;
        }

        public bool IsAmbientOnly => _ambientOnly;

        /// <summary>
        /// Checks run in a fixed order (null, policy role, ambient-only, then budgets), so the
        /// reason names the first rule that fails. Reveal and Transition segments that pass the
        /// role checks have no count limit.
        /// </summary>
        public bool TryAllow(VideoStoryEffectSegment? segment, out string reason)
        {
            reason = string.Empty;
            if (segment == null)
            {
                reason = "Segment was null.";
                return false;
            }

            if (!_policy.AllowsRole(segment.Role))
            {
                reason = $"Role '{segment.Role}' is blocked by policy '{_policy.Label}'.";
                return false;
            }

            if (_ambientOnly && segment.Role != VideoStoryEffectRole.Motion)
            {
                reason = "Ambient-only rollout suppresses non-motion segments.";
                return false;
            }

            // With MaxMotionSegments of 2, two MarkApplied calls on Motion segments make the third
            // TryAllow fail here.
            if (segment.Role == VideoStoryEffectRole.Motion && _motionCount >= _policy.MaxMotionSegments)
            {
                reason = $"Motion budget exhausted for policy '{_policy.Label}'.";
                return false;
            }

            if (segment.Role == VideoStoryEffectRole.PayoffAccent && _accentCount >= _policy.MaxAccentSegments)
            {
                reason = $"Accent budget exhausted for policy '{_policy.Label}'.";
                return false;
            }

            return true;
        }

        public void MarkApplied(VideoStoryEffectSegment? segment)
        {
            if (segment == null)
            {
                return;
            }

            // Other roles are not counted.
            if (segment.Role == VideoStoryEffectRole.Motion)
            {
                _motionCount++;
            }
            else if (segment.Role == VideoStoryEffectRole.PayoffAccent)
            {
                _accentCount++;
            }
        }

        public string BuildSummary()
        {
            return $"Mode={_policy.Mode}; Motion={_motionCount}/{_policy.MaxMotionSegments}; Accent={_accentCount}/{_policy.MaxAccentSegments}; AmbientOnly={_ambientOnly}";
        }
    }
}
