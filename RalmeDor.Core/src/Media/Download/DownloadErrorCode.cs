/*
 * Reasons a media download can fail; an unset value reads as Timeout (0).
 */
namespace RalmeDor.Core.Media.Download;

public enum DownloadErrorCode
{
    Timeout,
    Network,
    HttpStatus,
    Cancelled,
    InvalidContent,
    DiskFull,
    Unknown
}
