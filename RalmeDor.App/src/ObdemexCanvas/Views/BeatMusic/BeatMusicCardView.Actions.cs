/*
 * Handles the fix deck, remix deck and variant choice buttons of a beat-music card. Each handler
 * reads its action from the clicked button's CommandParameter and does nothing when that string is
 * blank. It then applies the action through Model, writes a manifest or registers the card, and
 * refreshes the preview. Fix deck and variant choice end by rebuilding the variant preview
 * overlay. Remix renders one variant preview and plays it in RemixDeckMedia. Fix and remix
 * failures are caught, shown in a toast and logged.
 */
using System;
using Microsoft.Win32;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.App.UI;
using RalmeDor.App.RenderEngineV2;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

public partial class BeatMusicCardView
{
    private async void DeferButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Marking the event handled stops the routed click from bubbling to parent elements.
        e.Handled = true;
        var action = (sender as System.Windows.Controls.Button)?.CommandParameter as string;

        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        try
        {
            // "Favorite" matches case-insensitively and is handled apart from the other actions:
            // it skips analysis and the overlay rebuild, then returns early.
            if (string.Equals(action, "Favorite", StringComparison.OrdinalIgnoreCase))
            {
                Model.SaveSelectedPreviewAsFavorite();
                // The favorite manifest is written only when the data context is card data and a
                // selected fix preview path exists; otherwise only the save and the toast happen.
                if (DataContext is RalmeDor.Core.Obdemex.Models.ObdemexCardData fixCard &&
                    Model.TryGetSelectedBeatFixPreviewPath(out var selectedFixTile))
                {
                    RalmeDor.App.Features.BeatMusic.BeatMusicFixDeckManifestWriter.Write(
                        fixCard.Id,
                        Model.Data,
                        selectedFixTile,
                        "FavoriteSaved");
                }

                UiFeedback.Toast("Favorite saved");
                return;
            }

            // Analysis runs before the action mutates Model.Data, so the manifest written next
            // records the updated data and its LastPreviewPath.
            EnsureAnalysis();
            Model.ApplyFixDeckAction(action);

            if (DataContext is RalmeDor.Core.Obdemex.Models.ObdemexCardData refreshedCard)
            {
                RalmeDor.App.Features.BeatMusic.BeatMusicFixDeckManifestWriter.Write(
                    refreshedCard.Id,
                    Model.Data,
                    Model.Data.LastPreviewPath,
                    action);
                RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Register(refreshedCard);
            }

            // This exact, case-sensitive comparison only picks the toast text; the action itself
            // was already applied.
            UiFeedback.Toast(action == "Make 4 new" ? "Building 4 genuinely new variations..." : $"{action}: building fresh choices...");
            await StartVariantPreviewOverlayAsync();
        }
        catch (Exception ex)
        {
            UiFeedback.Toast("Beat Fix Deck could not apply this fix. Check the log.");
            Log.Error(ex, "[BEAT_FIX_DECK_ACTION_FAIL] Action={Action}", action);
        }
    }

    private async void RemixDeckButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        var action = (sender as System.Windows.Controls.Button)?.CommandParameter as string;
        if (string.IsNullOrWhiteSpace(action)) return;
        // Remix needs the card object itself because the render call takes it.
        if (DataContext is not RalmeDor.Core.Obdemex.Models.ObdemexCardData card)
        {
            UiFeedback.Toast("Remix could not start.");
            return;
        }
        try
        {
            EnsureAnalysis();
            // Busy is set before any work, and the finally block clears it on success and on
            // failure.
            SetRemixDeckBusy(true);
            UiFeedback.Toast($"{action}: remixing this preview...");
            Model.ApplyRemixDeckAction(action);
            RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Register(card);
            // With no selected variant, "Variant C" is rendered and then recorded as the
            // selection.
            string variant = string.IsNullOrWhiteSpace(Model.Data.SelectedVariant) ? "Variant C" : Model.Data.SelectedVariant!;
            var renderedPath = await AppRenderEngineConnector.Instance.RenderBeatMusicVariantPreviewAsync(
                card,
                variant,
                width: 360,
                height: 640);
            Model.SelectVariantFromPreview(variant, renderedPath);
            AssignRemixDeckSource(renderedPath);
            LoadLivePreview(renderedPath, autoPlay: false);
            // LoadLivePreview is called without autoplay, so only RemixDeckMedia plays, rewound to
            // the start whatever its earlier position was.
            RemixDeckMedia.Position = TimeSpan.Zero;
            RemixDeckMedia.Play();
            StartBeatLabTargetOverlayTimer();
            Log.Information("[BEAT_REMIX_DECK_ACTION_READY] Card={CardId} Action={Action} Variant={Variant} Preview={Preview}",
                card.Id, action, variant, renderedPath);
        }
        catch (Exception ex)
        {
            UiFeedback.Toast("Remix failed. Check the log.");
            Log.Error(ex, "[BEAT_REMIX_DECK_ACTION_FAIL] Action={Action}", action);
        }
        finally
        {
            SetRemixDeckBusy(false);
        }
    }

    private async void VariantChoiceButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        e.Handled = true;
        var variantAction = (sender as System.Windows.Controls.Button)?.CommandParameter as string;

        if (string.IsNullOrWhiteSpace(variantAction) ||
            DataContext is not RalmeDor.Core.Obdemex.Models.ObdemexCardData card)
        {
            return;
        }

        // The running deck build is cancelled before the action changes the selection. The
        // manifest then stores the new fingerprint, selection and tiles before the overlay
        // rebuilds.
        CancelVariantPreviewDeckBuild();
        Model.ApplyVariantDeckAction(variantAction);
        RalmeDor.App.Features.BeatMusic.BeatMusicVariantPreviewCacheManager.WriteManifest(
            card.Id,
            Model.BuildSharedVariantFingerprint(),
            Model.Data.SelectedVariant,
            Model.VariantPreviewTiles);
        UiFeedback.Toast(ResolveVariantDeckActionToast(variantAction));
        await StartVariantPreviewOverlayAsync();
    }
}
