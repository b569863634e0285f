/*
 * Holds one target region in normalized units, a point, circle or rect, with optional timed
 * keyframes, and keeps it consistent. Callers edit the values directly, then call Normalize to
 * clamp them into 0..1 and apply the shape rules for each kind. Normalize ends with Touch, which
 * stamps the update time and bumps TargetEditSequence. IsWithinUnit runs the same range checks
 * without changing anything, and Clone gives an independent copy that keeps the same TargetId.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTargetBinding
{
    /// <summary>
    /// Each new binding gets a fresh id, but Clone copies it, so a clone shares its source's
    /// identity.
    /// </summary>
    public Guid TargetId { get; set; } = Guid.NewGuid();

    public long TargetEditSequence { get; set; } = 1;

    public SceneDirectorTargetKind Kind { get; set; }

    public double XNorm { get; set; }

    public double YNorm { get; set; }

    public double WidthNorm { get; set; }

    public double HeightNorm { get; set; }

    public double RadiusNorm { get; set; }

    public double SearchRadiusNorm { get; set; }

    public SceneDirectorTargetRole Role { get; set; }

    public SceneDirectorVisibleInfluencePolicy VisibleInfluencePolicy { get; set; } = SceneDirectorVisibleInfluencePolicy.AllowContainedFallback;

    /// <summary>
    /// X, Y, Width, Height and Radius are aliases that read and write the matching Norm property,
    /// with no storage of their own.
    /// </summary>
    public double X
    {
        get => XNorm;
        set => XNorm = value;
    }

    public double Y
    {
        get => YNorm;
        set => YNorm = value;
    }

    public double Width
    {
        get => WidthNorm;
        set => WidthNorm = value;
    }

    public double Height
    {
        get => HeightNorm;
        set => HeightNorm = value;
    }

    public double Radius
    {
        get => RadiusNorm;
        set => RadiusNorm = value;
    }

    public string? Label { get; set; }

    public string? SuggestedSemanticTag { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public ObservableCollection<SceneDirectorTargetKeyframe> Keyframes { get; set; } = new();

    public bool HasKeyframes => Keyframes.Count > 0;

    public SceneDirectorTargetBinding Clone()
    {
        // Keyframes are cloned one by one into a new collection, so editing the copy's keyframes
        // never changes the source.
        return new SceneDirectorTargetBinding
        {
            TargetId = TargetId,
            Kind = Kind,
            XNorm = XNorm,
            YNorm = YNorm,
            WidthNorm = WidthNorm,
            HeightNorm = HeightNorm,
            RadiusNorm = RadiusNorm,
            SearchRadiusNorm = SearchRadiusNorm,
            TargetEditSequence = TargetEditSequence,
            Role = Role,
            VisibleInfluencePolicy = VisibleInfluencePolicy,
            Label = Label,
            SuggestedSemanticTag = SuggestedSemanticTag,
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = UpdatedAtUtc,
            Keyframes = new ObservableCollection<SceneDirectorTargetKeyframe>(Keyframes.Select(x => x.Clone()))
        };
    }

    /// <summary>
    /// A zero or negative sequence restarts at 1 instead of being incremented, so 0 becomes 1 while
    /// 5 becomes 6.
    /// </summary>
    public void Touch()
    {
        UpdatedAtUtc = DateTime.UtcNow;
        TargetEditSequence = TargetEditSequence <= 0 ? 1 : TargetEditSequence + 1;
    }

    /// <summary>
    /// NaN fails the range pattern and counts as out of range. Keyframes are also checked for
    /// negative time, while SearchRadiusNorm is checked only on the binding, since keyframes have
    /// no search radius.
    /// </summary>
    public bool IsWithinUnit()
    {
        if (!IsUnitValue(XNorm) ||
            !IsUnitValue(YNorm) ||
            !IsUnitValue(WidthNorm) ||
            !IsUnitValue(HeightNorm) ||
            !IsUnitValue(RadiusNorm) ||
            !IsUnitValue(SearchRadiusNorm))
        {
            return false;
        }

        foreach (var keyframe in Keyframes)
        {
            if (!IsUnitValue(keyframe.XNorm) ||
                !IsUnitValue(keyframe.YNorm) ||
                !IsUnitValue(keyframe.WidthNorm) ||
                !IsUnitValue(keyframe.HeightNorm) ||
                !IsUnitValue(keyframe.RadiusNorm) ||
                keyframe.TimeSeconds < 0)
            {
                return false;
            }
        }

        return true;
    }

    public void Normalize()
    {
        XNorm = Clamp01(XNorm);
        YNorm = Clamp01(YNorm);
        WidthNorm = Clamp01(WidthNorm);
        HeightNorm = Clamp01(HeightNorm);
        RadiusNorm = Clamp01(RadiusNorm);
        SearchRadiusNorm = Clamp01(SearchRadiusNorm);
        // Touch runs at the end, so a sequence of 0 becomes 1 here and then 2, leaving it at 2 or
        // more after Normalize.
        TargetEditSequence = Math.Max(1, TargetEditSequence);

        // A point drops any size values and is forced to the seed role and the support-only
        // policy. The 0.115 search radius is filled in only when clamping has left it at zero.
        if (Kind == SceneDirectorTargetKind.Point)
        {
            WidthNorm = 0;
            HeightNorm = 0;
            RadiusNorm = 0;
            Role = SceneDirectorTargetRole.SeedPoint;
            VisibleInfluencePolicy = SceneDirectorVisibleInfluencePolicy.FromSupportOnly;
            if (SearchRadiusNorm <= 0)
            {
                SearchRadiusNorm = 0.115;
            }
        }
        else if (Kind == SceneDirectorTargetKind.Circle)
        {
            WidthNorm = 0;
            HeightNorm = 0;
            // Circles and rects get a 0.010 minimum size, so a value clamped to zero never leaves
            // an empty shape, and a SeedPoint role is turned into SearchScope for them.
            RadiusNorm = Math.Max(RadiusNorm, 0.010);
            if (Role == SceneDirectorTargetRole.SeedPoint)
            {
                Role = SceneDirectorTargetRole.SearchScope;
            }
        }
        else if (Kind == SceneDirectorTargetKind.Rect)
        {
            WidthNorm = Math.Max(WidthNorm, 0.010);
            HeightNorm = Math.Max(HeightNorm, 0.010);
            RadiusNorm = 0;
            if (Role == SceneDirectorTargetRole.SeedPoint)
            {
                Role = SceneDirectorTargetRole.SearchScope;
            }
        }

        // Keyframes are only clamped to the unit range, and the size rules for each kind above are
        // not applied to them.
        foreach (var keyframe in Keyframes)
        {
            keyframe.ClampToUnit();
        }

        Touch();
    }

    private static bool IsUnitValue(double value) => value is >= 0 and <= 1;

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);
}
