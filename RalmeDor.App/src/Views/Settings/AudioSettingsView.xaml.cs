/*
 * Code-behind for a WPF audio settings panel that re-exposes its XAML-named controls as read-only
 * properties for outside code to use.
 */
using System.Windows.Controls;

namespace RalmeDor.App.Views.Settings;

public partial class AudioSettingsView : UserControl
{
    public AudioSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password is not a dependency property and cannot be data-bound, so the box
    /// itself is exposed for callers to read and write the key directly.
    /// </summary>
    public PasswordBox ElevenLabsApiKeyBox => txtElevenLabsApiKey;
    public TextBox DefaultVoiceIdTextBox => txtDefaultVoiceId;
    public TextBlock ElevenLabsStatusTextBlock => lblElevenLabsStatus;
    public Button TestElevenLabsButton => btnTestElevenLabs;
    public Button ElevenLabsInfoButton => btnElevenLabsInfo;
    public Button LoadElevenLabsVoicesButton => btnLoadElevenLabsVoices;
    public ListBox ElevenLabsVoicesListBox => lstElevenLabsVoices;
    public TextBlock SelectedVoiceSummaryTextBlock => lblSelectedVoiceSummary;
    public TextBlock SelectedVoiceDetailsTextBlock => lblSelectedVoiceDetails;
}
