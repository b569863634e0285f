using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal static partial class SharedTargetBodyMotionReliabilityV2A
{
    /// <summary>
    /// True when the request asks for any of the given kinds; an empty request wants nothing.
    /// </summary>
    private static bool Wants(IReadOnlyList<MediaTargetEvidenceKind>? desired, params MediaTargetEvidenceKind[] kinds)
    {
        return desired is not null && desired.Any(kinds.Contains);
    }
}
