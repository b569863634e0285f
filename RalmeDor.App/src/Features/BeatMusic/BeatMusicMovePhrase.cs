/*
 * Immutable record for one dance phrase. It holds start, peak and end times, several scores, a
 * category, a main move kind and target region, the moves it spans and a reason. It also derives
 * the phrase duration and whether its main move kind counts as an impact or a flow phrase.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// 個別動作列を連続する PhraseClip にする。
/// 開始・ピーク・終了の三点定義で区間を決める。
/// </summary>
internal sealed record BeatMusicMovePhrase(
    double StartSeconds,
    double PeakSeconds,
    double EndSeconds,
    double CompletenessScore,
    double VisibilityScore,
    double MotionQualityScore,
    double BeatFitScore,
    double EffectSafetyScore,
    double RiskScore,
    string Category,
    BeatMusicDanceMoveKind MainMoveKind,
    BeatMusicDanceTargetRegion TargetRegion,
    IReadOnlyList<BeatMusicDanceMoment> Moves,
    string Reason)
{
    /// <summary>
    /// Clamped at zero, so an end before the start gives 0. For example, start 3.0 and end 2.5
    /// yield 0.0 rather than -0.5.
    /// </summary>
    public double DurationSeconds => Math.Max(0.0, EndSeconds - StartSeconds);
    /// <summary>
    /// The range pattern depends on enum declaration order. Every kind whose value lies from
    /// HipDrop through ChestDrop counts as impact, as do ClapHit and JumpLanding.
    /// </summary>
    public bool IsImpactPhrase => MainMoveKind is BeatMusicDanceMoveKind.ClapHit
        or BeatMusicDanceMoveKind.JumpLanding
        or (>= BeatMusicDanceMoveKind.HipDrop and <= BeatMusicDanceMoveKind.ChestDrop);
    /// <summary>
    /// Only these seven kinds count as flow. A kind matching neither pattern leaves both flags
    /// false.
    /// </summary>
    public bool IsFlowPhrase => MainMoveKind is BeatMusicDanceMoveKind.FootworkShuffle
        or BeatMusicDanceMoveKind.ArmWave
        or BeatMusicDanceMoveKind.SpinTurn
        or BeatMusicDanceMoveKind.HipSwing
        or BeatMusicDanceMoveKind.HipCircle
        or BeatMusicDanceMoveKind.CoreWave
        or BeatMusicDanceMoveKind.BodyRoll;
}
