/*
 * A WPF window shown when a render finishes. It displays body and detail text and two buttons
 * whose labels the caller supplies. Each click handler records a choice in Choice and closes the
 * window, so callers read Choice after it closes. Closing the window any other way leaves Choice
 * at the enum's default value.
 */
using System.Windows;

namespace RalmeDor.App.Features.Output
{
    public partial class RenderFinishedPromptWindow : Window
    {
        public RenderFinishedPromptChoice Choice { get; private set; }

        public RenderFinishedPromptWindow(string body, string detail, string primaryLabel, string secondaryLabel)
        {
            InitializeComponent();

            BodyText.Text = body;
            DetailText.Text = detail;
            PrimaryButton.Content = primaryLabel;
            SecondaryButton.Content = secondaryLabel;
        }

        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // The primary button always means Upload, whatever label the caller gave it.
            Choice = RenderFinishedPromptChoice.Upload;
            Close();
        }

        private void OnSecondaryClick(object sender, RoutedEventArgs e)
        {
            Choice = RenderFinishedPromptChoice.OpenFolder;
            Close();
        }

        private void OnLaterClick(object sender, RoutedEventArgs e)
        {
            Choice = RenderFinishedPromptChoice.Later;
            Close();
        }
    }
}
