using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Remembers which variant the creator picked in Beat Lab, its preview and the source windows it
/// was cut from, so later passes (auto-FX handoff, carrier lock, render review) use that look.
/// </summary>
internal static class BeatLabVariantSourceRecipeStore
{
    public static void LockSelectedVariantRecipe(BeatMusicCardData data, string variantName, string? previewPath)
    {
        if (data is null)
        {
            return;
        }

        var variant = BeatMusicVariantStrategy.Normalize(variantName);
        // Windows come from the picked variant's own preview first, then from the active remix
        // candidate; each is copied so later rerolls cannot change the locked recipe.
        var windows = data.VariantPreviewStates?
            .FirstOrDefault(x => string.Equals(x.Name, variant, StringComparison.OrdinalIgnoreCase))?
            .SourceWindows;
        if (windows is null || windows.Count == 0)
        {
            windows = data.ActiveRemixCandidate?.SourceWindows;
        }

        data.BeatLabSelectedVariantRecipe = variant;
        data.BeatLabSelectedVariantPreviewPath = previewPath ?? string.Empty;
        data.BeatLabSelectedVariantSourceWindows = (windows ?? new List<BeatMusicCandidateSourceWindow>())
            .Select(Copy)
            .ToList();
        Serilog.Log.Information(
            "[BEAT_LAB_VARIANT_RECIPE_LOCKED] Variant={Variant} Preview={Preview} Windows={Windows}",
            variant,
            System.IO.Path.GetFileName(previewPath ?? string.Empty),
            data.BeatLabSelectedVariantSourceWindows.Count);
    }

    private static BeatMusicCandidateSourceWindow Copy(BeatMusicCandidateSourceWindow x) => new()
    {
        CandidateId = x.CandidateId,
        SlotLabel = x.SlotLabel,
        Role = x.Role,
        Kind = x.Kind,
        SourcePath = x.SourcePath,
        TimelineStartSeconds = x.TimelineStartSeconds,
        TimelineEndSeconds = x.TimelineEndSeconds,
        SourceStartSeconds = x.SourceStartSeconds,
        SourceEndSeconds = x.SourceEndSeconds,
        Score = x.Score,
        LoopRisk = x.LoopRisk,
        AnchorX = x.AnchorX,
        AnchorY = x.AnchorY,
        FlashRisk = x.FlashRisk,
        Reason = x.Reason,
        SemanticKey = x.SemanticKey,
        SemanticBundle = x.SemanticBundle,
        SemanticImpactScore = x.SemanticImpactScore,
        SemanticActionScore = x.SemanticActionScore,
        SemanticSubjectScore = x.SemanticSubjectScore,
        SemanticBoringScore = x.SemanticBoringScore,
        SemanticConfidence = x.SemanticConfidence,
        SemanticModelBacked = x.SemanticModelBacked
    };
}
