/*
 * Cleans up a region-of-interest target binding so its position and size fit the normalized 0..1
 * frame, and turns it into a short text label for preview display. Normalize does the geometry,
 * BuildRoiLabel runs it first so the label reports the corrected values, and the private helpers
 * supply non-finite handling, defaults, minimums and edge caps.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorRoiPreviewService
{
    private const double DefaultRectSize = 0.12;
    private const double DefaultCircleRadius = 0.10;
    private const double MinimumRectSize = 0.04;
    private const double MinimumCircleRadius = 0.03;

    public SceneDirectorTargetBinding? Normalize(SceneDirectorTargetBinding? target)
    {
        if (target == null)
        {
            return null;
        }

        // Edits the Clone result rather than target, and lets the binding's own Normalize run
        // before position and size are clamped here.
        var normalized = target.Clone();
        normalized.Normalize();
        normalized.X = Clamp01(SanitizeScalar(normalized.X));
        normalized.Y = Clamp01(SanitizeScalar(normalized.Y));

        switch (normalized.Kind)
        {
            case SceneDirectorTargetKind.Rect:
                // Width is capped using X and height using Y, so the rect's far edge stays within
                // 1; Radius is zeroed because a rect does not use it.
                normalized.Width = NormalizeRectSize(normalized.Width, normalized.X);
                normalized.Height = NormalizeRectSize(normalized.Height, normalized.Y);
                normalized.Radius = 0;
                break;

            case SceneDirectorTargetKind.Circle:
                normalized.Radius = NormalizeCircleRadius(normalized.Radius, normalized.X, normalized.Y);
                normalized.Width = 0;
                normalized.Height = 0;
                break;

            default:
                normalized.Width = 0;
                normalized.Height = 0;
                normalized.Radius = 0;
                break;
        }

        return normalized;
    }

    public string BuildRoiLabel(SceneDirectorTargetBinding? target)
    {
        if (target == null)
        {
            return "ROI unavailable";
        }

        var normalized = Normalize(target) ?? target;
        return normalized.Kind switch
        {
            SceneDirectorTargetKind.Point => $"ROI point ({normalized.X:0.00}, {normalized.Y:0.00})",
            SceneDirectorTargetKind.Rect => $"ROI rect {normalized.Width:0.00} × {normalized.Height:0.00}",
            SceneDirectorTargetKind.Circle => $"ROI circle r {normalized.Radius:0.00}",
            _ => "ROI target"
        };
    }

    private static double NormalizeRectSize(double value, double origin)
    {
        var size = SanitizeScalar(value);
        if (size <= 0)
        {
            size = DefaultRectSize;
        }

        size = Math.Max(MinimumRectSize, size);
        // Cap at the space left before the right or bottom edge: origin 0.95 with size 0.2 gives
        // min(0.2, 0.05) = 0.05. Near the edge this cap can fall below MinimumRectSize, and origin
        // 1 gives 0.
        return Clamp01(Math.Min(size, 1.0 - Clamp01(origin)));
    }

    private static double NormalizeCircleRadius(double value, double x, double y)
    {
        var radius = SanitizeScalar(value);
        if (radius <= 0)
        {
            radius = DefaultCircleRadius;
        }

        radius = Math.Max(MinimumCircleRadius, radius);
        // Distance from the centre to the nearest edge: x 0.1, y 0.5 gives bounds 0.1 and 0.5, so
        // a radius of 0.2 is cut to 0.1.
        var leftBound = Math.Min(Clamp01(x), 1.0 - Clamp01(x));
        var topBound = Math.Min(Clamp01(y), 1.0 - Clamp01(y));
        var safeBound = Math.Min(leftBound, topBound);
        // A centre lying on an edge leaves no room, so the minimum radius is returned even though
        // it reaches past that edge.
        if (safeBound <= 0)
        {
            return MinimumCircleRadius;
        }

        return Math.Min(radius, safeBound);
    }

    private static double SanitizeScalar(double value)
    {
        // NaN and infinities become 0, which the size helpers then treat as unset and replace with
        // their defaults.
        return !double.IsFinite(value) ? 0 : value;
    }

    private static double Clamp01(double value)
    {
        return value < 0 ? 0 : value > 1 ? 1 : value;
    }
}
