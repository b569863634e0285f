/*
 * Turns a scene-director local effect event into an immutable anchor description for a hero
 * effect, and can write that description back into the event. FromEvent reads keyed values through
 * Read and ReadString, which check the event's own parameters first, then its projection metadata,
 * then a fallback. It then works out kind, radius, source and area from those values. The
 * constructor clamps every position into 0..1 and velocities into -1..1. Stamp copies the result
 * into both numeric dictionaries and both string dictionaries, so a later FromEvent on the same
 * event reads the stamped HeroFx values back.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Instances built through the constructor hold clamped coordinates and non-null strings, so
/// consumers need no range checks of their own.
/// </summary>
internal readonly struct HeroFxAnchorTargetContractV2
{
    public HeroFxAnchorTargetContractV2(
        float anchorX,
        float anchorY,
        HeroFxAnchorKindV2 kind,
        float radius,
        float confidence,
        HeroFxAnchorSourceV2 source,
        string boundPart,
        string userTargetRegion,
        bool poseTrackUsed,
        bool perFrameTrackingAvailable,
        float velocityX,
        float velocityY,
        float areaX,
        float areaY,
        float areaWidth,
        float areaHeight,
        float secondaryX,
        float secondaryY,
        string reason)
    {
        AnchorX = Clamp01(anchorX);
        AnchorY = Clamp01(anchorY);
        Kind = kind;
        AnchorRadius = Clamp(radius, 0f, 1f);
        AnchorConfidence = Clamp01(confidence);
        Source = source;
        // A blank bound part takes the kind's enum name instead, for example "Head".
        BoundPart = string.IsNullOrWhiteSpace(boundPart) ? Kind.ToString() : boundPart;
        UserTargetRegion = userTargetRegion ?? string.Empty;
        PoseTrackUsed = poseTrackUsed;
        PerFrameTrackingAvailable = perFrameTrackingAvailable;
        VelocityX = Clamp(velocityX, -1f, 1f);
        VelocityY = Clamp(velocityY, -1f, 1f);
        AreaX = Clamp01(areaX);
        AreaY = Clamp01(areaY);
        AreaWidth = Clamp(areaWidth, 0f, 1f);
        AreaHeight = Clamp(areaHeight, 0f, 1f);
        SecondaryX = Clamp01(secondaryX);
        SecondaryY = Clamp01(secondaryY);
        Reason = reason ?? string.Empty;
    }

    public float AnchorX { get; }
    public float AnchorY { get; }
    public HeroFxAnchorKindV2 Kind { get; }
    public float AnchorRadius { get; }
    public float AnchorConfidence { get; }
    public HeroFxAnchorSourceV2 Source { get; }
    public string BoundPart { get; }
    public string UserTargetRegion { get; }
    public bool PoseTrackUsed { get; }
    public bool PerFrameTrackingAvailable { get; }
    public float VelocityX { get; }
    public float VelocityY { get; }
    public float AreaX { get; }
    public float AreaY { get; }
    public float AreaWidth { get; }
    public float AreaHeight { get; }
    public float SecondaryX { get; }
    public float SecondaryY { get; }
    public string Reason { get; }
    public int KindCode => (int)Kind;
    public int SourceCode => (int)Source;
    /// <summary>
    /// For ordinary numbers the constructor already keeps radius at 0 or above, so validity mostly
    /// depends on confidence exceeding 0.001; Default's 0.25 passes.
    /// </summary>
    public bool IsValid => AnchorConfidence > 0.001f && AnchorRadius >= 0f;

    public static HeroFxAnchorTargetContractV2 FromEvent(SceneDirectorLocalEffectEvent local)
    {
        if (local == null)
        {
            // A null event yields the centred Core fallback and never throws.
            return Default("NullEvent");
        }

        Dictionary<string, double> n = local.NumericParams;
        Dictionary<string, string> s = local.StringParams;
        Dictionary<string, double> pn = local.ProjectionNumericMetadata;
        Dictionary<string, string> ps = local.ProjectionStringMetadata;
        // Nested fallbacks: "BeatFxBoundPart" wins, then "BoundPart", then empty, and each lookup
        // tries StringParams before ProjectionStringMetadata.
        string boundPart = ReadString(s, ps, "BeatFxBoundPart", ReadString(s, ps, "BoundPart", string.Empty));
        string userRegion = ReadString(s, ps, "BeatFxUserTargetRegion", ReadString(s, ps, "BeatFxDanceTargetRegion", string.Empty));
        string explicitTarget = ReadString(s, ps, "BeatFxAnchorTarget", string.Empty);
        // All five strings are joined and token-matched together, so a word in the effect id or
        // label can decide the kind when no part or region is given.
        HeroFxAnchorKindV2 kind = ResolveKind(boundPart, userRegion, explicitTarget, local.EffectId, local.Label);
        // A pose track counts as present when the path or sample count exceeds one, or when the
        // V25 flag is at least 0.5.
        bool pose = Read(n, pn, "BeatFxPoseTrackPathPoints", 0) > 1 ||
                    Read(n, pn, "BeatFxPoseTrackSampleCount", 0) > 1 ||
                    Read(n, pn, "BeatFxAnchorTrackV25", 0) >= 0.5;
        // Pose tracking implies per-frame tracking; the motion-anchor flag alone also enables it.
        bool perFrame = pose || Read(n, pn, "gpuMotionAnchorEnabled", 0) >= 0.5;
        // Example: with no BeatFxAnchorX and HeroFxAnchorX = 0.3, x is 0.3. With neither key, x
        // falls back to centerX, then to 0.5. Because Stamp writes HeroFxAnchorX, a stamped event
        // keeps its anchor unless BeatFxAnchorX is present.
        float x = (float)Read(n, pn, "BeatFxAnchorX", Read(n, pn, "HeroFxAnchorX", Read(n, pn, "centerX", 0.5)));
        float y = (float)Read(n, pn, "BeatFxAnchorY", Read(n, pn, "HeroFxAnchorY", Read(n, pn, "centerY", 0.5)));
        // Confidence defaults to 0.55 when none of the three keys holds a finite number.
        float conf = (float)Read(n, pn, "BeatFxTargetConfidence", Read(n, pn, "BeatFxBindingConfidence", Read(n, pn, "gpuMotionAnchorConfidence", 0.55)));
        float radius = ResolveRadius(kind, n, pn);
        HeroFxAnchorSourceV2 source = ResolveSource(pose, n, pn, s, ps);
        float vx = (float)Read(n, pn, "gpuMotionAnchorVelocityX", Read(n, pn, "BeatFxAnchorVelocityX", 0));
        float vy = (float)Read(n, pn, "gpuMotionAnchorVelocityY", Read(n, pn, "BeatFxAnchorVelocityY", 0));
        (float areaX, float areaY, float areaW, float areaH) = ResolveArea(local.TargetBinding, x, y, radius, n, pn);
        // Without explicit secondary keys, the secondary point equals the primary anchor.
        float secondaryX = (float)Read(n, pn, "secondaryX", x);
        float secondaryY = (float)Read(n, pn, "secondaryY", y);
        string reason = $"Kind={kind};Source={source};PoseTrack={pose};PerFrame={perFrame};NoFloorDefault=true";
        return new HeroFxAnchorTargetContractV2(x, y, kind, radius, conf, source, boundPart, userRegion,
            pose, perFrame, vx, vy, areaX, areaY, areaW, areaH, secondaryX, secondaryY, reason);
    }

    public void Stamp(SceneDirectorLocalEffectEvent? local)
    {
        if (local == null)
        {
            return;
        }

        // A marker value of 1 records that this contract has stamped the event.
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorTargetContractV2", 1);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorX", AnchorX);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorY", AnchorY);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorRadius", AnchorRadius);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorConfidence", AnchorConfidence);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorKindCode", KindCode);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorSourceCode", SourceCode);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxPoseTrackUsed", PoseTrackUsed ? 1 : 0);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxPerFrameAnchorAvailable", PerFrameTrackingAvailable ? 1 : 0);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorVelocityX", VelocityX);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAnchorVelocityY", VelocityY);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAreaX", AreaX);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAreaY", AreaY);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAreaWidth", AreaWidth);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxAreaHeight", AreaHeight);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxSecondaryAnchorX", SecondaryX);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "HeroFxSecondaryAnchorY", SecondaryY);
        // The anchor is written again under AnchorTargetV2 keys. ResolveRadius reads
        // HeroFxAnchorRadius and AnchorTargetV2Radius as an authored radius, so re-reading a
        // stamped event reuses this radius.
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "AnchorTargetV2X", AnchorX);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "AnchorTargetV2Y", AnchorY);
        Stamp(local.NumericParams, local.ProjectionNumericMetadata, "AnchorTargetV2Radius", AnchorRadius);
        local.StringParams["HeroFxAnchorKind"] = Kind.ToString();
        local.StringParams["HeroFxAnchorSource"] = Source.ToString();
        local.StringParams["HeroFxAnchorBoundPart"] = BoundPart;
        local.StringParams["HeroFxAnchorUserTargetRegion"] = UserTargetRegion;
        local.StringParams["HeroFxAnchorContractReason"] = Reason;
        local.ProjectionStringMetadata["HeroFxAnchorKind"] = Kind.ToString();
        local.ProjectionStringMetadata["HeroFxAnchorSource"] = Source.ToString();
        local.ProjectionStringMetadata["HeroFxAnchorBoundPart"] = BoundPart;
        local.ProjectionStringMetadata["HeroFxAnchorUserTargetRegion"] = UserTargetRegion;
        local.ProjectionStringMetadata["HeroFxAnchorContractReason"] = Reason;
    }

    public static HeroFxAnchorTargetContractV2 Default(string reason)
    {
        // Centred Core anchor with radius 0.10; its area box spans 0.45 to 0.55 on both axes
        // around the centre.
        return new HeroFxAnchorTargetContractV2(0.5f, 0.5f, HeroFxAnchorKindV2.Core, 0.10f, 0.25f,
            HeroFxAnchorSourceV2.Fallback, "Core", string.Empty, false, false, 0, 0, 0.45f, 0.45f, 0.10f, 0.10f, 0.5f, 0.5f, reason);
    }

    /// <summary>
    /// Order decides the result: the first rule whose token appears wins. "LeftHand Head" gives
    /// LeftHand because hands are checked before heads.
    /// </summary>
    internal static HeroFxAnchorKindV2 ResolveKind(params string[] parts)
    {
        // A null array becomes an empty string, which matches nothing and yields Core. Null
        // elements are joined as empty text.
        string text = string.Join(" ", parts ?? Array.Empty<string>());
        if (Has(text, "TapPoint", "Tap Point", "UserTap", "Target=Tap")) return HeroFxAnchorKindV2.TapPoint;
        if (Has(text, "DrawArea", "Draw Area", "Target=DrawArea")) return HeroFxAnchorKindV2.DrawArea;
        if (Has(text, "LeftHand", "Left Hand", "LeftArm", "Left Arm")) return HeroFxAnchorKindV2.LeftHand;
        if (Has(text, "RightHand", "Right Hand", "RightArm", "Right Arm")) return HeroFxAnchorKindV2.RightHand;
        // Generic hand-like words with no side map to RightHand. "LeftHand" never reaches here
        // because the earlier rule catches it.
        if (Has(text, "Hand", "Arm", "Swipe", "Clap")) return HeroFxAnchorKindV2.RightHand;
        if (Has(text, "LeftFoot", "Left Foot")) return HeroFxAnchorKindV2.LeftFoot;
        if (Has(text, "RightFoot", "Right Foot")) return HeroFxAnchorKindV2.RightFoot;
        if (Has(text, "Feet", "Foot", "Step", "Stomp")) return HeroFxAnchorKindV2.Feet;
        if (Has(text, "Head", "Face")) return HeroFxAnchorKindV2.Head;
        if (Has(text, "Background")) return HeroFxAnchorKindV2.Background;
        if (Has(text, "Object", "Prop")) return HeroFxAnchorKindV2.Object;
        // Text containing WholeBody together with BodyBounce, Shockwave or Slam falls through to
        // Core instead.
        if (Has(text, "WholeBody") && !Has(text, "BodyBounce", "Shockwave", "Slam")) return HeroFxAnchorKindV2.WholeBody;
        return HeroFxAnchorKindV2.Core;
    }

    private static float ResolveRadius(HeroFxAnchorKindV2 kind, Dictionary<string, double> n, Dictionary<string, double> pn)
    {
        // An authored radius comes from the first of three keys that holds a finite value; a
        // missing value counts as 0, meaning none was authored.
        double authored = Read(n, pn, "BeatFxAnchorShockwaveRadius", Read(n, pn, "HeroFxAnchorRadius", Read(n, pn, "AnchorTargetV2Radius", 0)));
        if (authored > 0.002)
        {
            // Authored radii are clamped to 0.018..0.22, or 0.018..0.32 for WholeBody. For
            // example, 0.5 on a Head becomes 0.22.
            return (float)Clamp(authored, 0.018, kind == HeroFxAnchorKindV2.WholeBody ? 0.32 : 0.22);
        }

        // Without an authored radius, the target radius defaults to 0.10 and is clamped to a
        // per-kind range. A Hand with radius 0.3 gets 0.105; a WholeBody default of 0.10 is raised
        // to 0.12.
        double targetRadius = Read(n, pn, "radius", Read(n, pn, "targetRadius", 0.10));
        double max = kind switch
        {
            HeroFxAnchorKindV2.Head => 0.11,
            HeroFxAnchorKindV2.LeftHand or HeroFxAnchorKindV2.RightHand => 0.105,
            HeroFxAnchorKindV2.Feet or HeroFxAnchorKindV2.LeftFoot or HeroFxAnchorKindV2.RightFoot => 0.115,
            HeroFxAnchorKindV2.WholeBody => 0.26,
            HeroFxAnchorKindV2.Background => 0.18,
            HeroFxAnchorKindV2.DrawArea => 0.22,
            _ => 0.155
        };
        double min = kind == HeroFxAnchorKindV2.WholeBody ? 0.12 : 0.045;
        return (float)Clamp(targetRadius, min, max);
    }

    /// <summary>
    /// Priority order: pose track, motion anchor, explicit user target string, beat target
    /// confidence, then SceneDirectorTarget.
    /// </summary>
    private static HeroFxAnchorSourceV2 ResolveSource(bool hasPoseTrack, Dictionary<string, double> n, Dictionary<string, double> pn,
        Dictionary<string, string> s, Dictionary<string, string> ps)
    {
        if (hasPoseTrack) return HeroFxAnchorSourceV2.PoseTrack;
        if (Read(n, pn, "gpuMotionAnchorEnabled", 0) >= 0.5) return HeroFxAnchorSourceV2.MotionAnchor;
        if (!string.IsNullOrWhiteSpace(ReadString(s, ps, "BeatFxAnchorTarget", string.Empty))) return HeroFxAnchorSourceV2.UserSelection;
        // Only the direct BeatFxTargetConfidence key counts here, unlike the longer fallback chain
        // FromEvent uses for confidence.
        if (Read(n, pn, "BeatFxTargetConfidence", 0) > 0) return HeroFxAnchorSourceV2.BeatDanceTarget;
        return HeroFxAnchorSourceV2.SceneDirectorTarget;
    }

    private static (float x, float y, float w, float h) ResolveArea(SceneDirectorTargetBinding? binding, float x, float y, float radius,
        Dictionary<string, double> n, Dictionary<string, double> pn)
    {
        if (binding != null)
        {
            // A Rect2D binding supplies its normalized rectangle directly, ignoring the anchor and
            // radius.
            if (binding.Kind == SceneDirectorTargetKind.Rect2D)
            {
                return ((float)Clamp01(binding.XNorm), (float)Clamp01(binding.YNorm),
                    (float)Clamp(binding.WidthNorm, 0, 1), (float)Clamp(binding.HeightNorm, 0, 1));
            }
            if (binding.Kind == SceneDirectorTargetKind.Circle2D)
            {
                // A Circle2D binding uses its own radius when above 0.001, else the resolved
                // radius. The square is centred on the anchor, not on the binding: x = 0.5, r =
                // 0.1 gives (0.4, 0.4, 0.2, 0.2).
                float r = (float)Clamp(binding.RadiusNorm > .001 ? binding.RadiusNorm : radius, 0, 1);
                return (Clamp01(x - r), Clamp01(y - r), Clamp01(r * 2f), Clamp01(r * 2f));
            }
        }

        // Width and height default to the diameter, 2 × radius.
        float w = (float)Read(n, pn, "targetWidth", Math.Max(radius * 2, 0));
        float h = (float)Read(n, pn, "targetHeight", Math.Max(radius * 2, 0));
        // If either dimension is tiny, both are reset to the diameter, keeping the box square.
        if (w <= .001f || h <= .001f)
        {
            w = radius * 2f;
            h = radius * 2f;
        }

        // Near an edge, the left or top is clamped while the size is not. For example, x = 0.05
        // with w = 0.2 gives a box at 0 of width 0.2, which is no longer centred on the anchor.
        return (Clamp01(x - w * .5f), Clamp01(y - h * .5f), Clamp01(w), Clamp01(h));
    }

    private static void Stamp(Dictionary<string, double> n, Dictionary<string, double> pn, string key, double value)
    {
        n[key] = value;
        pn[key] = value;
    }

    /// <summary>
    /// NaN and infinite values are skipped rather than returned, so a bad event value falls through
    /// to the projection value and then to the fallback.
    /// </summary>
    private static double Read(Dictionary<string, double>? n, Dictionary<string, double>? pn, string key, double fallback)
    {
        if (n != null && n.TryGetValue(key, out double value) && !double.IsNaN(value) && !double.IsInfinity(value))
        {
            return value;
        }
        if (pn != null && pn.TryGetValue(key, out double projection) && !double.IsNaN(projection) && !double.IsInfinity(projection))
        {
            return projection;
        }
        return fallback;
    }

    private static string ReadString(Dictionary<string, string>? s, Dictionary<string, string>? ps, string key, string fallback)
    {
        // Blank strings are treated as missing, the same way Read treats non-finite numbers.
        if (s != null && s.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)) return value;
        if (ps != null && ps.TryGetValue(key, out string? projection) && !string.IsNullOrWhiteSpace(projection)) return projection;
        return fallback;
    }

    /// <summary>
    /// Case-insensitive ordinal substring match, so "Prop" also matches inside longer words; blank
    /// tokens are ignored.
    /// </summary>
    private static bool Has(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (string token in tokens)
        {
            if (!string.IsNullOrWhiteSpace(token) && text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// A NaN input passes through unchanged, since both comparisons are false.
    /// </summary>
    private static float Clamp01(float value) => value < 0 ? 0 : (value > 1 ? 1 : value);
    private static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);
    private static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
    private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
}
