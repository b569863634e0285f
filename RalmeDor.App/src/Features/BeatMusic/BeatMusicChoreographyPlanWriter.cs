/*
 * Writes a readable JSON snapshot of a beat choreography plan for later inspection. Write picks a
 * folder for the variant and source under the configured logs folder. It projects the card
 * selections, the plan summary and the top-ranked raw moves and chosen moments into anonymous
 * objects, then overwrites beat_choreography_plan.json. Any failure, including folder creation, is
 * logged at debug level and never reaches the caller.
 */
using System.IO;
using System.Text.Json;
using Serilog;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicChoreographyPlanWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicChoreographyPlanWriter));

    public static void Write(BeatMusicCardData data, string sourcePath, double durationSeconds, BeatMusicChoreographyPlan plan)
    {
        try
        {
            var folder = ResolveFolder(data.SelectedVariant, sourcePath, durationSeconds);
            var path = Path.Combine(folder, "beat_choreography_plan.json");

            var proof = new
            {
                variant = data.SelectedVariant,
                style = data.SelectedStyle,
                strength = data.SelectedStrength,
                durationSeconds,
                sourceFileName = Path.GetFileName(sourcePath ?? string.Empty),
                plan.Summary,
                plan.Fit,
                strongestMusicTimes = plan.StrongMusicTimes.Take(80).ToArray(),
                rawMoves = plan.RawMoves.OrderByDescending(x => x.Confidence * 0.6 + x.Strength * 0.4).Take(30).Select(ToMoveProof).ToArray(),
                chosenMoments = plan.Moments.OrderByDescending(x => x.Score).Take(30).Select(ToChoreoProof).ToArray()
            };

            // A rerun with the same variant, source name and duration replaces the earlier file.
            File.WriteAllText(path, JsonSerializer.Serialize(proof, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[BEAT_CHOREOGRAPHY_PLAN_WRITE_FAIL] Variant={Variant}", data.SelectedVariant);
        }
    }

    private static object ToMoveProof(BeatMusicDanceMoment x) => new
    {
        x.TimeSeconds,
        Kind = x.Kind.ToString(),
        x.DisplayKind,
        x.Strength,
        x.Confidence,
        x.TargetRegion,
        x.DirectionX,
        x.VerticalImpulse,
        x.RhythmScore,
        x.UpperMotion,
        x.CenterMotion,
        x.CoreMotion,
        x.LowerMotion,
        x.FeetMotion,
        x.Reason
    };

    /// <summary>
    /// Enums become strings so the JSON shows names rather than numbers.
    /// </summary>
    private static object ToChoreoProof(BeatMusicChoreographyMoment x) => new
    {
        x.MoveTimeSeconds,
        x.PlannedTimeSeconds,
        x.NearestBeatSeconds,
        x.BeatDistanceSeconds,
        Kind = x.Move.Kind.ToString(),
        DisplayKind = x.Move.DisplayKind,
        TargetRegion = x.TargetRegion.ToString(),
        x.ShouldSnapToBeat,
        x.IsMusicPeak,
        x.VisualStrength,
        x.MusicStrength,
        x.SyncConfidence,
        x.Score,
        x.Reason
    };

    private static string ResolveFolder(string? variant, string sourcePath, double durationSeconds)
    {
        // Uses a logs folder beside the application when no settings are loaded or the setting is
        // blank.
        var root = SettingsService.Current?.LogsFolder;
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(AppContext.BaseDirectory, "logs");

        var safeVariant = Safe(variant ?? "Variant");
        var safeSource = Safe(Path.GetFileNameWithoutExtension(sourcePath ?? "source"));
        // Source "song" at 12.5 seconds lands in song_12.500.
        var full = Path.Combine(root, "beat-choreography", safeVariant, $"{safeSource}_{durationSeconds:0.000}");
        Directory.CreateDirectory(full);
        return full;
    }

    private static string Safe(string value)
    {
        // Characters other than letters and digits become underscores and underscores at the ends
        // are trimmed, so "my song!" gives "my_song"; an empty result becomes "beat".
        var safe = new string(value.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "beat" : safe;
    }
}
