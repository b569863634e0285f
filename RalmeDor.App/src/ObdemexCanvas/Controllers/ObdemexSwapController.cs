using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.ObdemexCanvas.Views;
using ILog = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas.Controllers
{
    /// <summary>
    /// Swap mode of a card: the stage shows one thumbnail per slide, and picking a thumbnail
    /// exchanges that slide with the one currently shown, which then becomes the current slide.
    /// The thumbnail of the current slide is highlighted.
    /// </summary>
    public sealed class ObdemexSwapController
    {
        private static readonly ILog _log =
            Serilog.Log.ForContext("Component", nameof(ObdemexSwapController));

        private static readonly Color HighlightColor = Color.FromArgb(255, 0, 255, 128);
        private static readonly Color NormalColor = Color.FromArgb(180, 0, 255, 128);

        private readonly ObdemexCardView _card;

        public ObdemexSwapController(ObdemexCardView card)
        {
            _card = card ?? throw new ArgumentNullException(nameof(card));
        }

        private bool IsActive { get; set; }

        public void EnterSwapMode()
        {
            IsActive = true;
            _log.Debug("[SWAP_CONTROLLER_ENTER] Card={CardId}", _card.Data?.Id);
        }

        public void ExitSwapMode()
        {
            IsActive = false;
            _log.Debug("[SWAP_CONTROLLER_EXIT] Card={CardId}", _card.Data?.Id);
        }

        /// <summary>
        /// Swaps the picked slide with the current one. Picking the current slide, an index out of
        /// range or a pick outside swap mode changes nothing.
        /// </summary>
        public void SelectSlide(int index)
        {
            var data = _card.Data;
            var slides = data?.Slides;
            if (!IsActive || slides == null || index < 0 || index >= slides.Count)
                return;

            int current = data.CurrentSlideIndex;
            if (current == index || current < 0 || current >= slides.Count)
                return;

            (slides[current], slides[index]) = (slides[index], slides[current]);
            data.CurrentSlideIndex = index;
            _log.Information("[SWAP_SLIDES] Card={CardId} From={From} To={To}", data.Id, current, index);

            // The thumbnails follow the new order; the highlight goes to the moved slide.
            _card.CardStage?.BuildSwapPreviews(slides, SelectSlide);
            _card.UpdateSlideVisual();
            HighlightSlide(index);
        }

        /// <summary>
        /// Thickens the border of the thumbnail whose Tag is the given slide index.
        /// </summary>
        public void HighlightSlide(int index)
        {
            var layer = _card.CardStage?.GetSwapPreviewLayer();
            if (layer == null)
                return;

            foreach (UIElement child in layer.Children)
            {
                if (child is not Border border || border.Tag is not int tag)
                    continue;

                bool selected = tag == index;
                border.BorderThickness = new Thickness(selected ? 2.5 : 1);
                border.BorderBrush = new SolidColorBrush(selected ? HighlightColor : NormalColor);
            }
        }
    }
}
