using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RalmeDor.App.Integrations.Transcription
{
    /// <summary>
    /// Reads Whisper word timing for a narration audio file from the JSON sidecar Whisper writes
    /// next to it ("voice.whisper.json", "voice.words.json", "voice.transcript.json" or
    /// "voice.wav.whisper.json"): a "segments" array whose items hold "start", "end", "text" and
    /// a "words" array of "word" (or "text"), "start", "end" and "probability". No sidecar, or
    /// one without timing, gives null, and the caller falls back to its own timing.
    /// </summary>
    public sealed class WhisperTranscriptionBridge
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<WhisperTranscriptionBridge>();

        public async Task<WhisperTranscriptionResult?> TryGetTimingAsync(string audioPath, string expectedText, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
                return null;

            foreach (var sidecar in EnumerateSidecars(audioPath))
            {
                ct.ThrowIfCancellationRequested();
                if (!File.Exists(sidecar)) continue;

                try
                {
                    await using var stream = File.OpenRead(sidecar);
                    using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                    var result = Parse(document.RootElement);
                    if (result.Words.Count == 0 && result.Segments.Count == 0) continue;

                    result.SourceSummary = "Whisper sidecar " + Path.GetFileName(sidecar);
                    Log.Information("[WHISPER_SIDECAR_READ] Audio={Audio} Sidecar={Sidecar} Segments={Segments} Words={Words} ExpectedChars={Chars}",
                        audioPath, sidecar, result.Segments.Count, result.Words.Count, expectedText?.Length ?? 0);
                    return result;
                }
                catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException or FormatException)
                {
                    Log.Warning(ex, "[WHISPER_SIDECAR_UNREADABLE] Sidecar={Sidecar}", sidecar);
                }
            }

            return null;
        }

        private static IEnumerable<string> EnumerateSidecars(string audioPath)
        {
            var directory = Path.GetDirectoryName(audioPath) ?? string.Empty;
            var stem = Path.Combine(directory, Path.GetFileNameWithoutExtension(audioPath));
            yield return stem + ".whisper.json";
            yield return stem + ".words.json";
            yield return stem + ".transcript.json";
            yield return audioPath + ".whisper.json";
            yield return audioPath + ".words.json";
        }

        private static WhisperTranscriptionResult Parse(JsonElement root)
        {
            var result = new WhisperTranscriptionResult();
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("segments", out var segments) && segments.ValueKind == JsonValueKind.Array)
            {
                foreach (var segment in segments.EnumerateArray())
                {
                    result.Segments.Add(new WhisperTranscriptionSegment
                    {
                        StartSeconds = ReadDouble(segment, "start"),
                        EndSeconds = ReadDouble(segment, "end"),
                        Text = ReadString(segment, "text").Trim()
                    });
                    if (segment.TryGetProperty("words", out var words) && words.ValueKind == JsonValueKind.Array)
                        AddWords(result.Words, words);
                }
            }

            // A words-only sidecar holds the word list at the top level.
            if (result.Words.Count == 0 && root.ValueKind == JsonValueKind.Object && root.TryGetProperty("words", out var topWords) && topWords.ValueKind == JsonValueKind.Array)
                AddWords(result.Words, topWords);
            else if (result.Words.Count == 0 && root.ValueKind == JsonValueKind.Array)
                AddWords(result.Words, root);

            return result;
        }

        private static void AddWords(List<WhisperTranscriptionWord> target, JsonElement words)
        {
            foreach (var word in words.EnumerateArray())
            {
                if (word.ValueKind != JsonValueKind.Object) continue;
                var text = ReadString(word, "word");
                if (string.IsNullOrEmpty(text)) text = ReadString(word, "text");
                var entry = new WhisperTranscriptionWord
                {
                    StartSeconds = ReadDouble(word, "start"),
                    EndSeconds = ReadDouble(word, "end"),
                    Text = text.Trim()
                };
                if (word.TryGetProperty("probability", out var p) && p.ValueKind == JsonValueKind.Number)
                    entry.Confidence = p.GetDouble();
                target.Add(entry);
            }
        }

        private static double ReadDouble(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0d;

        private static string ReadString(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    }
}
