namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

using System;

/// <summary>Type definition for BeatMusicFavoriteVariant.</summary>
public sealed record BeatMusicFavoriteVariant(
    string FavoriteId,
    string VariantName,
    string PreviewPath,
    DateTime SavedAtUtc,
    int VariationGeneration,
    int SceneRerollSeed,
    int EffectRerollSeed,
    int RhythmRerollSeed,
    string VariationIntent,
    string Label
);
