/*
 * A WPF user control that edits the facts card set as its DataContext through four tab panels
 * (concept, media, style, output) and a live preview. On Loaded it attaches its event handlers
 * once, then RefreshFromCard copies the card's state into every label, text box and the preview
 * image. Title edits go straight to the card, while slide text, file imports, slide navigation,
 * effects and rendering go through the Owner card view, and most actions then refresh the shell. A
 * suppression flag, raised while a refresh runs, stops text that the code itself assigns from
 * being written back to the card.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Serilog;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard
{
    public partial class FactsCreatorShell : UserControl
    {
        /// <summary>
        /// Set the first time WireOnce runs. WPF can raise Loaded again when the control is
        /// re-added to the visual tree, and the lambda handlers cannot be detached, so without this
        /// flag every click would run once per extra Loaded.
        /// </summary>
        private bool _wired;
        /// <summary>
        /// True only while RefreshFromCard runs, so the TextChanged handlers ignore the Text values
        /// it assigns and do not trim the title or re-set the slide text as a side effect.
        /// </summary>
        private bool _suppressTextWriteBack;

        /// <summary>
        /// Card view that carries out imports, navigation, effects and rendering; while it is null
        /// those buttons do nothing, but audio and title edits still work because they touch the
        /// card directly.
        /// </summary>
        public ObdemexCardView Owner { get; set; }

        /// <summary>
        /// Yields null whenever the DataContext is not a ObdemexCardData, so every handler that reads
        /// the card must return early on null.
        /// </summary>
        private ObdemexCardData Card => DataContext as ObdemexCardData;

        public FactsCreatorShell()
        {
            InitializeComponent();
            // Wiring and the first refresh wait for Loaded, and every later Loaded refreshes again
            // from whatever DataContext is current.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WireOnce();
            RefreshFromCard(Card);
        }

        private void OnShowFactsCreatorHelp(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "How to use the Facts card:\n\n" +
                "1. Write a short title and one clear fact line.\n" +
                "2. Add an image or short video only if it helps people understand faster.\n" +
                "3. Keep text readable on a phone screen.\n" +
                "4. Render only after the preview looks clean and easy to understand.",
                "Facts card help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void WireOnce()
        {
            if (_wired)
                return;

            _wired = true;

            ConceptTab.ImportTextButton.Click += (_, __) => ImportTextFile();
            ConceptTab.ApplyTextButton.Click += (_, __) => ApplyTypedText();
            // Title and slide text are written back on every keystroke, not only when Apply is
            // clicked.
            ConceptTab.TitleTextBox.TextChanged += (_, __) => WriteTitleBack();
            ConceptTab.SlideTextBox.TextChanged += (_, __) => WriteSlideTextBack();

            MediaTab.BrowseImageButton.Click += (_, __) => ImportMedia(false);
            MediaTab.BrowseVideoButton.Click += (_, __) => ImportMedia(true);
            // Steps are relative (-1 or +1); bounds are left to Owner, and this shell does not
            // refresh itself after navigating.
            MediaTab.PrevSlideButton.Click += (_, __) => Owner?.NavigateStandardSlideFromShell(-1);
            MediaTab.NextSlideButton.Click += (_, __) => Owner?.NavigateStandardSlideFromShell(1);

            StyleTab.EffectComboBox.SelectionChanged += (_, __) => ApplySelectedEffect();
            StyleTab.BrowseAudioButton.Click += (_, __) => ImportAudio();
            StyleTab.ClearAudioButton.Click += (_, __) => ClearAudio();

            OutputTab.RenderCurrentButton.Click += (_, __) => Owner?.RequestStandardRenderFromShell();
        }

        /// <summary>
        /// Public entry point for pushing card state into the view; a null card leaves every field
        /// as it was.
        /// </summary>
        public void RefreshFromCard(ObdemexCardData card)
        {
            if (card == null)
                return;

            _suppressTextWriteBack = true;
            try
            {
                HeaderModeText.Text = card.Slides.Count > 1 ? "Multi-slide facts" : "Single-slide facts";

                // A text box that has keyboard focus is not overwritten, so the user's caret and
                // typing are kept while the other labels still update.
                if (!ConceptTab.TitleTextBox.IsKeyboardFocusWithin)
                    ConceptTab.TitleTextBox.Text = card.Title ?? string.Empty;

                var currentSlide = ResolveCurrentSlide(card);
                if (!ConceptTab.SlideTextBox.IsKeyboardFocusWithin)
                    ConceptTab.SlideTextBox.Text = currentSlide?.Text ?? string.Empty;

                ConceptTab.ConceptSummaryText.Text = BuildConceptSummary(card, currentSlide);
                MediaTab.CurrentMediaPathText.Text = ResolveCurrentMediaPath(card, currentSlide) ?? "No media connected yet.";
                MediaTab.MediaSummaryText.Text = BuildMediaSummary(card, currentSlide);
                MediaTab.MediaHintText.Text = card.Slides.Count <= 1
                    ? "A simple facts card can stay on one image. Add more slides only when each one really adds something."
                    : "Use the slide buttons to check order. Keep every slide easy to read on mobile.";

                StyleTab.AudioPathText.Text = string.IsNullOrWhiteSpace(card.AudioPath)
                    ? "No extra audio linked. That is fine if the card already reads clearly."
                    : card.AudioPath;

                OutputTab.OutputPathText.Text = string.IsNullOrWhiteSpace(card.OutputPath)
                    ? "No render file saved yet."
                    : card.OutputPath;

                // File.Exists returns false for an empty string, so a null OutputPath reads as no
                // render yet.
                OutputTab.OutputSummaryText.Text = File.Exists(card.OutputPath ?? string.Empty)
                    ? "A render file already exists for this card. Re-render only after you change the content or effect."
                    : "The card is still living inside the editor. Render only after the text and visual feel clean.";

                PreviewTitleText.Text = string.IsNullOrWhiteSpace(card.Title)
                    ? "Facts card preview"
                    : card.Title;

                PreviewBodyText.Text = string.IsNullOrWhiteSpace(currentSlide?.Text)
                    ? "This slide has no text yet. Add one clear line or import a text file."
                    : currentSlide.Text;

                WorkflowText.Text = BuildWorkflow(card, currentSlide);
                OutputStatusText.Text = BuildOutputStatus(card);
                RefreshPreviewImage(card, currentSlide);
            }
            finally
            {
                // Reset in finally so that a throwing label update cannot leave write-back
                // switched off for good.
                _suppressTextWriteBack = false;
            }
        }

        private void ImportTextFile()
        {
            if (Owner == null)
                return;

            var dialog = new OpenFileDialog
            {
                Title = "Choose text file",
                Filter = "Text files (*.txt)|*.txt"
            };

            // ShowDialog returns a nullable bool; cancel or close gives false or null and leaves
            // the card unchanged.
            if (dialog.ShowDialog() == true)
            {
                // Owner changes the card, so the shell rereads it afterwards to show the new text
                // and summaries.
                Owner.ApplyTextFile(dialog.FileName);
                RefreshFromCard(Card);
            }
        }

        /// <summary>
        /// The flag picks the mp4 filter versus the image filter and is passed to Owner so it knows
        /// which slide field to fill.
        /// </summary>
        private void ImportMedia(bool video)
        {
            if (Owner == null)
                return;

            var dialog = new OpenFileDialog
            {
                Title = video ? "Choose video" : "Choose image",
                Filter = video
                    ? "Video files (*.mp4)|*.mp4"
                    : "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp"
            };

            if (dialog.ShowDialog() == true)
            {
                Owner.ApplyMedia(dialog.FileName, video);
                RefreshFromCard(Card);
            }
        }

        private void ImportAudio()
        {
            var card = Card;
            if (card == null)
                return;

            var dialog = new OpenFileDialog
            {
                Title = "Choose audio",
                Filter = "Audio files (*.mp3;*.wav)|*.mp3;*.wav"
            };

            if (dialog.ShowDialog() == true)
            {
                // Set directly on the card without Owner, so audio can be linked even when no
                // owner view is attached.
                card.AudioPath = dialog.FileName;
                RefreshFromCard(card);
            }
        }

        private void ClearAudio()
        {
            var card = Card;
            if (card == null)
                return;

            card.AudioPath = null;
            RefreshFromCard(card);
        }

        /// <summary>
        /// Runs both write-backs again and then a full refresh, which also updates the summary and
        /// workflow labels that the per-keystroke handlers leave alone.
        /// </summary>
        private void ApplyTypedText()
        {
            WriteTitleBack();
            WriteSlideTextBack();
            RefreshFromCard(Card);
        }

        private void WriteTitleBack()
        {
            if (_suppressTextWriteBack)
                return;

            var card = Card;
            if (card == null)
                return;

            // The card stores the trimmed title, while the focused box keeps the untrimmed text
            // because refresh skips a focused box.
            card.Title = ConceptTab.TitleTextBox.Text?.Trim() ?? string.Empty;
            PreviewTitleText.Text = string.IsNullOrWhiteSpace(card.Title)
                ? "Facts card preview"
                : card.Title;
        }

        private void WriteSlideTextBack()
        {
            if (_suppressTextWriteBack)
                return;

            var card = Card;
            if (card == null)
                return;

            // Slide text is passed untrimmed through Owner, and the preview body shows it as
            // typed, with no placeholder when it is empty.
            Owner?.SetCurrentStandardSlideTextFromShell(ConceptTab.SlideTextBox.Text ?? string.Empty);
            PreviewBodyText.Text = ConceptTab.SlideTextBox.Text ?? string.Empty;
        }

        private void ApplySelectedEffect()
        {
            // Nothing happens without an owner or a selection; a blank tag skips the effect but
            // the view still refreshes.
            if (Owner == null || StyleTab.EffectComboBox.SelectedValue == null)
                return;

            var selectedTag = StyleTab.EffectComboBox.SelectedValue.ToString();
            if (!string.IsNullOrWhiteSpace(selectedTag))
                Owner.ApplyStandardEffectFromShell(selectedTag);

            RefreshFromCard(Card);
        }

        /// <summary>
        /// Maps the effect to one the current renderer supports, then selects the first item whose
        /// Tag matches case-insensitively; no match leaves the selection alone. Setting
        /// SelectedItem raises SelectionChanged, which runs ApplySelectedEffect and sends the
        /// effect to Owner.
        /// </summary>
        private void SelectEffectCombo(CardEffectType effect)
        {
            var normalized = CardEffectTypeCompatibility.NormalizeForCurrentRenderer(effect);

            foreach (ComboBoxItem item in StyleTab.EffectComboBox.Items)
            {
                var tag = item.Tag?.ToString();
                if (string.Equals(tag, normalized.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    StyleTab.EffectComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Only the current slide's image is previewed; a missing or nonexistent image, or a
        /// video-only slide, shows placeholder text instead.
        /// </summary>
        private void RefreshPreviewImage(ObdemexCardData card, ObdemexSlide slide)
        {
            try
            {
                var path = slide?.ImagePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    PreviewImage.Source = null;

                    var video = slide?.VideoPath;
                    PreviewPlaceholderText.Text = !string.IsNullOrWhiteSpace(video)
                        ? "Video loaded: " + Path.GetFileName(video) + "\nUse this as a facts card only if the motion stays readable."
                        : "Drop a visual onto the card to start.";

                    PreviewPlaceholderText.Visibility = Visibility.Visible;
                    return;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not kept open, and
                // IgnoreImageCache reloads it when a new image is saved at the same path.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // A relative path makes the Uri constructor throw, which lands in the catch block
                // and shows the failure placeholder.
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable across threads.
                bitmap.Freeze();

                PreviewImage.Source = bitmap;
                PreviewPlaceholderText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Any failure while loading the image is logged and turned into a visible message
                // instead of being thrown to the caller.
                Log.Warning(ex, "[FACTS_CREATOR_PREVIEW_IMAGE_FAIL]");
                PreviewImage.Source = null;
                PreviewPlaceholderText.Text = "The preview image could not be loaded.";
                PreviewPlaceholderText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns null when there are no slides and falls back to the first slide when the index
        /// is out of range; with 3 slides and index 5 it returns Slides[0].
        /// </summary>
        private static ObdemexSlide ResolveCurrentSlide(ObdemexCardData card)
        {
            if (card.Slides == null || card.Slides.Count == 0)
                return null;

            var index = card.CurrentSlideIndex;
            if (index < 0 || index >= card.Slides.Count)
                index = 0;

            return card.Slides[index];
        }

        private static string ResolveCurrentMediaPath(ObdemexCardData card, ObdemexSlide currentSlide)
        {
            // Precedence runs slide image, slide video, card image, card media path; ?? skips only
            // null, so an empty string ends the chain and is shown as is.
            return currentSlide?.ImagePath ?? currentSlide?.VideoPath ?? card.ImagePath ?? card.MediaPath;
        }

        private static string BuildConceptSummary(ObdemexCardData card, ObdemexSlide currentSlide)
        {
            var slideCount = card.Slides?.Count ?? 0;
            var title = string.IsNullOrWhiteSpace(card.Title) ? "Untitled facts card" : card.Title;
            var text = string.IsNullOrWhiteSpace(currentSlide?.Text)
                ? "Current slide text still empty."
                : "Current slide text is present.";

            // With no title and no slides this gives "Untitled facts card • Slides: 0. Current
            // slide text still empty."
            return $"{title} • Slides: {slideCount}. {text}";
        }

        private static string BuildMediaSummary(ObdemexCardData card, ObdemexSlide currentSlide)
        {
            var slideCount = card.Slides?.Count ?? 0;
            // Clamps the one-based number into 1..slideCount; index 4 with 3 slides gives 5,
            // clamped to 3, so "Current: 3/3". With no slides the text reads "0/1".
            var currentNumber = slideCount <= 0 ? 0 : Math.Clamp(card.CurrentSlideIndex + 1, 1, slideCount);
            // Video wins over image when a slide has both, whereas the preview shows the image.
            var mediaType = !string.IsNullOrWhiteSpace(currentSlide?.VideoPath)
                ? "Video"
                : !string.IsNullOrWhiteSpace(currentSlide?.ImagePath)
                    ? "Image"
                    : "None";

            return $"Slides: {slideCount} • Current: {currentNumber}/{(slideCount <= 0 ? 1 : slideCount)} • Media: {mediaType}.";
        }

        /// <summary>
        /// Checks in order: no slide, then empty text, then several slides. A non-null slide
        /// implies Slides has items, so the Count read is reached only with a non-empty list.
        /// </summary>
        private static string BuildWorkflow(ObdemexCardData card, ObdemexSlide currentSlide)
        {
            if (currentSlide == null)
                return "Start by adding one image. Facts cards work best when the viewer understands the idea at a glance.";

            if (string.IsNullOrWhiteSpace(currentSlide.Text))
                return "The visual is there, but the message still needs one clear readable line.";

            if (card.Slides.Count > 1)
                return "Check the order and keep each slide short. Facts cards lose clarity when too many slides compete at once.";

            return "This card is in a good simple state: one strong visual, one clear message, one chosen motion style.";
        }

        private static string BuildOutputStatus(ObdemexCardData card)
        {
            // Both a non-blank path and an existing file are required; a recorded path whose file
            // was deleted reads as no saved render.
            if (!string.IsNullOrWhiteSpace(card.OutputPath) && File.Exists(card.OutputPath))
                return "Saved render: " + card.OutputPath;

            return "No saved render yet. Render only after the message and visual both feel stable.";
        }
    }
}
