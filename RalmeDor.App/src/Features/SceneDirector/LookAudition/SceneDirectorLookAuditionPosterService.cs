using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

/// <summary>
/// Draws audition tiles: the snapshot's still (or a dark demo frame when there is none) with the
/// look's accent glow over the selected target or the frame centre. The glow swells and fades
/// with the replay phase, peaking at phase 0.5.
/// </summary>
public sealed class SceneDirectorLookAuditionPosterService
{
    private const int TileWidth = 180;
    private const int TileHeight = 320;
    private readonly Dictionary<string, ImageSource?> _stillCache = new(StringComparer.OrdinalIgnoreCase);

    public ImageSource CreateReplayFrame(
        SceneDirectorLookAuditionSnapshot snapshot,
        SceneDirectorLookAuditionItem item,
        double phase)
    {
        double p = double.IsFinite(phase) ? Math.Clamp(phase, 0.0, 1.0) : 0.0;
        double pulse = Math.Sin(p * Math.PI);
        var rect = new Rect(0, 0, TileWidth, TileHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var still = snapshot.IsVideo ? null : LoadStill(snapshot.SourcePath);
            if (still != null)
            {
                dc.DrawImage(still, rect);
            }
            else
            {
                dc.DrawRectangle(
                    new LinearGradientBrush(Color.FromRgb(0x1A, 0x1D, 0x26), Color.FromRgb(0x07, 0x08, 0x0C), 90),
                    null,
                    rect);
            }

            Color accent = ParseAccent(item.AccentHex);
            double cx = TileWidth * 0.5;
            double cy = TileHeight * 0.5;
            double radius = TileWidth * 0.35;
            if (snapshot.SelectedTarget is { } target)
            {
                cx = TileWidth * target.XNorm;
                cy = TileHeight * target.YNorm;
                radius = Math.Max(12, TileWidth * Math.Max(target.RadiusNorm, Math.Max(target.WidthNorm, target.HeightNorm) * 0.5));
            }

            double glowRadius = radius * (0.75 + pulse * 0.5);
            var glow = new RadialGradientBrush(
                Color.FromArgb((byte)(40 + pulse * 150), accent.R, accent.G, accent.B),
                Color.FromArgb(0, accent.R, accent.G, accent.B));
            dc.DrawEllipse(glow, null, new Point(cx, cy), glowRadius, glowRadius);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(90 + pulse * 120), accent.R, accent.G, accent.B)), 1.5), new Point(cx, cy), radius, radius);
        }

        var bitmap = new RenderTargetBitmap(TileWidth, TileHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private ImageSource? LoadStill(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (_stillCache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        ImageSource? image = null;
        try
        {
            if (File.Exists(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = TileWidth;
                bitmap.UriSource = new Uri(Path.GetFullPath(path));
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
        }
        catch
        {
            image = null;
        }

        _stillCache[path] = image;
        return image;
    }

    private static Color ParseAccent(string? hex)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex) && ColorConverter.ConvertFromString(hex) is Color color)
            {
                return color;
            }
        }
        catch (FormatException)
        {
        }

        return Color.FromRgb(0x47, 0xDE, 0xFF);
    }
}
