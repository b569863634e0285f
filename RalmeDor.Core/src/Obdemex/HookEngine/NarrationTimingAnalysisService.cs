/*
 * Turns a narration script and its audio duration into a timing map of sentences, words, pauses,
 * events and suggested windows. Analyze first cleans any external word timings, then times
 * sentences from the best input available: explicit line spans, alignment of line text against
 * those word timings, per-line durations scaled to the audio, or word-count weights. The sentence
 * list then drives pause detection, word timing, event extraction and window planning. Roles and
 * tension, reveal and payoff scores come from keyword heuristics, and a confidence level and
 * summary string record which inputs were present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class NarrationTimingAnalysisService
{
    private static readonly ILogger Log = Serilog.Log.ForContext<NarrationTimingAnalysisService>();
    /// <summary>
    /// Matches runs of letters, digits and apostrophes, so "don't" is one word and punctuation is
    /// dropped; used for word counts, line weights, even word spreading and alignment tokens.
    /// </summary>
    private static readonly Regex WordRegex = new("\\b[\\p{L}\\p{N}']+\\b", RegexOptions.Compiled);
    private readonly NarrationSentenceSegmenter _segmenter = new();
    private readonly NarrationEventExtractor _eventExtractor = new();
    private readonly NarrationWindowPlanner _windowPlanner = new();
    private readonly StoryTimingUnitBuilder _storyTimingUnitBuilder = new();

    /// <summary>
    /// Order matters: sentences must exist before pauses, words and events, and the map must be
    /// fully populated before StoryTimingUnits is built from it. Throws only on a null request.
    /// </summary>
    public NarrationTimingMap Analyze(NarrationTimingAnalysisRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // A missing or near-zero duration (0.05s or less) falls back to 9.5 seconds so every later
        // clamp has a positive upper bound.
        var duration = request.DurationSeconds > 0.05 ? request.DurationSeconds : 9.5;
        // Word timings are cleaned once here and reused for alignment, the word list, confidence
        // and the summary.
        var authoritativeWords = NormalizeAuthoritativeWords(request.WordTimings, duration);
        var sentenceTimings = BuildSentenceTimings(request, duration, authoritativeWords);
        var pauses = BuildPauses(sentenceTimings);
        var words = BuildWordTimings(sentenceTimings, authoritativeWords);
        var events = _eventExtractor.Extract(sentenceTimings, pauses, request.Cues).ToList();
        var windows = _windowPlanner.Build(duration, sentenceTimings, events);

        var map = new NarrationTimingMap
        {
            SourceText = request.SourceText ?? string.Empty,
            AudioPath = request.AudioPath ?? string.Empty,
            DurationSeconds = duration,
            ConfidenceLevel = ResolveConfidence(request, sentenceTimings, request.Cues, authoritativeWords),
            Words = words,
            Sentences = sentenceTimings,
            Pauses = pauses,
            Events = events,
            SuggestedWindows = windows,
            TimingSourceSummary = BuildTimingSourceSummary(request, sentenceTimings, authoritativeWords)
        };
        // Assigned after the initializer because the builder reads the finished map, including
        // sentences, events and windows.
        map.StoryTimingUnits = _storyTimingUnitBuilder.Build(map);

        Log.Information(
            "[HOOK_NARRATION_TIMING_V2] Duration={Duration:F3}s Sentences={SentenceCount} Words={WordCount} Cues={CueCount} Confidence={Confidence} Source={Source}",
            duration,
            map.Sentences.Count,
            map.Words.Count,
            request.Cues?.Count ?? 0,
            map.ConfidenceLevel,
            map.TimingSourceSummary);

        return map;
    }

    /// <summary>
    /// Produces a human-readable label for the strongest timing inputs, checked from most to least
    /// specific. An external source name replaces the word-timing label "Whisper" when one is
    /// given. Line spans count only when end is after start; line durations count only above 0.01s.
    /// </summary>
    private static string BuildTimingSourceSummary(
        NarrationTimingAnalysisRequest request,
        IReadOnlyList<NarrationSentenceTiming> sentences,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        var hasLineDurations = request.Lines.Any(x => x.DurationSeconds.HasValue && x.DurationSeconds.Value > 0.01);
        var hasLineSpans = request.Lines.Any(x => x.StartSeconds.HasValue && x.EndSeconds.HasValue && x.EndSeconds.Value > x.StartSeconds.Value);
        var hasCues = request.Cues.Count > 0;
        var hasAuthoritativeWords = authoritativeWords.Count > 0;
        var externalSource = string.IsNullOrWhiteSpace(request.ExternalTimingSource)
            ? string.Empty
            : request.ExternalTimingSource.Trim();

        // Cases are ordered so the first true one wins; for example word timings plus cues without
        // line spans falls to the second case.
        if (hasAuthoritativeWords && hasLineSpans && hasCues)
            return string.IsNullOrWhiteSpace(externalSource)
                ? "Whisper word timing + structured line spans + cue extraction + authoritative audio duration."
                : externalSource + " + structured line spans + cue extraction + authoritative audio duration.";
        if (hasAuthoritativeWords && hasCues)
            return string.IsNullOrWhiteSpace(externalSource)
                ? "Whisper word timing + cue extraction + authoritative audio duration."
                : externalSource + " + cue extraction + authoritative audio duration.";
        if (hasAuthoritativeWords)
            return string.IsNullOrWhiteSpace(externalSource)
                ? "Whisper word timing + authoritative audio duration."
                : externalSource + " + authoritative audio duration.";
        if (hasLineDurations && hasCues)
            return "Structured story-line timing + cue extraction + authoritative audio duration.";
        if (hasLineDurations || hasLineSpans)
            return "Structured story-line timing + authoritative audio duration.";
        if (sentences.Count > 0)
            return "Sentence heuristic timing + authoritative audio duration.";
        return "Fallback timing from audio duration only.";
    }

    /// <summary>
    /// High needs cues together with either word timings or line durations; word timings without
    /// cues give Medium. Low is returned only when there are no word timings, line durations or
    /// line spans and no sentences were produced.
    /// </summary>
    private static TimingConfidenceLevel ResolveConfidence(
        NarrationTimingAnalysisRequest request,
        IReadOnlyList<NarrationSentenceTiming> sentences,
        IReadOnlyList<NarrationTimingCueInput> cues,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        var hasLineDurations = request.Lines.Any(x => x.DurationSeconds.HasValue && x.DurationSeconds.Value > 0.01);
        var hasLineSpans = request.Lines.Any(x => x.StartSeconds.HasValue && x.EndSeconds.HasValue && x.EndSeconds.Value > x.StartSeconds.Value);
        var hasAuthoritativeWords = authoritativeWords.Count > 0;

        if (hasAuthoritativeWords && (hasLineSpans || hasLineDurations) && cues.Count > 0)
            return TimingConfidenceLevel.High;
        if (hasAuthoritativeWords && cues.Count > 0)
            return TimingConfidenceLevel.High;
        if (hasAuthoritativeWords)
            return TimingConfidenceLevel.Medium;
        if (hasLineDurations && cues.Count > 0)
            return TimingConfidenceLevel.High;
        if ((hasLineDurations || (sentences.Count > 0 && cues.Count > 0)) || hasLineSpans)
            return TimingConfidenceLevel.Medium;
        return sentences.Count > 0 ? TimingConfidenceLevel.Medium : TimingConfidenceLevel.Low;
    }

    /// <summary>
    /// Explicit lines win; otherwise the source text is split by the segmenter and the first
    /// segment is hinted as the hook, with later segments left for InferRoleFromHints.
    /// </summary>
    private List<NarrationSentenceTiming> BuildSentenceTimings(
        NarrationTimingAnalysisRequest request,
        double durationSeconds,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        if (request.Lines != null && request.Lines.Count > 0)
            return BuildFromStructuredLines(request.Lines, durationSeconds, authoritativeWords);

        var fallbackSegments = _segmenter.Segment(request.SourceText);
        return BuildFromStructuredLines(
            fallbackSegments.Select((text, index) => new NarrationTimingLineInput
            {
                Text = text,
                RoleHint = index == 0 ? NarrationSentenceRole.Hook : NarrationSentenceRole.Unknown
            }).ToList(),
            durationSeconds,
            authoritativeWords);
    }

    /// <summary>
    /// Chooses one of four strategies in priority order: all lines carry valid spans, text aligned
    /// to word timings, at least one line carries a duration, or word-count weighting. Every
    /// strategy stretches the last sentence to the full audio duration so the timeline has no tail
    /// gap. Empty input returns an empty list.
    /// </summary>
    private static List<NarrationSentenceTiming> BuildFromStructuredLines(
        IReadOnlyList<NarrationTimingLineInput> lines,
        double durationSeconds,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        var output = new List<NarrationSentenceTiming>();
        if (lines == null || lines.Count == 0)
            return output;

        // Span mode needs every line to have a start and a later end; one incomplete line sends
        // all lines to the other strategies.
        var hasSpanBased = lines.All(x => x.StartSeconds.HasValue && x.EndSeconds.HasValue && x.EndSeconds.Value > x.StartSeconds.Value);
        if (hasSpanBased)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Spans are clamped to [0, duration] but not reordered, so overlapping input spans
                // stay overlapping here.
                var start = Math.Max(0d, line.StartSeconds!.Value);
                var end = Math.Min(durationSeconds, line.EndSeconds!.Value);
                output.Add(BuildSentence(line, i, lines.Count, start, end));
            }

            if (output.Count > 0)
                output[^1].EndSeconds = Math.Max(output[^1].EndSeconds, durationSeconds);

            return output;
        }

        if (authoritativeWords != null && authoritativeWords.Count > 0)
        {
            var alignedAuthoritative = TryBuildFromAuthoritativeWords(lines, durationSeconds, authoritativeWords);
            // Alignment is accepted only when it returns one sentence per line; an empty result
            // falls through to duration or weight timing.
            if (alignedAuthoritative.Count == lines.Count)
                return alignedAuthoritative;
        }

        var hasDurationBased = lines.Any(x => x.DurationSeconds.HasValue && x.DurationSeconds.Value > 0.01);
        var runningStart = 0d;
        if (hasDurationBased)
        {
            // Lines without a duration count as 0.01s in the sum. Example: durations 2, 3 and none
            // over 10s audio give a sum of 5.01 and scale about 1.996, so the lines get about
            // 3.99s and 5.99s, and the last line's 0.18s floor is clipped at 10s before being set
            // to end there.
            var sumDurations = lines.Sum(x => Math.Max(0.01, x.DurationSeconds ?? 0d));
            var scale = sumDurations > 0.01 ? durationSeconds / sumDurations : 1.0;

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // The 0.18s floor can push the running total past the audio length, which the
                // Math.Min on the next line absorbs.
                var scaledDuration = Math.Max(0.18, Math.Max(0.01, line.DurationSeconds ?? 0.01) * scale);
                var end = Math.Min(durationSeconds, runningStart + scaledDuration);
                output.Add(BuildSentence(line, i, lines.Count, runningStart, end));
                runningStart = end;
            }

            if (output.Count > 0)
                output[^1].EndSeconds = durationSeconds;

            return output;
        }

        // Weight mode: each line gets audio time in proportion to its word count, minus a short
        // breath gap before the next line.
        var totalWeight = lines.Sum(x => GetLineWeight(x.Text));
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Example: 10s audio with lines of 6 and 4 words gives estimates of 6.0s and 4.0s; the
            // first line's gap is 10% of 6.0 capped at 0.20s, so it runs 0 to 5.8s and the second
            // starts at 6.0s and ends at 10s.
            var estimatedDuration = Math.Max(0.3, durationSeconds * (GetLineWeight(line.Text) / Math.Max(1d, totalWeight)));
            // The gap is 10% of the line's estimate held between 0.06s and 0.20s, and the last
            // line has none.
            var inferredGap = i < lines.Count - 1 ? Math.Min(0.20, Math.Max(0.06, estimatedDuration * 0.10)) : 0d;
            var end = Math.Min(durationSeconds, runningStart + Math.Max(0.22, estimatedDuration - inferredGap));
            output.Add(BuildSentence(line, i, lines.Count, runningStart, end));
            runningStart = Math.Min(durationSeconds, end + inferredGap);
        }

        if (output.Count > 0)
            output[^1].EndSeconds = durationSeconds;

        return output;
    }

    /// <summary>
    /// Aligns each line's tokens to the word timings in order, then times matched lines from their
    /// first and last matched words and spreads unmatched runs between neighbouring anchors. When
    /// there are any words it yields exactly one sentence per line; with no usable words it returns
    /// an empty list.
    /// </summary>
    private static List<NarrationSentenceTiming> TryBuildFromAuthoritativeWords(
        IReadOnlyList<NarrationTimingLineInput> lines,
        double durationSeconds,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        // Normalizes again with this duration, which keeps the method correct when called with raw
        // word timings.
        var words = NormalizeAuthoritativeWords(authoritativeWords, durationSeconds);
        if (words.Count == 0)
            return new List<NarrationSentenceTiming>();

        // Per line: whether it aligned, and the indices of its first and last matched words in the
        // words list.
        var matchedSpans = new (bool Matched, int StartIndex, int EndIndex)[lines.Count];
        // Only an accepted line moves this cursor, so a rejected line does not consume words its
        // successors may need.
        var searchCursor = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var normalized = TokenizeForAlignment(lines[i].Text);
            if (normalized.Count == 0)
                continue;

            var firstMatch = -1;
            var lastMatch = -1;
            var tokenCursor = searchCursor;
            var matchedTokenCount = 0;
            foreach (var token in normalized)
            {
                // The first token may search 19 words ahead of the cursor to skip stray or
                // misheard words; later tokens search 11, keeping a line's matches close together.
                // Tokens not found are skipped rather than failing the line.
                var index = FindToken(words, token, tokenCursor, matchedTokenCount == 0 ? 18 : 10);
                if (index < 0)
                    continue;

                if (firstMatch < 0)
                    firstMatch = index;

                lastMatch = index;
                tokenCursor = index + 1;
                matchedTokenCount++;
            }

            // At least 45% of tokens, rounded up, must match; a 7-token line needs ceil(3.15) = 4
            // matches, and a 1-token line needs 1.
            var requiredMatches = Math.Max(1, (int)Math.Ceiling(normalized.Count * 0.45));
            if (firstMatch >= 0 && lastMatch >= firstMatch && matchedTokenCount >= requiredMatches)
            {
                matchedSpans[i] = (true, firstMatch, lastMatch);
                searchCursor = Math.Max(searchCursor, lastMatch + 1);
            }
        }

        var output = new List<NarrationSentenceTiming>(lines.Count);
        var cursor = 0;
        var runningStart = 0d;
        while (cursor < lines.Count)
        {
            if (matchedSpans[cursor].Matched)
            {
                var span = matchedSpans[cursor];
                // A matched line cannot start before the previous sentence ended, even if its
                // first word is earlier.
                var start = Math.Max(runningStart, words[span.StartIndex].StartSeconds);
                var end = Math.Max(start + 0.12, words[span.EndIndex].EndSeconds);
                var nextMatchedStart = FindNextMatchedStart(words, matchedSpans, cursor + 1, durationSeconds);
                // The end is pulled back to 0.02s before the next matched line's first word, but
                // never below 0.12s of length, so matched lines do not overlap their successors.
                if (nextMatchedStart > start)
                    end = Math.Min(end, Math.Max(start + 0.12, nextMatchedStart - 0.02));

                output.Add(BuildSentence(lines[cursor], cursor, lines.Count, start, end));
                runningStart = end;
                cursor++;
                continue;
            }

            // Collects a run of consecutive unmatched lines and fills the time from the previous
            // end to the next anchor: the next matched line's first word, or the audio end.
            var unmatchedStart = cursor;
            while (cursor < lines.Count && !matchedSpans[cursor].Matched)
                cursor++;
            var unmatchedEndExclusive = cursor;

            var segmentStart = runningStart;
            var nextAnchor = unmatchedEndExclusive < lines.Count && matchedSpans[unmatchedEndExclusive].Matched
                ? words[matchedSpans[unmatchedEndExclusive].StartIndex].StartSeconds
                : durationSeconds;

            // Each line in the run is guaranteed at least 0.24s of budget, so a run with no room
            // still gets a positive span.
            var estimatedSpan = Math.Max(0.24 * (unmatchedEndExclusive - unmatchedStart), nextAnchor - segmentStart);
            var totalWeight = 0d;
            for (var i = unmatchedStart; i < unmatchedEndExclusive; i++)
                totalWeight += GetLineWeight(lines[i].Text);
            if (totalWeight <= 0d)
                totalWeight = unmatchedEndExclusive - unmatchedStart;

            for (var i = unmatchedStart; i < unmatchedEndExclusive; i++)
            {
                var weight = GetLineWeight(lines[i].Text);
                // Lines share the span by word weight with a 0.18s floor; the last line of the run
                // stretches to the anchor so no gap is left before it.
                var duration = i == unmatchedEndExclusive - 1
                    ? Math.Max(0.18, nextAnchor - segmentStart)
                    : Math.Max(0.18, estimatedSpan * (weight / totalWeight));

                var end = Math.Min(durationSeconds, Math.Max(segmentStart + 0.12, segmentStart + duration));
                output.Add(BuildSentence(lines[i], i, lines.Count, segmentStart, end));
                segmentStart = end;
                runningStart = end;
            }
        }

        if (output.Count > 0)
        {
            output[0].StartSeconds = Math.Max(0d, Math.Min(output[0].StartSeconds, durationSeconds));
            output[^1].EndSeconds = Math.Max(output[^1].EndSeconds, durationSeconds);
            // Final pass repairs any overlap or reversal produced by the floors and clamps above.
            EnforceMonotonic(output, durationSeconds);
        }

        return output;
    }

    /// <summary>
    /// Walks the sentences in order so each starts no earlier than the previous end, lasts at least
    /// 0.10s, and the last reaches the audio end. The carried end is capped at the duration, so a
    /// sentence pushed past the audio still starts at the duration.
    /// </summary>
    private static void EnforceMonotonic(List<NarrationSentenceTiming> sentences, double durationSeconds)
    {
        var previousEnd = 0d;
        for (var i = 0; i < sentences.Count; i++)
        {
            var sentence = sentences[i];
            sentence.StartSeconds = Math.Max(previousEnd, Math.Max(0d, sentence.StartSeconds));
            sentence.EndSeconds = Math.Max(sentence.StartSeconds + 0.10, sentence.EndSeconds);
            if (i == sentences.Count - 1)
                sentence.EndSeconds = Math.Max(sentence.EndSeconds, durationSeconds);
            previousEnd = Math.Min(durationSeconds, sentence.EndSeconds);
        }
    }

    /// <summary>
    /// Trims the text and derives role and scores from the trimmed text and the line's position
    /// among count lines.
    /// </summary>
    private static NarrationSentenceTiming BuildSentence(NarrationTimingLineInput line, int index, int count, double start, double end)
    {
        var text = line.Text?.Trim() ?? string.Empty;
        return new NarrationSentenceTiming
        {
            Text = text,
            StartSeconds = start,
            EndSeconds = end,
            Role = InferRoleFromHints(line.RoleHint, text, index, count),
            TensionScore = InferTensionScore(text),
            RevealScore = InferRevealScore(text),
            PayoffScore = InferPayoffScore(text, index, count)
        };
    }

    /// <summary>
    /// Word timings come straight from the cleaned input when present, capped at the latest
    /// sentence end; otherwise each sentence's regex words are spread evenly across it with a fixed
    /// 0.55 confidence.
    /// </summary>
    private static List<NarrationWordTiming> BuildWordTimings(
        IReadOnlyList<NarrationSentenceTiming> sentences,
        IReadOnlyList<NarrationWordTiming> authoritativeWords)
    {
        if (authoritativeWords != null && authoritativeWords.Count > 0)
            return NormalizeAuthoritativeWords(authoritativeWords, sentences.Count > 0 ? sentences.Max(x => x.EndSeconds) : 0d);

        var words = new List<NarrationWordTiming>();

        foreach (var sentence in sentences)
        {
            var matches = WordRegex.Matches(sentence.Text ?? string.Empty);
            if (matches.Count == 0)
                continue;

            // Example: a sentence starting at 2.0s whose DurationSeconds is 1.0 with 4 words gives
            // a 0.25s step, so words start at 2.0, 2.25, 2.5 and 2.75, and the last ends at the
            // sentence end.
            var step = Math.Max(0.10, sentence.DurationSeconds) / matches.Count;
            for (var i = 0; i < matches.Count; i++)
            {
                var word = matches[i].Value;
                var start = sentence.StartSeconds + (step * i);
                var end = i == matches.Count - 1
                    ? sentence.EndSeconds
                    : Math.Min(sentence.EndSeconds, start + step);

                words.Add(new NarrationWordTiming
                {
                    Text = word,
                    StartSeconds = start,
                    EndSeconds = end,
                    Confidence = 0.55,
                    EmphasisScore = InferWordEmphasis(word, i, matches.Count, sentence)
                });
            }
        }

        return words;
    }

    /// <summary>
    /// Drops null, blank or zero and negative length words, orders by start time, clamps starts to
    /// zero and ends to the duration when it exceeds 0.05s, and gives each word at least 0.01s. A
    /// confidence of zero or below becomes 0.85; confidence and emphasis are clamped to [0, 1].
    /// Returns new objects, leaving the input untouched.
    /// </summary>
    private static List<NarrationWordTiming> NormalizeAuthoritativeWords(IReadOnlyList<NarrationWordTiming> authoritativeWords, double durationSeconds)
    {
        var normalized = new List<NarrationWordTiming>();
        if (authoritativeWords == null)
            return normalized;

        foreach (var word in authoritativeWords.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text) && x.EndSeconds > x.StartSeconds).OrderBy(x => x.StartSeconds))
        {
            var start = Math.Max(0d, word.StartSeconds);
            var end = durationSeconds > 0.05
                ? Math.Min(durationSeconds, Math.Max(start + 0.01, word.EndSeconds))
                : Math.Max(start + 0.01, word.EndSeconds);

            normalized.Add(new NarrationWordTiming
            {
                Text = word.Text.Trim(),
                StartSeconds = start,
                EndSeconds = end,
                Confidence = Math.Max(0d, Math.Min(1d, word.Confidence <= 0 ? 0.85 : word.Confidence)),
                EmphasisScore = Math.Max(0d, Math.Min(1d, word.EmphasisScore))
            });
        }

        return normalized;
    }

    /// <summary>
    /// Produces lowercase regex words with only letters, digits and apostrophes kept, matching how
    /// FindToken normalizes the word timings.
    /// </summary>
    private static List<string> TokenizeForAlignment(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        return WordRegex.Matches(text)
            .Select(x => NormalizeToken(x.Value))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    /// <summary>
    /// Scans the inclusive window from startIndex to startIndex plus lookahead, clipped to the
    /// list, and returns the first exact ordinal match after normalization, or -1.
    /// </summary>
    private static int FindToken(IReadOnlyList<NarrationWordTiming> words, string token, int startIndex, int lookahead)
    {
        if (string.IsNullOrWhiteSpace(token))
            return -1;

        var end = Math.Min(words.Count - 1, startIndex + Math.Max(1, lookahead));
        for (var i = Math.Max(0, startIndex); i <= end; i++)
        {
            if (string.Equals(NormalizeToken(words[i].Text), token, StringComparison.Ordinal))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Returns the first word start of the next aligned line at or after fromIndex, or the duration
    /// when none remains, giving the trim limit for a matched line.
    /// </summary>
    private static double FindNextMatchedStart(IReadOnlyList<NarrationWordTiming> words, (bool Matched, int StartIndex, int EndIndex)[] spans, int fromIndex, double durationSeconds)
    {
        for (var i = fromIndex; i < spans.Length; i++)
        {
            if (spans[i].Matched)
                return words[spans[i].StartIndex].StartSeconds;
        }

        return durationSeconds;
    }

    private static string NormalizeToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return string.Empty;

        return new string(token.Trim().ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '\'').ToArray());
    }

    /// <summary>
    /// A pause is any gap over 0.02s between consecutive sentences; overlaps and touching sentences
    /// produce none. Thresholds: 0.35s or more is DramaGap, 0.22s BeatWindow, 0.12s SoftBreath,
    /// otherwise TightBreath, so a 0.25s gap is a BeatWindow.
    /// </summary>
    private static List<NarrationPauseSegment> BuildPauses(IReadOnlyList<NarrationSentenceTiming> sentences)
    {
        var pauses = new List<NarrationPauseSegment>();

        for (var i = 0; i < sentences.Count - 1; i++)
        {
            var gapStart = sentences[i].EndSeconds;
            var gapEnd = sentences[i + 1].StartSeconds;
            var gap = gapEnd - gapStart;

            if (gap <= 0.02)
                continue;

            pauses.Add(new NarrationPauseSegment
            {
                StartSeconds = gapStart,
                EndSeconds = gapEnd,
                PauseType = gap >= 0.35
                    ? NarrationPauseType.DramaGap
                    : gap >= 0.22
                        ? NarrationPauseType.BeatWindow
                        : gap >= 0.12
                            ? NarrationPauseType.SoftBreath
                            : NarrationPauseType.TightBreath
            });
        }

        return pauses;
    }

    /// <summary>
    /// An explicit hint always wins and the first line is always the hook. Keyword groups are tried
    /// in order CTA, Payoff, Escalation, Reveal, so a line with both "finally" and "but" is a
    /// Payoff. Matching is by substring, so "but" also hits words such as "button". Position fills
    /// in the rest: last line Payoff, second line Build, others Setup.
    /// </summary>
    private static NarrationSentenceRole InferRoleFromHints(NarrationSentenceRole hint, string text, int index, int count)
    {
        if (hint != NarrationSentenceRole.Unknown)
            return hint;

        var s = (text ?? string.Empty).ToLowerInvariant();

        if (index == 0)
            return NarrationSentenceRole.Hook;
        if (ContainsAny(s, "subscribe", "follow", "comment", "part two", "part 2"))
            return NarrationSentenceRole.CTA;
        if (ContainsAny(s, "finally", "that's when", "the truth", "realized", "understood", "turned around", "looked back"))
            return NarrationSentenceRole.Payoff;
        if (ContainsAny(s, "until", "then", "but", "however", "suddenly"))
            return NarrationSentenceRole.Escalation;
        if (ContainsAny(s, "saw", "found", "behind", "inside", "under", "it was", "there was"))
            return NarrationSentenceRole.Reveal;
        if (index >= Math.Max(1, count - 1))
            return NarrationSentenceRole.Payoff;
        if (index == 1)
            return NarrationSentenceRole.Build;

        return NarrationSentenceRole.Setup;
    }

    /// <summary>
    /// Weight is the regex word count, plus 0.12 when the text has an ellipsis, dash or colon, and
    /// never less than 1; blank text weighs 1. Both weighting strategies depend on this floor.
    /// </summary>
    private static double GetLineWeight(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 1.0;

        var words = WordRegex.Matches(text).Count;
        var punctuationBoost = text.Contains("...") || text.Contains("—") || text.Contains(":") ? 0.12 : 0.0;
        return Math.Max(1.0, words + punctuationBoost);
    }

    /// <summary>
    /// Starts at 0.18 and adds 0.28 for a suspense verb or connective and 0.20 for a threat or
    /// setting word, so the highest possible score is 0.66.
    /// </summary>
    private static double InferTensionScore(string text)
    {
        var s = (text ?? string.Empty).ToLowerInvariant();
        var score = 0.18;

        if (ContainsAny(s, "until", "but", "however", "suddenly", "stared", "blinked", "opened", "moved"))
            score += 0.28;
        if (ContainsAny(s, "monster", "shadow", "creature", "door", "mirror", "behind", "underwater", "teeth"))
            score += 0.20;

        return Math.Min(1.0, score);
    }

    /// <summary>
    /// A reveal keyword lifts the 0.12 base to 0.62; there is no other input.
    /// </summary>
    private static double InferRevealScore(string text)
    {
        var s = (text ?? string.Empty).ToLowerInvariant();
        var score = 0.12;

        if (ContainsAny(s, "saw", "revealed", "found", "there was", "it was", "behind", "inside", "under"))
            score += 0.50;

        return Math.Min(1.0, score);
    }

    /// <summary>
    /// The last line starts at 0.44 instead of 0.12, and a payoff phrase adds 0.42, so a final line
    /// with "the truth" scores 0.86.
    /// </summary>
    private static double InferPayoffScore(string text, int index, int count)
    {
        var s = (text ?? string.Empty).ToLowerInvariant();
        var score = index >= Math.Max(1, count - 1) ? 0.44 : 0.12;

        if (ContainsAny(s, "finally", "that's when", "the truth", "realized", "understood", "turned around", "looked back", "it wasn't", "was never"))
            score += 0.42;

        return Math.Min(1.0, score);
    }

    /// <summary>
    /// Base 0.15, plus 0.16 for the sentence's last word, 0.14 in a Hook or Payoff sentence and
    /// 0.05 for words of 7 or more characters; the maximum is 0.50.
    /// </summary>
    private static double InferWordEmphasis(string word, int index, int count, NarrationSentenceTiming sentence)
    {
        var score = 0.15;
        if (index == count - 1)
            score += 0.16;
        if (sentence.Role is NarrationSentenceRole.Hook or NarrationSentenceRole.Payoff)
            score += 0.14;
        if (word.Length >= 7)
            score += 0.05;

        return Math.Min(1.0, score);
    }

    /// <summary>
    /// Case-insensitive substring test that returns on the first hit; with no tokens it returns
    /// false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] tokens)
    {
        foreach (var token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

/// <summary>
/// A timed cue from outside the script; the list is passed to the event extractor and its count
/// raises confidence and changes the summary.
/// </summary>
public sealed class NarrationTimingCueInput
{
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string Text { get; set; } = string.Empty;
    public string CueType { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0.5 when the caller does not set it.
    /// </summary>
    public double ImportanceScore { get; set; } = 0.5;
}

/// <summary>
/// One script line with optional timing. A start and end are used directly only when every line has
/// a valid pair, and durations are relative weights that are rescaled to fit the audio.
/// </summary>
public sealed class NarrationTimingLineInput
{
    public double? DurationSeconds { get; set; }
    public double? StartSeconds { get; set; }
    public double? EndSeconds { get; set; }
    /// <summary>
    /// Unknown lets InferRoleFromHints choose the role from position and keywords.
    /// </summary>
    public NarrationSentenceRole RoleHint { get; set; } = NarrationSentenceRole.Unknown;
    public string Text { get; set; } = string.Empty;
}
