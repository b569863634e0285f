/*
 * Hosts the hook engine panel for one card in a window that also offers beginner and expert help
 * cards, a voice setup help message and a way into settings. The constructor fills in missing
 * story and hook engine state on the card before the view is built. The panel gets the same card
 * as its data context, and the optional narration callback is passed straight to it. The window
 * always opens in beginner mode.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryHookEngineWindow : Window
    {
        private readonly ObdemexCardData _card;

        public VideoStoryHookEngineWindow(
            ObdemexCardData card,
            Func<Guid, VideoStoryCardData, Task<(string AudioPath, double Duration, NarrationTimingMap? Timing)>>? prepareNarrationAsync = null)
        {
            _card = card ?? throw new ArgumentNullException(nameof(card));
            // Must run before InitializeComponent and the DataContext assignments so bindings to
            // VideoStory.HookEngine find objects; the card passed in is changed in place.
            _card.VideoStory ??= new VideoStoryCardData();
            _card.VideoStory.HookEngine ??= new RalmeDor.Core.Obdemex.HookEngine.HookEngineState();

            InitializeComponent();
            DataContext = _card;
            PanelHost.Content = new VideoStoryHookEnginePanel
            {
                DataContext = _card,
                PrepareNarrationAsync = prepareNarrationAsync
            };
            SetBeginnerMode(true);
        }

        /// <summary>
        /// The two buttons act as a toggle: only the button for the inactive mode is enabled, and
        /// only the help card for the active mode shows.
        /// </summary>
        private void SetBeginnerMode(bool beginner)
        {
            BeginnerHelpCard.Visibility = beginner ? Visibility.Visible : Visibility.Collapsed;
            ExpertHelpCard.Visibility = beginner ? Visibility.Collapsed : Visibility.Visible;
            BeginnerModeButton.IsEnabled = !beginner;
            ExpertModeButton.IsEnabled = beginner;
        }

        private void OnBeginnerModeClick(object sender, RoutedEventArgs e)
        {
            SetBeginnerMode(true);
        }

        private void OnExpertModeClick(object sender, RoutedEventArgs e)
        {
            SetBeginnerMode(false);
        }

        private void OnVoiceSetupHelpClick(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                this,
                "ElevenLabs creates spoken narration from your script.\n\nAPI key: proves the app is allowed to use your ElevenLabs account.\nVoice ID: selects which saved voice should speak the script.\n\nIf you already use your own audio file, you do not need ElevenLabs for that render.\nOpen Settings if you want to add or change your voice setup.",
                "Voice setup help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
        {
            // A failure while building or showing the settings dialog is reported in a warning box
            // instead of leaving the click handler.
            try
            {
                var settings = new SettingsWindow
                {
                    Owner = this
                };
                settings.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Settings could not be opened right now.\n\n" + ex.Message,
                    "Open Settings failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
