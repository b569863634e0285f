using System.Globalization;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Output size and frame rate for beat card quick-mix previews, read from the app settings
/// (DefaultResolution "WxH" and Fps); a portrait 1080x1920 at 30 fps when they are unset or broken.
/// </summary>
internal sealed record BeatVideoPreferences(int Width, int Height, int FrameRate)
{
    public static BeatVideoPreferences Load()
    {
        var settings = SettingsService.Current;
        var (width, height) = ParseResolution(settings?.DefaultResolution);
        var fps = settings?.Fps is > 0 and <= 120 ? settings.Fps : 30;
        return new BeatVideoPreferences(width, height, fps);
    }

    /// <summary>Preview size: the output scaled so its long side is at most 1280, kept even.</summary>
    public (int Width, int Height) PreviewSize
    {
        get
        {
            var scale = Math.Min(1.0, 1280.0 / Math.Max(Width, Height));
            return (Even(Width * scale), Even(Height * scale));
        }
    }

    private static (int Width, int Height) ParseResolution(string? text)
    {
        var parts = (text ?? string.Empty).Split('x', 'X');
        if (parts.Length == 2
            && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var w)
            && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            && w >= 16 && h >= 16)
        {
            return (w, h);
        }

        return (1080, 1920);
    }

    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2.0) * 2);
}
