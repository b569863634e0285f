/*
 * Turns a render job's slides into SRT text in three stages. BuildChunks joins keep-phrases and
 * splits each slide's text into chunks that fit the limits, BuildCues gives each chunk a time span
 * inside the slide's narration, and ToSrt formats the cues. BuildSubtitlesAsync runs them and
 * writes the file. Slide start times add up in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Assembler;

/// <summary>
/// One timed caption: its text already wrapped into lines.
/// </summary>
internal sealed class SubtitleCue
{
    /// <summary>
    /// One-based and assigned in order of creation, so numbering has no gaps even when cues are
    /// skipped.
    /// </summary>
    public int Index { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public IReadOnlyList<string> Lines { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Builds the SRT sidecar of a render from its narration timings: each valid slide's text is
/// spoken from the slide's start for the length of its voice track (the slide length when there
/// is none), cut into chunks of at most CaptionMaxChunkCharacters that wrap into at most
/// CaptionMaxLines lines of CaptionWrapCharacters, and each chunk gets a share of that time in
/// proportion to its length. Sentence ends always start a new chunk; phrases listed in
/// CaptionKeepWordsCsv are never split; every cue is shifted by CaptionTimingOffsetMilliseconds.
/// </summary>
public sealed class SubtitleAssembler
{
    /// <summary>
    /// Replaces the spaces inside a kept phrase so the word split sees the phrase as one word; it
    /// is turned back into a plain space when the cue lines are stored.
    /// </summary>
    private const char KeepJoiner = '\u00A0';

    /// <summary>
    /// Writes the SRT next to the output file (same name, .srt) and returns its path, or null when
    /// no slide has caption text.
    /// </summary>
    public async Task<string?> BuildSubtitlesAsync(RenderJob job, CancellationToken cancellationToken)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        cancellationToken.ThrowIfCancellationRequested();

        var cues = BuildCues(job);
        // No cues means no file is written at all, not an empty one.
        if (cues.Count == 0)
            return null;

        string path = ResolveSrtPath(job);
        string? dir = Path.GetDirectoryName(path);
        // The folder is created first because the temp fallback folder may not exist yet; the file
        // is written as UTF-8 without a byte-order mark.
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        await File.WriteAllTextAsync(path, ToSrt(cues), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        return path;
    }

    private IReadOnlyList<SubtitleCue> BuildCues(RenderJob job)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        var output = job.OutputSettings ?? new RenderOutputSettings();
        // Limits are clamped to at least one line and at least 10 characters per line, and a chunk
        // is never shorter than a line, so a settings value of 0 cannot stall wrapping.
        int maxLines = Math.Max(1, output.CaptionMaxLines);
        int wrap = Math.Max(10, output.CaptionWrapCharacters);
        int maxChunk = Math.Max(wrap, output.CaptionMaxChunkCharacters);
        var offset = TimeSpan.FromMilliseconds(output.CaptionTimingOffsetMilliseconds);
        var keepPhrases = ParseKeepWords(output.CaptionKeepWordsCsv);

        var cues = new List<SubtitleCue>();
        double slideStart = 0;
        foreach (var slide in job.EnumerateValidSlides())
        {
            double narration = ResolveNarrationSeconds(slide);
            var chunks = BuildChunks(slide.Text, keepPhrases, wrap, maxLines, maxChunk);
            int totalChars = chunks.Sum(c => c.Sum(l => l.Length));
            double cursor = slideStart;
            foreach (var lines in chunks)
            {
                // Example: with 3 s of narration and chunks of 20 and 10 characters (line lengths,
                // line breaks not counted), the first chunk gets 2 s and the second 1 s, counted
                // from the slide start.
                double share = totalChars > 0 ? narration * lines.Sum(l => l.Length) / totalChars : 0;
                var start = TimeSpan.FromSeconds(cursor) + offset;
                var end = TimeSpan.FromSeconds(cursor + share) + offset;
                cursor += share;
                // A negative offset can push a cue before zero. Its start is clamped to zero, and
                // if its end is also at or before zero, the cue is dropped.
                if (start < TimeSpan.Zero) start = TimeSpan.Zero;
                if (end <= start) continue;

                cues.Add(new SubtitleCue
                {
                    Index = cues.Count + 1,
                    Start = start,
                    End = end,
                    Lines = lines.Select(l => l.Replace(KeepJoiner, ' ')).ToArray()
                });
            }

            // The next slide starts after this slide's full length, not after its narration, so a
            // short voice track leaves a stretch with no caption.
            slideStart += slide.DurationSeconds;
        }

        return cues;
    }

    private static double ResolveNarrationSeconds(SlideRenderInfo slide)
    {
        double duration = slide.DurationSeconds;
        if (string.IsNullOrWhiteSpace(slide.TtsAudioPath) || !File.Exists(slide.TtsAudioPath))
            return duration;

        double voice = 0;
        try { voice = FfmpegHelper.ProbeAudioDurationSeconds(slide.TtsAudioPath); }
        catch { voice = 0; }
        // The voice track can only shorten the span: captions never outlast their slide.
        return voice > 0 ? Math.Min(voice, duration) : duration;
    }

    private static List<List<string>> BuildChunks(string? text, IReadOnlyList<string> keepPhrases, int wrap, int maxLines, int maxChunk)
    {
        var chunks = new List<List<string>>();
        if (string.IsNullOrWhiteSpace(text))
            return chunks;

        string joined = text.Trim();
        foreach (var phrase in keepPhrases)
        {
            int at = joined.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                joined = joined.Substring(0, at) + joined.Substring(at, phrase.Length).Replace(' ', KeepJoiner) + joined.Substring(at + phrase.Length);
                at = joined.IndexOf(phrase, at + phrase.Length, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Split on ordinary whitespace only: the no-break joiner of kept phrases counts as
        // whitespace for string.Split(null).
        var words = joined.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var current = new List<string>();
        foreach (var word in words)
        {
            var candidate = new List<string>(current) { word };
            // A word fits when the joined chunk stays within maxChunk and wraps into at most
            // maxLines lines. A word that does not fit even on its own still starts its own chunk,
            // because current is empty.
            bool fits = string.Join(" ", candidate).Length <= maxChunk && Wrap(candidate, wrap).Count <= maxLines;
            if (!fits && current.Count > 0)
            {
                chunks.Add(Wrap(current, wrap));
                current = new List<string> { word };
            }
            else
            {
                current = candidate;
            }

            // A sentence end closes the chunk right after the word, even when the chunk is short.
            if (EndsSentence(word))
            {
                chunks.Add(Wrap(current, wrap));
                current = new List<string>();
            }
        }

        if (current.Count > 0)
            chunks.Add(Wrap(current, wrap));
        return chunks;
    }

    private static List<string> Wrap(IReadOnlyList<string> words, int wrap)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var word in words)
        {
            // With wrap 10, "hello" then "world" needs 5+1+5 = 11, so "world" starts a new line; a
            // word longer than wrap gets a line of its own.
            if (line.Length > 0 && line.Length + 1 + word.Length > wrap)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    private static bool EndsSentence(string word)
    {
        // Closing quotes and brackets are stripped first, so a word such as (yes!) still ends a
        // sentence.
        string trimmed = word.TrimEnd('"', '\'', ')', '\u201D', '\u2019');
        return trimmed.EndsWith('.') || trimmed.EndsWith('!') || trimmed.EndsWith('?') || trimmed.EndsWith('\u2026');
    }

    /// <summary>
    /// Only entries containing a space are kept, since a single word is never split anyway.
    /// Duplicates are removed ignoring case, and the longest entries come first, so a shorter
    /// phrase inside a longer one cannot match once the longer phrase's spaces are joined.
    /// </summary>
    private static IReadOnlyList<string> ParseKeepWords(string? csv)
        => (csv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Contains(' '))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.Length)
            .ToList();

    private static string ResolveSrtPath(RenderJob job)
    {
        string? outputPath = job.OutputSettings?.OutputPath;
        if (!string.IsNullOrWhiteSpace(outputPath))
            return Path.ChangeExtension(outputPath, ".srt");

        // Without an output path, the file goes to a per-job name under the temp folder, using the
        // job id in its N format.
        return Path.Combine(Path.GetTempPath(), "RalmeDor", "Captions", $"captions_{job.JobId:N}.srt");
    }

    private static string ToSrt(IReadOnlyList<SubtitleCue> cues)
    {
        var sb = new StringBuilder();
        foreach (var cue in cues)
        {
            sb.Append(cue.Index.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(FormatTime(cue.Start)).Append(" --> ").Append(FormatTime(cue.End)).Append('\n');
            foreach (var line in cue.Lines)
                sb.Append(line).Append('\n');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hours come from TotalHours, so spans over a day do not wrap, and the comma before the
    /// milliseconds follows the SRT time format.
    /// </summary>
    private static string FormatTime(TimeSpan t)
        => string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}", (int)t.TotalHours, t.Minutes, t.Seconds, t.Milliseconds);
}
