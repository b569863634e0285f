/*
 * States of the FFmpeg setup; an unset value reads as Available (0).
 */
namespace RalmeDor.Core.Models
{
public enum FfmpegStatus
    {
        Available,
        Missing,
        PermissionDenied,
        NetworkError,
        Corrupted,
        UnknownError,
        UserActionRequired
    }
}
