using RalmeDor.Core.Obdemex.HookEngine;
using Xunit;

namespace RalmeDor.Tests.HookEngine;

public class NarrationTimingAnalysisServiceTests
{
    /// <summary>
    /// Three sentences, expected as hook, escalation and payoff in that order.
    /// </summary>
    private const string Story = "Nobody opened the door for years. Then the light inside started to flicker. Finally I saw what was waiting behind it.";

    private static List<NarrationWordTiming> Words(params (string Text, double Start, double End)[] words) =>
        words.Select(x => new NarrationWordTiming { Text = x.Text, StartSeconds = x.Start, EndSeconds = x.End, Confidence = 0.9 }).ToList();

    [Fact]
    public void Analyze_AlignsSentencesToWordTimingsAndPlansBeatWindows()
    {
        // The gaps 1.80–2.40 s and 4.20–5.20 s separate the sentences. The words end at 7.30 s,
        // short of the 9.0 s audio.
        var request = new NarrationTimingAnalysisRequest
        {
            SourceText = Story,
            DurationSeconds = 9.0,
            WordTimings = Words(
                ("Nobody", 0.20, 0.50), ("opened", 0.50, 0.80), ("the", 0.80, 0.90), ("door", 0.90, 1.20), ("for", 1.20, 1.35), ("years.", 1.35, 1.80),
                ("Then", 2.40, 2.60), ("the", 2.60, 2.70), ("light", 2.70, 3.00), ("inside", 3.00, 3.30), ("started", 3.30, 3.60), ("to", 3.60, 3.70), ("flicker.", 3.70, 4.20),
                ("Finally", 5.20, 5.60), ("I", 5.60, 5.70), ("saw", 5.70, 5.95), ("what", 5.95, 6.15), ("was", 6.15, 6.30), ("waiting", 6.30, 6.70), ("behind", 6.70, 7.00), ("it.", 7.00, 7.30))
        };

        var map = new NarrationTimingAnalysisService().Analyze(request);

        Assert.Equal(3, map.Sentences.Count);
        Assert.Equal(NarrationSentenceRole.Hook, map.Sentences[0].Role);
        Assert.Equal(NarrationSentenceRole.Escalation, map.Sentences[1].Role);
        Assert.Equal(NarrationSentenceRole.Payoff, map.Sentences[2].Role);
        // Matched lines start at their first word and the last one runs to the audio end.
        Assert.Equal(0.20, map.Sentences[0].StartSeconds, 3);
        Assert.Equal(2.40, map.Sentences[1].StartSeconds, 3);
        Assert.Equal(9.0, map.Sentences[2].EndSeconds, 3);
        // 6 + 7 + 8 words across the three sentences.
        Assert.Equal(21, map.Words.Count);
        // Word timing without cues gives medium confidence.
        Assert.Equal(TimingConfidenceLevel.Medium, map.ConfidenceLevel);
        // Word timings name Whisper as the timing source.
        Assert.StartsWith("Whisper word timing", map.TimingSourceSummary);
        Assert.Contains(map.Events, x => x.Type == NarrationEventType.HookClaim && x.StartSeconds < 1.0);
        Assert.Contains(map.Events, x => x.Type == NarrationEventType.Payoff && x.StartSeconds >= 5.0);
        Assert.True(map.SuggestedWindows.Beat1Window.EndSeconds <= map.SuggestedWindows.Beat2Window.StartSeconds);
        Assert.True(map.SuggestedWindows.Beat2Window.EndSeconds <= map.SuggestedWindows.Beat3Window.StartSeconds);
        Assert.True(map.StoryTimingUnits.HasUnits);
    }

    [Fact]
    public void Analyze_SpansAndCuesRaiseConfidenceAndLongGapsBecomeDramaPauses()
    {
        var request = new NarrationTimingAnalysisRequest { SourceText = "x", DurationSeconds = 6.0 };
        // The 0.6 s gap between 2.0 s and 2.6 s is the only gap between lines, so it yields the
        // single drama pause.
        request.Lines.Add(new NarrationTimingLineInput { Text = "The water went still.", StartSeconds = 0.0, EndSeconds = 2.0, DurationSeconds = 2.0 });
        request.Lines.Add(new NarrationTimingLineInput { Text = "Something rose under the boat.", StartSeconds = 2.6, EndSeconds = 4.0, DurationSeconds = 1.4 });
        // The reveal cue at 2.8–3.2 s falls inside the second line.
        request.Cues.Add(new NarrationTimingCueInput { Text = "rose", CueType = "RevealMarker", StartSeconds = 2.8, EndSeconds = 3.2, ImportanceScore = 0.9 });

        var map = new NarrationTimingAnalysisService().Analyze(request);

        Assert.Equal(TimingConfidenceLevel.High, map.ConfidenceLevel);
        Assert.Equal("Structured story-line timing + cue extraction + authoritative audio duration.", map.TimingSourceSummary);
        var pause = Assert.Single(map.Pauses);
        Assert.Equal(NarrationPauseType.DramaGap, pause.PauseType);
        Assert.Contains(map.Events, x => x.Type == NarrationEventType.Reveal && x.TriggerText == "rose");
        Assert.Contains(map.Events, x => x.Type == NarrationEventType.PauseBeforeImpact);
        // The last span is stretched to the audio length.
        Assert.Equal(6.0, map.Sentences[^1].EndSeconds, 3);
    }

    [Fact]
    public void Analyze_EmptyNarrationFallsBackToDurationOnlyWithLowConfidence()
    {
        // Blank text with a zero duration: the duration falls back to 9.5 s, and valid beat
        // windows are still produced.
        var map = new NarrationTimingAnalysisService().Analyze(new NarrationTimingAnalysisRequest { SourceText = "  ", DurationSeconds = 0 });

        Assert.Empty(map.Sentences);
        Assert.Empty(map.Words);
        Assert.Equal(9.5, map.DurationSeconds);
        Assert.Equal(TimingConfidenceLevel.Low, map.ConfidenceLevel);
        Assert.Equal("Fallback timing from audio duration only.", map.TimingSourceSummary);
        Assert.True(map.SuggestedWindows.Beat3Window.IsValid);
        // A null request throws instead of falling back.
        Assert.Throws<ArgumentNullException>(() => new NarrationTimingAnalysisService().Analyze(null!));
    }
}
