using System.IO;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Writes the beat brain's current decision (active remix candidate, planned slots, ranker status
/// and recent feedback) beside the card's previews, and stores its path as the ranker proof.
/// </summary>
internal static class BeatMusicBrainManifestWriter
{
    /// <summary>
    /// Any failure is logged and returns an empty string, and BeatRankerProofPath is left as it
    /// was.
    /// </summary>
    public static string Write(Guid cardId, BeatMusicCardData data)
    {
        try
        {
            // These run before the payload reads the slots, feedback and active candidate.
            data.EnsureBeatBrainDefaults();
            data.EnsureBeatRankerDefaults();
            var folder = BeatMusicVariantPreviewCacheLifecycle.ResolveCardPreviewFolder(cardId);
            Directory.CreateDirectory(folder);
            // The file name is fixed, so each write replaces the card's previous manifest.
            var path = Path.Combine(folder, "beat_brain_manifest.json");
            var candidate = data.ActiveRemixCandidate;
            // JSON keys are the anonymous member names in PascalCase, so renaming a member here
            // renames the key readers see.
            var payload = new
            {
                Schema = "RalmeDor.BeatMusic.BrainManifest",
                Version = 1,
                CardId = cardId,
                UpdatedAtUtc = DateTime.UtcNow,
                data.SelectedVariant,
                data.VariationIntent,
                data.VariationGeneration,
                data.BeatBrainStatus,
                data.BeatRankerStatus,
                data.LastEvidenceSummary,
                ActiveCandidate = candidate is null ? null : new
                {
                    candidate.CandidateId,
                    candidate.Summary,
                    candidate.EffectIds,
                    Windows = candidate.SourceWindows.Select(w => new
                    {
                        w.SlotLabel,
                        w.Role,
                        w.Kind,
                        w.SourcePath,
                        w.TimelineStartSeconds,
                        w.TimelineEndSeconds,
                        w.SourceStartSeconds,
                        w.SourceEndSeconds,
                        w.Score,
                        w.Reason
                    }).ToArray()
                },
                Slots = data.MediaSlots.Select(s => new
                {
                    s.Label,
                    s.Role,
                    s.Kind,
                    s.SourcePath,
                    s.StartSeconds,
                    s.EndSeconds,
                    s.SourceOffsetSeconds,
                    s.EvidenceScore,
                    s.IsWeakSpot
                }).ToArray(),
                Feedback = data.FeedbackMemory.OrderByDescending(x => x.CreatedAtUtc).Take(12).Select(f => new
                {
                    f.SignalKind,
                    f.Action,
                    f.VariantName,
                    f.CreatedAtUtc
                }).ToArray()
            };

            File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            // Set only after the file is written, so a failed write never points the proof at a
            // missing file.
            data.BeatRankerProofPath = path;
            return path;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[BEAT_BRAIN_MANIFEST_FAIL] Card={CardId}", cardId);
            return string.Empty;
        }
    }
}
