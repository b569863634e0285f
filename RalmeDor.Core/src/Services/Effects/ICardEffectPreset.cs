/*
 * Contract for card effect presets, each tied to one CardEffectType and applied in place.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Services.Effects;

public interface ICardEffectPreset
{
     CardEffectType EffectType { get; }
     void Apply(ObdemexCardData card);
     Task ApplyAsync(ObdemexCardData card) { Apply(card); return Task.CompletedTask; }
}
