using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

/// <summary>
/// Decides whether beat analysis may use the Direct3D 11 hot path: only on Windows and only while
/// the native GPU pipeline is enabled in settings.
/// </summary>
internal static class BeatGpuHotPathPolicy
{
    private static Serilog.ILogger Log => Serilog.Log.ForContext(typeof(BeatGpuHotPathPolicy));

    public static bool IsEnabled(out string reason)
    {
        if (!OperatingSystem.IsWindows())
        {
            reason = "Direct3D 11 is only available on Windows";
            return false;
        }

        if (SettingsService.Current is { EnableNativeGpuPipeline: false })
        {
            reason = "native GPU pipeline disabled in settings";
            return false;
        }

        reason = "native GPU pipeline enabled";
        return true;
    }

    public static void LogDecision(string tag, string? path, bool allowed, string reason)
    {
        Log.Information(
            "[{Tag}] Source={Source} Allowed={Allowed} Reason={Reason}",
            tag,
            System.IO.Path.GetFileName(path ?? string.Empty),
            allowed,
            reason);
    }
}
