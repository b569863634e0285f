/*
 * Holds the outcome of an update check, built with init setters or with one of two factories.
 * Skipped and Failed both leave Succeeded and UpdateAvailable false, so callers tell them apart by
 * IsSkipped and read Reason for the cause.
 */
namespace RalmeDor.App.Features.Updates;

public sealed class UpdateCheckResult
{
    public bool Succeeded { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool IsSkipped { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public UpdateManifest? Manifest { get; init; }

    public static UpdateCheckResult Skipped(string reason, string currentVersion) => new()
    {
        IsSkipped = true,
        Reason = reason,
        CurrentVersion = currentVersion
    };

    public static UpdateCheckResult Failed(string reason, string currentVersion) => new()
    {
        Succeeded = false,
        Reason = reason,
        CurrentVersion = currentVersion
    };
}
