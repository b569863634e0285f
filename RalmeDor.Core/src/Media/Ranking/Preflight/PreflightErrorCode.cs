/*
 * Reasons a ranking preflight check fails.
 */
namespace RalmeDor.Core.Media.Ranking.Preflight;

public enum PreflightErrorCode
{
    MissingSource,
    InvalidTrim,
    OverlappingSegments,
    ZeroDuration,
    InvalidMedia,
    UnsupportedFormat,
    DeterminismViolation,
    Unknown,
    
    /// <summary>
    /// Starts a block at 100; SmokeGuardMisconfigured becomes 101.
    /// </summary>
    MaxDurationExceeded = 100,
    SmokeGuardMisconfigured
}
