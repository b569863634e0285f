/*
 * Records a dance-source profile built for one source window, with its reason and UTC build time.
 */
using System;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatVariantDeckAnalysisSnapshot(
    string SourcePath,
    double SourceStartSeconds,
    double DurationSeconds,
    BeatMusicDanceSourceProfile Profile,
    string Reason,
    DateTime BuiltAtUtc);
