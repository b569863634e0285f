/*
 * Maps each dance move kind to a fixed motion profile holding a display label, a target body
 * region, two flags and a short effect hint. The table is built once in a static dictionary and
 * only read afterwards. Resolve hands back the stored instance for a known kind, so every caller
 * shares the same profile object for that kind. Any kind missing from the table still gets a
 * usable profile: its label is the enum name, it targets the full frame, both flags are false and
 * the hint is a soft fallback.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicDanceMotionLibrary
{
    /// <summary>
    /// Keyed by move kind, with the same kind repeated as the profile's first argument. A new kind
    /// needs both to match, since Resolve returns the stored profile without checking it.
    /// </summary>
    private static readonly Dictionary<BeatMusicDanceMoveKind, BeatMusicDanceMotionProfile> Profiles = new()
    {
        [BeatMusicDanceMoveKind.HipSwing] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.HipSwing, "hip swing", BeatMusicDanceTargetRegion.Hips, false, true, "accent the side snap without blocking the dancer"),
        [BeatMusicDanceMoveKind.HipCircle] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.HipCircle, "hip circle", BeatMusicDanceTargetRegion.Core, false, false, "follow the round motion with smooth energy"),
        [BeatMusicDanceMoveKind.CoreWave] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.CoreWave, "core wave", BeatMusicDanceTargetRegion.Core, false, false, "trace the torso rhythm"),
        [BeatMusicDanceMoveKind.BodyRoll] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.BodyRoll, "body roll", BeatMusicDanceTargetRegion.Core, false, false, "make the roll feel fluid"),
        [BeatMusicDanceMoveKind.FootTap] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.FootTap, "foot tap", BeatMusicDanceTargetRegion.Feet, true, false, "pop the floor contact"),
        [BeatMusicDanceMoveKind.StepHit] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.StepHit, "step hit", BeatMusicDanceTargetRegion.Feet, true, true, "hit the step cleanly"),
        [BeatMusicDanceMoveKind.FootworkShuffle] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.FootworkShuffle, "shuffle / footwork", BeatMusicDanceTargetRegion.Feet, true, false, "support fast foot rhythm"),
        [BeatMusicDanceMoveKind.ArmWave] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.ArmWave, "arm wave", BeatMusicDanceTargetRegion.Arms, false, false, "follow the arm direction"),
        [BeatMusicDanceMoveKind.ClapHit] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.ClapHit, "clap / hand hit", BeatMusicDanceTargetRegion.UpperBody, false, true, "make the hand impact land"),
        [BeatMusicDanceMoveKind.Bounce] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.Bounce, "bounce", BeatMusicDanceTargetRegion.LowerBody, true, true, "support the downbeat bounce"),
        [BeatMusicDanceMoveKind.JumpLanding] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.JumpLanding, "jump / landing", BeatMusicDanceTargetRegion.LowerBody, false, true, "sell the landing"),
        [BeatMusicDanceMoveKind.SpinTurn] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.SpinTurn, "spin / turn", BeatMusicDanceTargetRegion.FullFrame, false, false, "follow the rotation"),
        [BeatMusicDanceMoveKind.DirectionChange] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.DirectionChange, "direction change", BeatMusicDanceTargetRegion.FullFrame, false, true, "snap with the left-right change"),
        [BeatMusicDanceMoveKind.PosePulse] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.PosePulse, "pose", BeatMusicDanceTargetRegion.UpperBody, false, false, "highlight without shaking"),
        [BeatMusicDanceMoveKind.LowMotion] = new BeatMusicDanceMotionProfile(BeatMusicDanceMoveKind.LowMotion, "small motion", BeatMusicDanceTargetRegion.Background, false, false, "keep it subtle")
    };

    public static BeatMusicDanceMotionProfile Resolve(BeatMusicDanceMoveKind kind)
    {
        // A kind in the table returns the shared instance. Any other kind builds a fresh fallback
        // on every call. For example, an unlisted kind named Twirl resolves to label "Twirl" in
        // the FullFrame region with both flags false.
        return Profiles.TryGetValue(kind, out BeatMusicDanceMotionProfile profile)
            ? profile
            : new BeatMusicDanceMotionProfile(kind, kind.ToString(), BeatMusicDanceTargetRegion.FullFrame, false, false, "soft fallback accent");
    }
}
