using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// One narration sentence placed on the audio timeline, with its story role and cue scores.
/// </summary>
public sealed class NarrationSentenceTiming
{
    public string Text { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    public NarrationSentenceRole Role { get; set; } = NarrationSentenceRole.Unknown;
    public double TensionScore { get; set; }
    public double RevealScore { get; set; }
    public double PayoffScore { get; set; }
}

/// <summary>
/// A silent gap between two narration sentences.
/// </summary>
public sealed class NarrationPauseSegment
{
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    public NarrationPauseType PauseType { get; set; }
}

/// <summary>
/// The beat and reveal windows that narration timing suggests for the three-scene hook.
/// </summary>
public sealed class NarrationSuggestedWindows
{
    public TimingWindow PreHookWindow { get; set; } = TimingWindow.Empty;
    public TimingWindow Beat1Window { get; set; } = TimingWindow.Empty;
    public TimingWindow Beat2Window { get; set; } = TimingWindow.Empty;
    public TimingWindow Beat3Window { get; set; } = TimingWindow.Empty;
    public TimingWindow Reveal12Window { get; set; } = TimingWindow.Empty;
    public TimingWindow Reveal23Window { get; set; } = TimingWindow.Empty;
    public TimingWindow PayoffLockWindow { get; set; } = TimingWindow.Empty;
}

/// <summary>
/// Input of a narration timing analysis: the text, the audio length and whatever line, cue and
/// word timing the caller has.
/// </summary>
public sealed class NarrationTimingAnalysisRequest
{
    public string SourceText { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
    public string ExternalTimingSource { get; set; } = string.Empty;
    public List<NarrationTimingLineInput> Lines { get; set; } = new();
    public List<NarrationTimingCueInput> Cues { get; set; } = new();
    public List<NarrationWordTiming> WordTimings { get; set; } = new();
}
