/*
 * Checks a story card's captions for readability. It joins the narration text and packs whole
 * sentences into chunks, breaking over-long sentences by words. Each chunk is wrapped into at most
 * two balanced lines. Long chunks, lonely one-word lines and chunks that need more reading time
 * are counted into warnings, and a summary, a safe-zone note and a preview strip are built from
 * them. A missing card, or a card with no narration text, gets a fixed fallback result instead of
 * the chunk analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Captions;

public sealed class CaptionQualityCheckService
{
    public CaptionQualityCheckResult Evaluate(VideoStoryCardData? story)
    {
        if (story is null)
        {
            return new CaptionQualityCheckResult
            {
                Summary = "Captions need a Story Card first.",
                SafeZoneSummary = "Safe zone will be checked once a Story Card is open.",
                PreviewStrip = "Open a Story Card to preview caption chunks.",
                Warnings = new[] { "Story Card is missing." }
            };
        }

        var captions = story.EnsureCaptions();
        var storyText = BuildStoryText(story);
        if (string.IsNullOrWhiteSpace(storyText))
        {
            return new CaptionQualityCheckResult
            {
                Summary = captions.BurnInEnabled || captions.ExportSidecars ? "Captions are on, but no story text is available yet." : "Captions are off for this card.",
                SafeZoneSummary = captions.SafeZoneGuardEnabled ? "Safe zone is on for future captions." : "Safe zone is off. Turn it on for Shorts.",
                PreviewStrip = "Add story text or narration timing to preview captions.",
                Warnings = captions.BurnInEnabled || captions.ExportSidecars ? new[] { "No caption text found yet." } : Array.Empty<string>(),
                HasUsableText = false
            };
        }

        // The chunk pipeline is lazy until ToList. Take(80) caps the chunk count, so
        // EstimatedCueCount never exceeds 80.
        var chunks = SplitForPreview(storyText, captions.MaxChunkCharacters)
            .Select(x => CleanPreviewLine(x, captions.WrapCharacters, captions.MaxLines))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(80)
            .ToList();

        // The threshold uses the raw setting, not the clamped one. MaxChunkCharacters 64 gives a
        // limit of 60, and any setting of 60 or below gives 56.
        var longChunks = chunks.Count(x => x.Replace("\n", " ").Length > Math.Max(56, captions.MaxChunkCharacters - 4));
        // A chunk is counted when it holds more than two words in total yet one of its lines has
        // at most one word.
        var lonely = chunks.Count(x => x.Split('\n').Any(line => CountWords(line) <= 1 && line.Trim().Length > 0 && CountWords(x.Replace("\n", " ")) > 2));
        // At 3 words per second, the read-time test trips only at 14 words or more. In practice,
        // therefore, any chunk of 13 or more words is counted.
        var shortRisk = chunks.Count(x => EstimateReadSeconds(x) > 4.4 || CountWords(x.Replace("\n", " ")) >= 13);

        var warnings = new List<string>();
        // Both delivery routes off produces a warning, even when the text itself is fine.
        if (!captions.BurnInEnabled && !captions.ExportSidecars)
        {
            warnings.Add("Captions are off. Shorts are safer when viewers can read without sound.");
        }

        if (!captions.SafeZoneGuardEnabled)
        {
            warnings.Add("Safe zone is off. Captions can sit too close to Shorts buttons.");
        }

        if (longChunks > 0)
        {
            warnings.Add($"{longChunks} caption chunk{Plural(longChunks)} may be long. Split or shorten if it feels crowded.");
        }

        if (lonely > 0)
        {
            warnings.Add($"{lonely} caption line{Plural(lonely)} may look lonely. Smart split will try to rebalance it.");
        }

        if (shortRisk > 0)
        {
            warnings.Add($"{shortRisk} caption chunk{Plural(shortRisk)} may need a little more reading time.");
        }

        // Burn-in takes precedence in the wording when both burn-in and sidecars are on.
        var deliverySummary = captions.BurnInEnabled
            ? "burned into the final MP4"
            : captions.ExportSidecars
                ? "saved as SRT/VTT sidecars"
                : "currently off";

        var summary = warnings.Count == 0
            ? $"Captions look readable. {chunks.Count} chunk{Plural(chunks.Count)} will be {deliverySummary}."
            : $"Captions can render, but {warnings.Count} item{Plural(warnings.Count)} should be checked.";

        var safeZone = captions.SafeZoneGuardEnabled
            ? "Safe zone on: captions stay above Shorts buttons."
            : "Safe zone off: turn it on before posting to Shorts.";

        return new CaptionQualityCheckResult
        {
            Summary = summary,
            SafeZoneSummary = safeZone,
            PreviewStrip = BuildPreviewStrip(chunks),
            Warnings = warnings,
            EstimatedCueCount = chunks.Count,
            LongCueCount = longChunks,
            ShortDurationRiskCount = shortRisk,
            HasUsableText = true
        };
    }

    /// <summary>
    /// Any exception while reading narration lines yields an empty string, which Evaluate treats as
    /// "no text yet".
    /// </summary>
    private static string BuildStoryText(VideoStoryCardData story)
    {
        try
        {
            return string.Join(" ", story.GetNarrationLines()
                .Select(x => x?.Text)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim()));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The chunk limit defaults to 64 when zero or negative and is clamped to 42–96. Sentences are
    /// packed greedily while the joined length stays within the limit. For example, with a limit of
    /// 42, "Hi there." (9) and "We go now." (10) join to 20 characters. A sentence longer than the
    /// limit first flushes the pending chunk, then is emitted as word-split parts.
    /// </summary>
    private static IEnumerable<string> SplitForPreview(string text, int maxCharacters)
    {
        maxCharacters = Math.Clamp(maxCharacters <= 0 ? 64 : maxCharacters, 42, 96);
        text = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
        if (text.Length == 0)
        {
            yield break;
        }

        // Matches runs that end in terminal punctuation, plus any trailing text without it. The
        // Count == 0 fallback keeps the whole text as one sentence.
        var sentences = Regex.Matches(text, @"[^.!?…]+[.!?…]+|[^.!?…]+$")
            .Select(m => Regex.Replace(m.Value, @"\s+", " ").Trim())
            .Where(x => x.Length > 0)
            .ToList();

        if (sentences.Count == 0)
        {
            sentences.Add(text);
        }

        var current = string.Empty;
        foreach (var sentence in sentences)
        {
            if (sentence.Length > maxCharacters)
            {
                if (!string.IsNullOrWhiteSpace(current))
                {
                    yield return current;
                    current = string.Empty;
                }

                foreach (var part in SplitLongSentence(sentence, maxCharacters))
                {
                    yield return part;
                }

                continue;
            }

            if (string.IsNullOrWhiteSpace(current))
            {
                current = sentence;
            }
            else if (current.Length + 1 + sentence.Length <= maxCharacters)
            {
                current += " " + sentence;
            }
            else
            {
                yield return current;
                current = sentence;
            }
        }

        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return current;
        }
    }

    /// <summary>
    /// Packs words greedily up to maxCharacters. The Count &gt; 0 check means a single word longer
    /// than the limit becomes its own chunk, and no empty chunk is ever produced.
    /// </summary>
    private static IEnumerable<string> SplitLongSentence(string text, int maxCharacters)
    {
        var words = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new List<string>();
        var currentLength = 0;
        foreach (var word in words)
        {
            var nextLength = currentLength == 0 ? word.Length : currentLength + 1 + word.Length;
            if (current.Count > 0 && nextLength > maxCharacters)
            {
                yield return string.Join(" ", current);
                current.Clear();
                currentLength = 0;
            }

            current.Add(word);
            currentLength = currentLength == 0 ? word.Length : currentLength + 1 + word.Length;
        }

        if (current.Count > 0)
        {
            yield return string.Join(" ", current);
        }
    }

    /// <summary>
    /// Wrap width defaults to 30 and is clamped to 20–42. Max lines defaults to 2 and is clamped to
    /// 1–3. The result has at most one line break. Chunks that already fit on one line, or that
    /// have a single word, come back unchanged.
    /// </summary>
    private static string CleanPreviewLine(string chunk, int wrapCharacters, int maxLines)
    {
        wrapCharacters = Math.Clamp(wrapCharacters <= 0 ? 30 : wrapCharacters, 20, 42);
        maxLines = Math.Clamp(maxLines <= 0 ? 2 : maxLines, 1, 3);
        chunk = Regex.Replace(chunk ?? string.Empty, @"\s+", " ").Trim();
        if (chunk.Length == 0)
        {
            return string.Empty;
        }

        var words = chunk.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count <= 1 || chunk.Length <= wrapCharacters)
        {
            return chunk;
        }

        var split = FindBalancedSplit(words, wrapCharacters);
        if (split <= 0 || split >= words.Count)
        {
            return chunk;
        }

        var first = string.Join(" ", words.Take(split));
        var second = string.Join(" ", words.Skip(split));
        if (maxLines == 1)
        {
            // In single-line mode, the first half is shown if it fits. Otherwise the whole
            // unwrapped chunk is returned.
            return first.Length <= wrapCharacters ? first : chunk;
        }

        return first + "\n" + second;
    }

    /// <summary>
    /// Tries every word boundary and skips any split where either half exceeds the wrap width plus
    /// 8. The score is the length difference, plus 30 if either half is a single word, and the
    /// lowest score wins. Example: "one two three four" with wrap 20 splits after "two", giving 7
    /// and 10 characters for a score of 3. Returns -1 when no split qualifies.
    /// </summary>
    private static int FindBalancedSplit(IReadOnlyList<string> words, int wrapCharacters)
    {
        var bestSplit = -1;
        var bestScore = int.MaxValue;
        for (var split = 1; split < words.Count; split++)
        {
            var first = string.Join(" ", words.Take(split));
            var second = string.Join(" ", words.Skip(split));
            if (first.Length > wrapCharacters + 8 || second.Length > wrapCharacters + 8)
            {
                continue;
            }

            var score = Math.Abs(first.Length - second.Length);
            if (CountWords(first) == 1 || CountWords(second) == 1)
            {
                score += 30;
            }

            if (score < bestScore)
            {
                bestScore = score;
                bestSplit = split;
            }
        }

        return bestSplit;
    }

    /// <summary>
    /// Shows at most the first four chunks, numbered "01.", "02." and so on, with line breaks
    /// rendered as " / ".
    /// </summary>
    private static string BuildPreviewStrip(IReadOnlyList<string> chunks)
    {
        if (chunks.Count == 0)
        {
            return "Add story text or narration timing to preview captions.";
        }

        return string.Join(Environment.NewLine, chunks.Take(4).Select((x, i) => $"{i + 1:00}. {x.Replace("\n", " / ")}"));
    }

    private static int CountWords(string? text) => Regex.Matches(text ?? string.Empty, @"\b[\p{L}\p{N}'\x92-]+\b").Count;

    /// <summary>
    /// Assumes three words per second with a 0.75 s floor, so 6 words give 2.0 s.
    /// </summary>
    private static double EstimateReadSeconds(string text)
    {
        var words = CountWords(text);
        return Math.Max(0.75, words / 3.0);
    }

    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}
