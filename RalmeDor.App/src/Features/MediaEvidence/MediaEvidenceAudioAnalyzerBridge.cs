/*
 * Converts beat analysis results into audio evidence profiles and back again. Analyze runs
 * BeatMusicBeatAnalyzer on the file and passes its result through ToEvidence, which marks each
 * beat as a drop or not and sets confidence from the strong-beat count. ToBeatMusicAnalysis turns
 * a profile, possibly null, back into an analysis result and fills any gaps with fixed defaults.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal static class MediaEvidenceAudioAnalyzerBridge
{
    public static AudioEvidenceProfile Analyze(string audioPath, double fallbackDurationSeconds)
    {
        return ToEvidence(BeatMusicBeatAnalyzer.Analyze(audioPath, fallbackDurationSeconds));
    }

    /// <summary>
    /// A null profile yields 128 BPM, one strong beat, one drop, a duration of 24 seconds and empty
    /// marker lists. A duration of 0.1 seconds or less also falls back to 24. Marker lists are
    /// copied into new lists.
    /// </summary>
    public static BeatMusicAnalysisResult ToBeatMusicAnalysis(AudioEvidenceProfile? profile)
    {
        return new BeatMusicAnalysisResult
        {
            Bpm = profile?.Bpm ?? 128,
            StrongBeatCount = profile?.BeatMarkers?.Count ?? 1,
            DropCount = profile?.DropMarkersSeconds?.Count ?? 1,
            DurationSeconds = profile is not null && profile.DurationSeconds > 0.1 ? profile.DurationSeconds : 24,
            BeatMarkersSeconds = profile?.BeatMarkers?.Select(x => x.TimeSeconds).ToList() ?? new List<double>(),
            DropMarkersSeconds = profile?.DropMarkersSeconds?.ToList() ?? new List<double>(),
            HighEnergyMarkersSeconds = profile?.HighEnergyMarkersSeconds?.ToList() ?? new List<double>()
        };
    }

    private static AudioEvidenceProfile ToEvidence(BeatMusicAnalysisResult result)
    {
        // Drop times are keyed in tenths of a second so that beats match drops within rounding. A
        // drop at 12.31 s and a beat at 12.34 s both round to 123, so that beat gets full energy
        // and strengths and IsDrop set.
        var drops = result.DropMarkersSeconds.Select(x => (int)Math.Round(x * 10.0)).ToHashSet();
        return new AudioEvidenceProfile
        {
            DurationSeconds = result.DurationSeconds,
            Bpm = result.Bpm,
            Confidence = result.StrongBeatCount > 3 ? 0.62 : 0.25,
            FallbackUsed = result.StrongBeatCount <= 3,
            Analyzer = "BeatMusicBeatAnalyzer.V1",
            DropMarkersSeconds = result.DropMarkersSeconds.ToList(),
            HighEnergyMarkersSeconds = result.HighEnergyMarkersSeconds.ToList(),
            BeatMarkers = result.BeatMarkersSeconds.Select(t => new AudioEvidenceBeatMarker
            {
                TimeSeconds = t,
                Energy = drops.Contains((int)Math.Round(t * 10.0)) ? 1.0 : 0.62,
                CutStrength = drops.Contains((int)Math.Round(t * 10.0)) ? 1.0 : 0.55,
                EffectStrength = drops.Contains((int)Math.Round(t * 10.0)) ? 1.0 : 0.58,
                IsDrop = drops.Contains((int)Math.Round(t * 10.0)),
                Confidence = 0.6
            }).ToList()
        };
    }
}
