using System;
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Help card shown over the workspace until the creator dismisses it.
    /// </summary>
    public class SceneDirectorOnboardingOverlay : UserControl
    {
        private readonly TextBlock _titleText = new() { FontWeight = FontWeights.Bold };
        private readonly TextBlock _summaryText = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _quickStartText = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _shortcutText = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _footerText = new() { TextWrapping = TextWrapping.Wrap };

        public SceneDirectorOnboardingOverlay()
        {
            var dismissButton = new Button { Content = "Got it", HorizontalAlignment = HorizontalAlignment.Right };
            // The card never hides itself. The click only raises DismissRequested, so the owner
            // has to call UpdateState with show false.
            dismissButton.Click += (_, _) => DismissRequested?.Invoke(this, EventArgs.Empty);
            Content = new StackPanel
            {
                Children = { _titleText, _summaryText, _quickStartText, _shortcutText, _footerText, dismissButton }
            };
        }

        public event EventHandler? DismissRequested;

        public void UpdateState(bool show, string title, string summary, string quickStart, string shortcutGuide, string footer)
        {
            _titleText.Text = title;
            _summaryText.Text = summary;
            _quickStartText.Text = quickStart;
            _shortcutText.Text = shortcutGuide;
            _footerText.Text = footer;
            // Collapsed, unlike Hidden, frees the card's layout space while it is dismissed. Texts
            // are assigned on every call, even when the card is hidden.
            Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
