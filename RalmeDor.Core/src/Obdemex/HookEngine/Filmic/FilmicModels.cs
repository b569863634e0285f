/*
 * Defines the normalized geometry the filmic hook code works in: points and rectangles on a 0..1
 * frame, focus axes between two points, and a per-node map of typed target regions. The Create
 * factories clamp their inputs into range, while plain object initializers keep whatever values
 * are assigned. VisualTargetMap keeps its regions in a list and answers kind lookups by scanning
 * it, so list order decides which region a named property returns.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class NormalizedPoint
{
    /// <summary>
    /// A point constructed directly sits at the frame centre. Only Create clamps the coordinates
    /// and confidence to 0..1.
    /// </summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    public double Confidence { get; set; }

    public static NormalizedPoint Create(double x, double y, double confidence = 0)
    {
        return new NormalizedPoint
        {
            X = Math.Clamp(x, 0, 1),
            Y = Math.Clamp(y, 0, 1),
            Confidence = Math.Clamp(confidence, 0, 1)
        };
    }
}

public sealed class NormalizedRegion
{
    public FilmicTargetRegionKind Kind { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// X and Y are the top-left corner, not the centre. The defaults give a 0.2 box centred on
    /// (0.5, 0.5).
    /// </summary>
    public double X { get; set; } = 0.4;
    public double Y { get; set; } = 0.4;
    public double Width { get; set; } = 0.2;
    public double Height { get; set; } = 0.2;
    public double Confidence { get; set; }
    public bool IsProtected { get; set; }

    public double CenterX => X + Width * 0.5;
    public double CenterY => Y + Height * 0.5;

    /// <summary>
    /// Takes a centre but stores a corner. Width and height are clamped to 0.02..1, then the box is
    /// shifted to stay inside the frame, so the stored centre can differ from the one passed in.
    /// For example, centre 0.95 with width 0.2 gives x 0.85, which is clamped to 0.8, making the
    /// centre 0.9. Math.Max keeps the upper bound at 0 when the width is 1.
    /// </summary>
    public static NormalizedRegion Create(FilmicTargetRegionKind kind, double centerX, double centerY, double width, double height, double confidence, string? label = null, bool isProtected = false)
    {
        width = Math.Clamp(width, 0.02, 1);
        height = Math.Clamp(height, 0.02, 1);
        var x = Math.Clamp(centerX - width * 0.5, 0, Math.Max(0, 1 - width));
        var y = Math.Clamp(centerY - height * 0.5, 0, Math.Max(0, 1 - height));

        return new NormalizedRegion
        {
            Kind = kind,
            Label = label ?? kind.ToString(),
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Confidence = Math.Clamp(confidence, 0, 1),
            IsProtected = isProtected
        };
    }

    public string Summary => $"{Kind} @ ({CenterX:0.00},{CenterY:0.00}) {Width:0.00}x{Height:0.00} c={Confidence:0.00}";
}

public sealed class FocusAxisHint
{
    public NormalizedPoint Start { get; set; } = new();
    public NormalizedPoint End { get; set; } = new();
    public double Strength { get; set; }
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Strength becomes the confidence of both endpoints as well as the axis strength, all clamped
    /// to 0..1. A null reason becomes an empty string.
    /// </summary>
    public static FocusAxisHint Create(double sx, double sy, double ex, double ey, double strength, string reason)
    {
        return new FocusAxisHint
        {
            Start = NormalizedPoint.Create(sx, sy, strength),
            End = NormalizedPoint.Create(ex, ey, strength),
            Strength = Math.Clamp(strength, 0, 1),
            Reason = reason ?? string.Empty
        };
    }
}

public sealed class VisualTargetMap
{
    public List<NormalizedRegion> Regions { get; set; } = new();

    /// <summary>
    /// Each named property returns the first region of that kind in list order, or null if there is
    /// none.
    /// </summary>
    public NormalizedRegion? PrimarySubjectRegion => First(FilmicTargetRegionKind.PrimarySubjectRegion);
    public NormalizedRegion? SecondarySubjectRegion => First(FilmicTargetRegionKind.SecondarySubjectRegion);
    public NormalizedRegion? ThreatRegion => First(FilmicTargetRegionKind.ThreatRegion);
    public NormalizedRegion? RevealRegion => First(FilmicTargetRegionKind.RevealRegion);
    public NormalizedRegion? SafeNegativeSpace => First(FilmicTargetRegionKind.SafeNegativeSpace);
    public NormalizedRegion? ReflectionRegion => First(FilmicTargetRegionKind.ReflectionRegion);
    public NormalizedRegion? WaterSurfaceRegion => First(FilmicTargetRegionKind.WaterSurfaceRegion);
    public NormalizedRegion? DoorwayThresholdRegion => First(FilmicTargetRegionKind.DoorwayThresholdRegion);
    public NormalizedRegion? ContrastHotspotRegion => First(FilmicTargetRegionKind.ContrastHotspotRegion);
    public NormalizedRegion? PayoffRegion => First(FilmicTargetRegionKind.PayoffRegion);
    public NormalizedRegion? ProtectedLateRevealRegion => First(FilmicTargetRegionKind.ProtectedLateRevealRegion);

    /// <summary>
    /// Removes every region of the incoming kind, walking backwards so that RemoveAt does not shift
    /// indices not yet visited, then appends the new region at the end. A null region leaves the
    /// map unchanged.
    /// </summary>
    public void AddOrReplace(NormalizedRegion? region)
    {
        if (region == null)
            return;

        for (var i = Regions.Count - 1; i >= 0; i--)
        {
            if (Regions[i].Kind == region.Kind)
                Regions.RemoveAt(i);
        }

        Regions.Add(region);
    }

    /// <summary>
    /// Returns a new list of all regions of the given kind, so callers can sort or change it
    /// without touching Regions.
    /// </summary>
    public List<NormalizedRegion> GetByKind(FilmicTargetRegionKind kind)
    {
        var result = new List<NormalizedRegion>();
        foreach (var item in Regions)
        {
            if (item.Kind == kind)
                result.Add(item);
        }

        return result;
    }

    private NormalizedRegion? First(FilmicTargetRegionKind kind)
    {
        foreach (var item in Regions)
        {
            if (item.Kind == kind)
                return item;
        }

        return null;
    }
}
