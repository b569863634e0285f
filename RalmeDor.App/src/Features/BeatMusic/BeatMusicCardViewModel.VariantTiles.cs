/*
 * Keeps the variant preview tiles' selection flags matched to the card's selected variant and
 * raises property-change notifications so bound views re-read the variant-preview properties.
 * Refreshing falls back to initialization when no tiles exist yet.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic
{
    public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
    {
        private static readonly Serilog.ILogger RuntimeLog = Serilog.Log.ForContext<BeatMusicCardViewModel>();
        private static readonly Serilog.ILogger SourceIdentityLog = Serilog.Log.ForContext<BeatMusicCardViewModel>();

        /// <summary>
        /// Init-only row whose defaults are a "Beat Punch" chip with value 0, "Mid" strength,
        /// "User" origin and empty placement and target ids.
        /// </summary>
        private sealed class BeatLabControlRow
        {
            public BeatMusicEffectChip Chip { get; init; } = new BeatMusicEffectChip("Beat Punch", 0);
            public bool IsVariantAutoFx { get; init; }
            public string PlacementId { get; init; } = string.Empty;
            public string TargetId { get; init; } = string.Empty;
            public string StrengthLabel { get; init; } = "Mid";
            public string OriginLabel { get; init; } = "User";
            public double TargetX { get; init; }
            public double TargetY { get; init; }
        }

        private void RefreshVariantPreviewTiles()
        {
            // With no tiles, initialization runs instead and the method returns without raising
            // the three notifications below.
            if (VariantPreviewTiles.Count == 0)
            {
                InitializeVariantPreviewState();
                return;
            }

            foreach (var tile in VariantPreviewTiles)
            {
                // Ordinal comparison is case-sensitive, so a tile named "Drop" is not selected
                // when the selected variant is "drop".
                tile.IsSelected = string.Equals(tile.Name, Data.SelectedVariant, StringComparison.Ordinal);
            }

            // The collection instance is unchanged, so this notification makes bindings re-read
            // the tiles after their flags change.
            OnPropertyChanged(nameof(VariantPreviewTiles));
            OnPropertyChanged(nameof(VariantOverlayStatusText));
            OnPropertyChanged(nameof(VariantPreviewActionText));
        }

        /// <summary>
        /// Raises the full set of variant-preview notifications, covering overlay, build, cache,
        /// button and inspect state along with the tiles.
        /// </summary>
        private void NotifyVariantPreviewStateChanged()
        {
            OnPropertyChanged(nameof(VariantPreviewTiles));
            OnPropertyChanged(nameof(IsVariantOverlayVisible));
            OnPropertyChanged(nameof(IsBuildingVariantPreviews));
            OnPropertyChanged(nameof(VariantOverlayStatusText));
            OnPropertyChanged(nameof(VariantPreviewActionText));
            OnPropertyChanged(nameof(ReadyVariantPreviewCount));
            OnPropertyChanged(nameof(HasCompleteVariantPreviewCache));
            OnPropertyChanged(nameof(VariantPreviewButtonText));
            OnPropertyChanged(nameof(CanBuildVariantPreviews));
            OnPropertyChanged(nameof(IsVariantInspectMode));
            OnPropertyChanged(nameof(InspectedVariantName));
            OnPropertyChanged(nameof(InspectedVariantTitle));
        }
    }
}
