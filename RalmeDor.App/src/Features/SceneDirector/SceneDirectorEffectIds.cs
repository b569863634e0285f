/*
 * Holds the string ids of the scene-director effects and classifies any id as local, ambient, beat
 * or transition, always ignoring case. The groups overlap: every ambient id and every beat id also
 * counts as local, while transitions are matched on their own.
 */
namespace RalmeDor.App.Features.SceneDirector;

public static class SceneDirectorEffectIds
{
    public const string LocalUnstableLight = "VS|SD.Local.UnstableLight";
    public const string LocalPowerSurge = "VS|SD.Local.PowerSurge";
    public const string LocalOminousPulse = "VS|SD.Local.OminousPulse";
    public const string LocalDustBurst = "VS|SD.Local.DustBurst";
    public const string LocalRevealPulse = "VS|SD.Local.RevealPulse";
    public const string LocalAttentionSweep = "VS|SD.Local.AttentionSweep";
    public const string LocalAmbientDust = "VS|SD.Ambient.Dust";
    public const string LocalHeatHaze = "VS|SD.Ambient.HeatHaze";
    public const string LocalFrostLens = "VS|SD.Ambient.FrostLens";
    public const string LocalDirectionalWind = "VS|SD.Ambient.Wind";
    public const string BeatPunch = "VS|SD.Beat.Punch";
    public const string BeatShake = "VS|SD.Beat.Shake";
    public const string BeatFlash = "VS|SD.Beat.Flash";
    public const string BeatBlur = "VS|SD.Beat.Blur";
    public const string BeatHold = "VS|SD.Beat.Hold";
    public const string BeatPull = "VS|SD.Beat.Pull";
    public const string TransitionForwardPush = "VS|Transition.SD.ForwardPush";
    public const string TransitionGate = "VS|Transition.SD.Gate";
    public const string TransitionDiagonalTear = "VS|Transition.SD.DiagonalTear";

    /// <summary>
    /// Matches the ten listed ids plus any beat id. A null input gives false, because string.Equals
    /// with one null side is false and the beat check rejects it.
    /// </summary>
    public static bool IsSceneDirectorLocal(string? effectId)
    {
        return string.Equals(effectId, LocalUnstableLight, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalPowerSurge, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalOminousPulse, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalDustBurst, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalRevealPulse, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalAttentionSweep, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalAmbientDust, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalHeatHaze, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalFrostLens, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalDirectionalWind, StringComparison.OrdinalIgnoreCase)
               || IsSceneDirectorBeat(effectId);
    }

    /// <summary>
    /// The four ambient ids are listed explicitly even though their constants are named Local…, so
    /// a new ambient id must be added both here and in IsSceneDirectorLocal.
    /// </summary>
    public static bool IsSceneDirectorAmbient(string? effectId)
    {
        return string.Equals(effectId, LocalAmbientDust, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalHeatHaze, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalFrostLens, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, LocalDirectionalWind, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a prefix test, so any id beginning "VS|SD.Beat." counts, even one with no constant;
    /// for example, "vs|sd.beat.Custom" returns true. Null or whitespace returns false before
    /// StartsWith is reached.
    /// </summary>
    public static bool IsSceneDirectorBeat(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId)
               && effectId!.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Transitions match only these three constants, not a prefix.
    /// </summary>
    public static bool IsSceneDirectorTransition(string? effectId)
    {
        return string.Equals(effectId, TransitionForwardPush, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, TransitionGate, StringComparison.OrdinalIgnoreCase)
               || string.Equals(effectId, TransitionDiagonalTear, StringComparison.OrdinalIgnoreCase);
    }
}
