/*
 * Records creator feedback on a beat-music card, such as saving a favorite, asking for a fix or
 * choosing a remix for final render, as scored entries in the card's FeedbackMemory. Each entry
 * captures the active remix candidate's source windows and the card's effect chips at that moment.
 * All three public recorders go through AddEntry. AddEntry fills in card defaults, stamps the
 * entry and appends it, then keeps only the newest entries in chronological order and rebuilds the
 * ranker status. Errors raised inside AddEntry are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal static class BeatMusicFeedbackMemory
{
    /// <summary>
    /// Upper limit on stored feedback entries; older ones are dropped first.
    /// </summary>
    private const int MaxEntries = 36;
    /// <summary>
    /// Upper limit on effect chips copied into each entry.
    /// </summary>
    private const int MaxEffectMemoryForRenderSelection = 256;
    public static void RecordFavorite(BeatMusicCardData? data, string? previewPath, string? label)
    {
        // Without a card there is nowhere to store the signal, so nothing is recorded.
        if (data is null)
        {
            return;
        }

        AddEntry(data, new BeatMusicFeedbackMemoryEntry
        {
            SignalKind = "Favorite",
            SignalScore = 1d,
            Action = "SaveFavorite",
            PreviewPath = previewPath ?? string.Empty,
            Summary = string.IsNullOrWhiteSpace(label) ? "Saved favorite preview." : label.Trim()
        });
    }

    public static void RecordFixRequest(BeatMusicCardData? data, string? action)
    {
        // A fix request with a blank action carries no information and is ignored.
        if (data is null || string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        AddEntry(data, new BeatMusicFeedbackMemoryEntry
        {
            SignalKind = "FixRequested",
            SignalScore = -0.55d,
            Action = action.Trim(),
            PreviewPath = data.LastPreviewPath ?? string.Empty,
            Summary = "Creator requested: " + action.Trim()
        });
    }

    public static void RecordSelectedForRender(BeatMusicCardData? data)
    {
        if (data is null)
        {
            return;
        }

        AddEntry(data, new BeatMusicFeedbackMemoryEntry
        {
            SignalKind = "UseForRender",
            SignalScore = 0.72d,
            Action = "UseForRender",
            PreviewPath = data.LastPreviewPath ?? string.Empty,
            Summary = "Creator selected this remix for final render."
        });
    }

    private static void AddEntry(BeatMusicCardData data, BeatMusicFeedbackMemoryEntry entry)
    {
        try
        {
            // Defaults are ensured before any card state is read, so the candidate and memory
            // fields below are initialised.
            data.EnsureBeatRankerDefaults();
            data.EnsureBeatBrainDefaults();
            data.EnsureFixDeckDefaults();

            var active = data.ActiveRemixCandidate;
            // This timestamp is the only key used to trim and order the memory below.
            entry.CreatedAtUtc = DateTime.UtcNow;
            entry.VariantName = data.SelectedVariant ?? string.Empty;
            entry.Intent = data.VariationIntent ?? string.Empty;
            entry.Generation = data.VariationGeneration;
            entry.CandidateId = active?.CandidateId ?? string.Empty;
            entry.Windows = BuildWindowMemory(active).ToList();
            entry.Effects = BuildEffectMemory(data).ToList();

            data.FeedbackMemory.Add(entry);
            // With 36 stored entries plus the new one (37), the list is sorted newest first, the
            // oldest is cut by Take(36), and the rest is re-sorted oldest first.
            data.FeedbackMemory = data.FeedbackMemory
                .OrderByDescending(x => x.CreatedAtUtc)
                .Take(MaxEntries)
                .OrderBy(x => x.CreatedAtUtc)
                .ToList();
            // Status is rebuilt after the trimmed list is in place, so it reflects the stored
            // memory.
            data.LastRankerUpdatedAtUtc = DateTime.UtcNow;
            data.BeatRankerStatus = BeatMusicLocalRanker.BuildStatus(data);

            Log.Information(
                "[BEAT_FEEDBACK_MEMORY_OK] Signal={Signal} Action={Action} Variant={Variant} Windows={Windows} Effects={Effects} Total={Total}",
                entry.SignalKind,
                entry.Action,
                entry.VariantName,
                entry.Windows.Count,
                entry.Effects.Count,
                data.FeedbackMemory.Count);
        }
        catch (Exception ex)
        {
            // Errors are only logged. If the failure comes after the append above, the entry stays
            // in memory.
            Log.Warning(ex, "[BEAT_FEEDBACK_MEMORY_FAIL] Action={Action}", entry.Action);
        }
    }

    private static IEnumerable<BeatMusicRankerMemoryWindow> BuildWindowMemory(BeatMusicActiveRemixCandidate? active)
    {
        // No active candidate or no source windows yields an empty window list.
        if (active?.SourceWindows is null)
        {
            yield break;
        }

        // At most 24 windows are kept, with times and scores rounded to three decimals.
        foreach (var window in active.SourceWindows.Take(24))
        {
            yield return new BeatMusicRankerMemoryWindow
            {
                SourcePath = window.SourcePath ?? string.Empty,
                Kind = window.Kind,
                Role = window.Role,
                SemanticKey = window.SemanticKey,
                SemanticBundle = window.SemanticBundle,
                SourceStartSeconds = Math.Round(window.SourceStartSeconds, 3),
                SourceEndSeconds = Math.Round(window.SourceEndSeconds, 3),
                Score = Math.Round(window.Score, 3),
                LoopRisk = Math.Round(window.LoopRisk, 3),
                FlashRisk = Math.Round(window.FlashRisk, 3),
                SemanticImpactScore = Math.Round(window.SemanticImpactScore, 3),
                SemanticActionScore = Math.Round(window.SemanticActionScore, 3),
                SemanticSubjectScore = Math.Round(window.SemanticSubjectScore, 3)
            };
        }
    }

    private static IEnumerable<BeatMusicRankerMemoryEffect> BuildEffectMemory(BeatMusicCardData data)
    {
        // A null chip list yields nothing. The family falls back to the chip name when the fit
        // family is blank.
        foreach (var effect in (data.EffectChips ?? new List<BeatMusicEffectChip>()).Take(MaxEffectMemoryForRenderSelection))
        {
            yield return new BeatMusicRankerMemoryEffect
            {
                Name = effect.Name,
                EffectId = effect.EffectId,
                Family = string.IsNullOrWhiteSpace(effect.EffectFitFamily) ? effect.Name : effect.EffectFitFamily,
                Role = effect.MatchedRole,
                TimeSeconds = Math.Round(effect.TimeSeconds, 3),
                FitScore = Math.Round(effect.EffectFitScore, 3),
                Intensity = Math.Round(effect.Intensity, 3)
            };
        }
    }

    /// <summary>
    /// Returns the absolute form of the path. A blank path gives an empty string, and if
    /// GetFullPath throws, the trimmed input is returned instead.
    /// </summary>
    public static string ShortSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }
}
