using System;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

/// <summary>
/// The live preview's Play button and the composer's choices: each option button hands its
/// option (or its quick-fix name) to the view model, and the card is registered with the changed
/// plan.
/// </summary>
public partial class BeatMusicCardView
{
    private async void OnLivePreviewPlayClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await EnsureLivePreviewPlayingAsync();
    }

    private void OnComposerChoiceClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var element = sender as FrameworkElement;
        switch (element?.DataContext)
        {
            case BeatMusicMomentOption moment: Model.SelectMoment(moment.Name); break;
            case BeatMusicLengthOption length: Model.SelectLength(length.Seconds); break;
            case BeatMusicStyleOption style: Model.SelectStyle(style.Name); break;
            case BeatMusicStrengthOption strength: Model.SelectStrength(strength.Name); break;
            case BeatMusicVariantOption variant: Model.SelectVariant(variant.Name); break;
            case BeatMusicFlowModeOption flow: Model.SelectFlowMode(flow.Key); break;
            default:
                if ((element as Button)?.CommandParameter is not string action || string.IsNullOrWhiteSpace(action)) return;
                if (action == "End on beat") Model.ToggleEndOnBeat();
                else Model.ApplyQuickFix(action);
                break;
        }

        if (DataContext is ObdemexCardData card)
        {
            GlobalCardStorage.Register(card);
        }
    }
}
