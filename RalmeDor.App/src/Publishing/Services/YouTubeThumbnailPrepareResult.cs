/*
 * Result of preparing a thumbnail for upload: its path, byte size and whether it was prepared.
 */
namespace RalmeDor.App.Publishing.Services;

public sealed class YouTubeThumbnailPrepareResult
{
    public required string UploadPath { get; init; }
    public required long SizeBytes { get; init; }
    public required bool WasPrepared { get; init; }
}
