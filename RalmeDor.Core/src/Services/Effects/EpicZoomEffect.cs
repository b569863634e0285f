/*
 * Sets a card up for a slow zoom look. It writes default effect settings into the card's metadata
 * without overwriting values already there, parses the numeric ones, and builds an FFmpeg
 * filter_complex argument string stored under FFmpegArgs. A null card or any exception is logged,
 * and the method returns without throwing.
 */
using RalmeDor.Core.Obdemex.Models;
using Serilog;

namespace RalmeDor.Core.Services.Effects;

/// <summary>
/// Epic zoom with vignette, contrast, gentle saturation.
/// </summary>
public sealed class EpicZoomEffect : ICardEffectPreset
{
     public CardEffectType EffectType => CardEffectType.EpicZoomS;

     public void Apply(ObdemexCardData card)
     {
          try
          {
               if (card == null)
               {
                    Log.Warning("[EPIC_ZOOM_APPLY] Card was null. Fix: Pass valid ObdemexCardData.");
                    return;
               }

               card.Metadata["Effect"] = "EpicZoomS";
               // Existing values win; only missing keys receive the defaults.
               card.Metadata["ZoomStrength"] = card.Metadata.TryGetValue("ZoomStrength", out var zoomStrength) ? zoomStrength : "1.25";
               card.Metadata["ZoomSpeed"] = card.Metadata.TryGetValue("ZoomSpeed", out var zoomSpeed) ? zoomSpeed : "1.0";
               card.Metadata["Ease"] = card.Metadata.TryGetValue("Ease", out var ease) ? ease : "CubicInOut";
               card.Metadata["Contrast"] = card.Metadata.TryGetValue("Contrast", out var contrast) ? contrast : "1.05";
               card.Metadata["Saturation"] = card.Metadata.TryGetValue("Saturation", out var saturation) ? saturation : "1.02";
               card.Metadata["Vignette"] = card.Metadata.TryGetValue("Vignette", out var vignette) ? vignette : "PI/6";

               // Parsing uses the invariant culture, so "1.25" reads the same in every locale.
               // Unparseable text falls back to the default number, while the raw text stays in
               // metadata.
               var zoomStrengthValue = double.TryParse(card.Metadata["ZoomStrength"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedZoom) ? parsedZoom : 1.25d;
               var contrastValue = double.TryParse(card.Metadata["Contrast"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedContrast) ? parsedContrast : 1.05d;
               var saturationValue = double.TryParse(card.Metadata["Saturation"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsedSaturation) ? parsedSaturation : 1.02d;

               // A zero or negative duration becomes 5 seconds. At 30 frames per second, 5 s gives
               // 150 frames and 2.01 s rounds up to 61.
               var durationSeconds = card.DurationSeconds > 0 ? card.DurationSeconds : 5d;
               var frameCount = (int)Math.Ceiling(durationSeconds * 30d);
               // The zoom expression adds (strength − 1) × 0.0015 × t to the previous zoom, for
               // example 0.000375 × t at strength 1.25. Numbers are formatted invariantly, and the
               // vignette text is inserted exactly as stored.
               var filterComplex = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"-filter_complex \"[0:v]zoompan=z='zoom+({zoomStrengthValue}-1)*0.0015*t':d={frameCount}:s=1920x1080,eq=contrast={contrastValue}:saturation={saturationValue},vignette=angle={card.Metadata["Vignette"]}[vfx]\" -map \"[vfx]\"");
               card.Metadata["FFmpegArgs"] = filterComplex;

               Log.Information("[EPIC_ZOOM_APPLY_OK] Card={CardId} | Zoom={ZoomStrength} | Duration={Duration}s | Args={Args}",
                    card.Id, zoomStrengthValue, durationSeconds, filterComplex);
          }
          catch (Exception ex)
          {
               // Errors stay inside Apply; the card Id is read null-safely because card may be the
               // cause.
               Log.Error(ex, "[EPIC_ZOOM_APPLY_FAIL] Card={CardId}. Fix: Verify Metadata dictionary and card instance.", card?.Id);
          }
     }
}
