using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Hook engine settings of a video-story card. The card is the DataContext; the controls bind
    /// into VideoStory.HookEngine.
    /// </summary>
    public partial class VideoStoryHookEnginePanel : UserControl
    {
        /// <summary>
        /// Prepares the narration audio and its timing map for a run (audio path, duration,
        /// timing). Without it the run plans from the stored narration length alone.
        /// </summary>
        public Func<Guid, VideoStoryCardData, Task<(string AudioPath, double Duration, NarrationTimingMap? Timing)>>? PrepareNarrationAsync { get; set; }

        public VideoStoryHookEnginePanel()
        {
            InitializeComponent();
            // Both combo boxes list every value of their enum.
            ModeComboBox.ItemsSource = Enum.GetValues(typeof(HookMode));
            IntensityComboBox.ItemsSource = Enum.GetValues(typeof(HookIntensityPreference));
            // The list reflects the hook state at load; after that it is refreshed only after a
            // run.
            Loaded += (_, _) => RefreshSuggestions();
        }

        private void RefreshSuggestions()
        {
            var hook = (DataContext as ObdemexCardData)?.VideoStory?.HookEngine;
            SuggestionsList.ItemsSource = hook?.Suggestions.ToList();
            SuggestionsList.SelectedIndex = hook?.SelectedSuggestionIndex ?? -1;
        }

        /// <summary>
        /// Runs the hook engine for the card and puts its suggestions on the story; closing the
        /// window applies the selected one.
        /// </summary>
        private async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ObdemexCardData card || card.VideoStory is null)
                return;

            var story = card.VideoStory;
            // Hook state is created on the first run.
            var hook = story.HookEngine ??= new HookEngineState();
            // Blocks a second run while one is awaited; the finally always clears the flag.
            if (hook.IsGenerating)
                return;

            // Checked before the flag is set, so a blocked run changes no state.
            if (!LicenseService.Instance.CanUseHookEngine(card.Id, out var blockReason))
            {
                GenerateStatusText.Text = blockReason;
                return;
            }

            hook.IsGenerating = true;
            GenerateButton.IsEnabled = false;
            try
            {
                GenerateStatusText.Text = "Preparing narration...";
                // Without a preparer there is no audio or timing, and the duration is the larger
                // stored length (narration 0 with story end 42 gives 42). ConfigureAwait(true)
                // resumes on the UI thread, where controls are touched.
                var narration = PrepareNarrationAsync is null
                    ? (AudioPath: string.Empty, Duration: Math.Max(story.NarrationDurationSeconds, story.StoryEndSeconds), Timing: (NarrationTimingMap?)null)
                    : await PrepareNarrationAsync(card.Id, story).ConfigureAwait(true);

                GenerateStatusText.Text = "Generating hook suggestions...";
                var context = VideoStoryHookInputResolver.BuildHookEngineContext(card, story, narration.AudioPath, narration.Duration, narration.Timing);
                // Generation runs on a pool thread; its result is applied back on the UI thread.
                var result = await Task.Run(() => new HookEngineService().Generate(context)).ConfigureAwait(true);
                VideoStoryHookInputResolver.ApplyHookRunResult(hook, result);
                RefreshSuggestions();
                GenerateStatusText.Text = $"{hook.Suggestions.Count} suggestion(s). Close the window to apply the selected one.";
                Log.Information("[HOOK_RUN_DONE] Card={CardId} Suggestions={Count} Selected={Selected} PlanHash={PlanHash}",
                    card.Id, hook.Suggestions.Count, hook.SelectedSuggestionIndex, hook.LastPlanHash);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[HOOK_RUN_FAIL] Card={CardId}", card.Id);
                GenerateStatusText.Text = "Hook Engine failed: " + ex.Message;
            }
            finally
            {
                hook.IsGenerating = false;
                GenerateButton.IsEnabled = true;
            }
        }

        private void OnSuggestionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var hook = (DataContext as ObdemexCardData)?.VideoStory?.HookEngine;
            var index = SuggestionsList.SelectedIndex;
            // Ignores a cleared selection (-1), an out-of-range index, and reselecting the current
            // suggestion, so the plan state is reset only on a real change.
            if (hook is null || index < 0 || index >= hook.Suggestions.Count || index == hook.SelectedSuggestionIndex)
                return;

            hook.SelectedSuggestionIndex = index;
            hook.LastPlanHash = hook.Suggestions[index].Plan.PlanHash ?? string.Empty;
            // Picking another suggestion drops any applied plan.
            hook.AppliedPlan = null;
        }
    }
}
