using RalmeDor.App.Effects.Gpu.MotionAnchor;

namespace RalmeDor.App.Effects.Gpu.MotionFx;

/// <summary>
/// Turns the anchor an effect follows into the motion path keys (motionFx*) the trail and
/// spark shaders read: how much the path moves, how sure it is, how steady, and how many
/// tracked points shape it (0-32).
/// </summary>
public static class MotionFxParamWriter
{
    public static bool TryApply(
        string effectId,
        Dictionary<string, double> values,
        GpuMotionAnchorFrameField field,
        GpuMotionAnchor anchor,
        GpuMotionAnchorKind preferred,
        string source)
    {
        if (values is null || field is null || anchor is null)
            return false;

        double speed = Math.Clamp(anchor.VelocityMagnitude * 6.0, 0, 1);
        double confidence = Math.Clamp(Math.Max(anchor.Confidence, anchor.TrackingConfidence), 0, 1);
        int points = field.Anchors.Count(a => Math.Max(a.Confidence, a.TrackingConfidence) > 0.04);

        values["motionFxMotionEnergy"] = Math.Clamp(field.MotionEnergy, 0, 1);
        values["motionFxPathEnergy"] = Math.Clamp(field.MotionEnergy * 0.55 + speed * 0.45, 0, 1);
        values["motionFxPathConfidence"] = confidence;
        values["motionFxStability"] = Math.Clamp(field.TrackingQuality, 0, 1);
        values["motionFxInertia"] = Math.Clamp(1.0 - speed, 0, 1) * (anchor.IsPredicted ? 0.5 : 1.0);
        values["motionFxPathPoints"] = Math.Clamp(points * 4, 0, 32);
        return true;
    }
}
