/*
 * Prepares beat analysis for the bound card's music and applies it to the view model, which the
 * Model property binds on first use. It also handles the short-render click, moves the target
 * overlay to the media position on each tick, and shows a notice when a new mix replaces the
 * current build.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView : UserControl
{
    private static readonly string[] PreviewVariantNames = { "Variant A", "Variant B", "Variant C", "Variant D" };

    private void OnRenderShortClick(object sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled so parent elements do not also react to it.
        e.Handled = true;
        StartBeatRenderRequest();
    }

    private void EnsureAnalysis()
    {
        if (DataContext is ObdemexCardData card)
        {
            Model.EnsureSilentAnalysisIfNeeded(card.Id);
        }

        if (Model.Data.IsAnalyzed)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.Data.MusicAudioPath))
        {
            throw new InvalidOperationException("Choose clip sound, add music, or continue effects-only first.");
        }

        // Asks the shared resolver for evidence without forcing a refresh; when it yields no audio
        // data, the beat analyzer reads the file directly.
        var mediaEvidence = Features.MediaEvidence.SharedMediaEvidenceResolver.Shared.AnalyzeMedia(
            Model.Data.MusicAudioPath,
            0,
            null,
            forceRefresh: false);

        // The fallback length is the audio duration when above 0.1 s, otherwise the target short
        // duration; for example, 0 s of audio with a 30 s target analyzes 30 s.
        var analysis = mediaEvidence.Audio is not null
            ? Features.MediaEvidence.MediaEvidenceAudioAnalyzerBridge.ToBeatMusicAnalysis(mediaEvidence.Audio)
            : BeatMusicBeatAnalyzer.Analyze(
                Model.Data.MusicAudioPath,
                Model.Data.AudioDurationSeconds > 0.1 ? Model.Data.AudioDurationSeconds : Model.Data.TargetShortDurationSeconds);
        Model.ApplyAnalysis(analysis);
        UiFeedback.Toast(Model.Data.IsSilentMovementMode ? "Movement timing prepared" : "Beat analyzed and best moment selected");
    }

    private BeatMusicCardViewModel Model
    {
        get
        {
            if (_model is null)
            {
                BindCard();
            }

            // If BindCard still leaves no model, access throws instead of returning null.
            return _model ?? throw new InvalidOperationException("Beat Card is not bound to a card yet.");
        }
    }

    private void OnBeatLabTargetOverlayTick(object? sender, EventArgs e)
    {
        // Without a media element, the overlay time falls back to 0 seconds.
        UpdateBeatLabTargetOverlayTime(RemixDeckMedia?.Position.TotalSeconds ?? 0);
    }

    private void ShowReplacingMixBuild()
    {
        Model.Data.LastBeatLabHeroEffectSummary = "Latest mix request is replacing the current build.";
        UiFeedback.Toast("Replacing current mix build…");
    }
}
