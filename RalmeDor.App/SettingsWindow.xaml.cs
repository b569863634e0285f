using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalmeDor.App.QoL.Actions;
using RalmeDor.App.Services.ElevenLabs;
using RalmeDor.App.UI;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Services;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App
{
    /// <summary>
    /// Hosts the five settings views: fills them from SettingsService.Current, writes them back on
    /// Save (or Ctrl+S) and leaves the settings untouched on Cancel. The licence view acts on
    /// LicenseService at once, not on Save.
    /// </summary>
    public partial class SettingsWindow : Window, IQoLSaveTargetV1
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", "SettingsWindow");

        public SettingsWindow()
        {
            InitializeComponent();

            // Owner is taken only from a loaded main window other than this one, because WPF
            // throws when a window is made its own owner or is owned by a window that has not been
            // shown.
            if (Owner == null && Application.Current?.MainWindow is Window main && !ReferenceEquals(main, this) && main.IsLoaded)
                Owner = main;

            // Size and position are set before the window is shown, so a Manual startup location
            // takes effect.
            RestoreBounds();
            LoadFromSettings();
            WireBrowseButtons();

            AudioView.ElevenLabsInfoButton.Content = "What is ElevenLabs?";
            AudioView.TestElevenLabsButton.Content = "Test key";
            AudioView.LoadElevenLabsVoicesButton.Content = "Load voices";
            AudioView.ElevenLabsInfoButton.Click += OnElevenLabsInfoClick;
            AudioView.TestElevenLabsButton.Click += OnTestElevenLabsClick;
            AudioView.LoadElevenLabsVoicesButton.Click += OnLoadVoicesClick;
            AudioView.ElevenLabsVoicesListBox.SelectionChanged += OnVoiceSelected;

            LicenseView.ApplyTokenButton.Content = "Apply token";
            LicenseView.ImportTokenButton.Content = "Import token file";
            LicenseView.ClearLicenseButton.Content = "Clear license";
            LicenseView.ApplyTokenButton.Click += OnApplyTokenClick;
            LicenseView.ImportTokenButton.Click += OnImportTokenClick;
            LicenseView.ClearLicenseButton.Click += OnClearLicenseClick;
            // A null message shows the bare status line.
            RefreshLicenseStatus(null);

            // Bounds are captured on every close, Cancel included, but they reach the file only
            // with a later save.
            Closing += (_, _) => SaveBounds();
        }

        /// <summary>
        /// Source only labels the log entries. Returns false with the error shown and no setting
        /// changed when a field is invalid; an exception from SaveAsync reaches the caller.
        /// </summary>
        public async Task<bool> TrySaveAsync(string source)
        {
            if (!TryApplyToSettings(out var error))
            {
                SaveStatusText.Text = error;
                Log.Warning("[SETTINGS_WINDOW_SAVE_INVALID] Source={Source} Reason={Reason}", source, error);
                return false;
            }

            // The settings object has already been changed at this point, so if SaveAsync throws,
            // the in-memory values keep the edits even though the file was not written.
            await SettingsService.Current.SaveAsync();
            SaveStatusText.Text = "Saved.";
            UiFeedback.SetStatus("Settings saved.", autoRevertSeconds: 2);
            Log.Information("[SETTINGS_WINDOW_SAVED] Source={Source}", source);
            return true;
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window stays open after a validation error or a failure so the user can
                // correct the fields.
                if (await TrySaveAsync("button"))
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[SETTINGS_WINDOW_SAVE_FAIL]");
                SaveStatusText.Text = "Save failed: " + ex.Message;
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Edits are dropped because TryApplyToSettings never runs; bounds are still recorded
            // through Closing.
            Close();
        }

        private void LoadFromSettings()
        {
            var s = SettingsService.Current;

            PathsView.ToolsFolderTextBox.Text = s.ToolsFolder;
            PathsView.FfmpegPathTextBox.Text = s.FfmpegPath;
            PathsView.FfprobePathTextBox.Text = s.FfprobePath;
            PathsView.YtDlpPathTextBox.Text = s.YtDlpPath;
            PathsView.MediaFolderTextBox.Text = s.MediaFolder;
            PathsView.OutputFolderTextBox.Text = s.OutputFolder;
            PathsView.LogsFolderTextBox.Text = s.LogsFolder;
            // A null auto-scan root shows as an empty box and is written back as an empty string
            // on Save.
            PathsView.AutoScanRootTextBox.Text = s.AutoScanRootFolder ?? string.Empty;
            PathsView.AutoScanEnabledCheckBox.IsChecked = s.AutoScanEnabled;
            PathsView.AutoScanPreferJsonCheckBox.IsChecked = s.AutoScanPreferJson;
            PathsView.ScriptFileTextBox.Text = s.ScriptFile;

            RenderingView.ResolutionTextBox.Text = s.DefaultResolution;
            // Numbers are shown in the invariant culture to match the invariant parsing on Save,
            // e.g. a scale of 1.5 shows as "1.5" and not "1,5".
            RenderingView.FpsTextBox.Text = s.Fps.ToString(CultureInfo.InvariantCulture);

            AudioView.ElevenLabsApiKeyBox.Password = s.ElevenLabsApiKey;
            AudioView.DefaultVoiceIdTextBox.Text = s.DefaultVoiceId;
            AudioView.SelectedVoiceSummaryTextBlock.Text = string.IsNullOrWhiteSpace(s.DefaultVoiceId)
                ? "No default voice chosen."
                : "Default voice: " + s.DefaultVoiceId;

            UiView.AutoSaveIntervalTextBox.Text = s.AutoSaveInterval.ToString(CultureInfo.InvariantCulture);
            UiView.UiAnimationSpeedTextBox.Text = s.UiAnimationSpeed.ToString(CultureInfo.InvariantCulture);
            UiView.GlobalUiScaleTextBox.Text = s.GlobalUiScale.ToString(CultureInfo.InvariantCulture);
            UiView.QuietModeCheckBox.IsChecked = s.QuietModeEnabled;
        }

        /// <summary>
        /// Nothing is written unless every number parses, so a bad field leaves all settings as
        /// they were.
        /// </summary>
        private bool TryApplyToSettings(out string error)
        {
            error = string.Empty;
            var inv = CultureInfo.InvariantCulture;

            var resolution = RenderingView.ResolutionTextBox.Text.Trim();
            // Either case of x is accepted, and whitespace around each number is allowed, e.g.
            // "1080 X 1920" gives w = 1080 and h = 1920.
            var parts = resolution.Split('x', 'X');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h) || w <= 0 || h <= 0)
            {
                error = "Resolution must look like 1080x1920.";
                return false;
            }
            if (!int.TryParse(RenderingView.FpsTextBox.Text.Trim(), NumberStyles.Integer, inv, out var fps) || fps <= 0)
            {
                error = "FPS must be a whole number above 0.";
                return false;
            }
            // Zero is allowed here, while every other number must be above 0.
            if (!int.TryParse(UiView.AutoSaveIntervalTextBox.Text.Trim(), NumberStyles.Integer, inv, out var autoSave) || autoSave < 0)
            {
                error = "Auto-save interval must be a whole number of seconds.";
                return false;
            }
            if (!int.TryParse(UiView.UiAnimationSpeedTextBox.Text.Trim(), NumberStyles.Integer, inv, out var animSpeed) || animSpeed <= 0)
            {
                error = "Animation speed must be a whole number above 0.";
                return false;
            }
            if (!double.TryParse(UiView.GlobalUiScaleTextBox.Text.Trim(), NumberStyles.Float, inv, out var scale) || scale <= 0)
            {
                error = "UI scale must be a number above 0, e.g. 1.0.";
                return false;
            }

            // Writing starts only after every check above has passed.
            var s = SettingsService.Current;
            s.ToolsFolder = PathsView.ToolsFolderTextBox.Text.Trim();
            s.FfmpegPath = PathsView.FfmpegPathTextBox.Text.Trim();
            s.FfprobePath = PathsView.FfprobePathTextBox.Text.Trim();
            s.YtDlpPath = PathsView.YtDlpPathTextBox.Text.Trim();
            s.MediaFolder = PathsView.MediaFolderTextBox.Text.Trim();
            s.OutputFolder = PathsView.OutputFolderTextBox.Text.Trim();
            s.LogsFolder = PathsView.LogsFolderTextBox.Text.Trim();
            s.AutoScanRootFolder = PathsView.AutoScanRootTextBox.Text.Trim();
            s.AutoScanEnabled = PathsView.AutoScanEnabledCheckBox.IsChecked == true;
            s.AutoScanPreferJson = PathsView.AutoScanPreferJsonCheckBox.IsChecked == true;
            s.ScriptFile = PathsView.ScriptFileTextBox.Text.Trim();

            // The resolution is stored in the normalized form with a lowercase x, e.g.
            // "1080x1920".
            s.DefaultResolution = $"{w}x{h}";
            s.Fps = fps;

            s.ElevenLabsApiKey = AudioView.ElevenLabsApiKeyBox.Password.Trim();
            s.DefaultVoiceId = AudioView.DefaultVoiceIdTextBox.Text.Trim();

            s.AutoSaveInterval = autoSave;
            s.UiAnimationSpeed = animSpeed;
            s.GlobalUiScale = scale;
            s.QuietModeEnabled = UiView.QuietModeCheckBox.IsChecked == true;
            return true;
        }

        private void WireBrowseButtons()
        {
            WireFolder(PathsView.BrowseToolsFolderButton, PathsView.ToolsFolderTextBox);
            WireFile(PathsView.BrowseFfmpegButton, PathsView.FfmpegPathTextBox, "ffmpeg|ffmpeg.exe|Programs|*.exe");
            WireFile(PathsView.BrowseFfprobeButton, PathsView.FfprobePathTextBox, "ffprobe|ffprobe.exe|Programs|*.exe");
            WireFile(PathsView.BrowseYtDlpButton, PathsView.YtDlpPathTextBox, "yt-dlp|yt-dlp.exe|Programs|*.exe");
            WireFolder(PathsView.BrowseMediaButton, PathsView.MediaFolderTextBox);
            WireFolder(PathsView.BrowseOutputButton, PathsView.OutputFolderTextBox);
            WireFolder(PathsView.BrowseLogsButton, PathsView.LogsFolderTextBox);
            WireFolder(PathsView.BrowseAutoScanRootButton, PathsView.AutoScanRootTextBox);
            WireFile(PathsView.BrowseScriptFileButton, PathsView.ScriptFileTextBox, "Text files|*.txt;*.json|All files|*.*");
        }

        private void WireFolder(Button button, TextBox target)
        {
            button.Content = "Browse...";
            button.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog();
                if (Directory.Exists(target.Text)) dialog.InitialDirectory = target.Text;
                if (dialog.ShowDialog(this) == true) target.Text = dialog.FolderName;
            };
        }

        private void WireFile(Button button, TextBox target, string filter)
        {
            button.Content = "Browse...";
            button.Click += (_, _) =>
            {
                var dialog = new OpenFileDialog { Filter = filter };
                if (File.Exists(target.Text)) dialog.InitialDirectory = Path.GetDirectoryName(target.Text);
                if (dialog.ShowDialog(this) == true) target.Text = dialog.FileName;
            };
        }

        private void OnElevenLabsInfoClick(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                this,
                "ElevenLabs creates spoken narration from your script.\n\nAPI key: proves the app is allowed to use your ElevenLabs account.\nVoice ID: selects which saved voice should speak the script.",
                "ElevenLabs",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async void OnTestElevenLabsClick(object sender, RoutedEventArgs e)
        {
            AudioView.ElevenLabsStatusTextBlock.Text = "Testing...";
            try
            {
                // Asking for a single voice is enough to prove the key. The typed key is used, so
                // it can be tested before Save, and an empty result is reported as a rejected key
                // or an account with no voices.
                var voices = await new ElevenLabsVoiceCatalogService().LoadTopVoicesAsync(AudioView.ElevenLabsApiKeyBox.Password, 1);
                AudioView.ElevenLabsStatusTextBlock.Text = voices.Count > 0
                    ? "Key works."
                    : "The key was not accepted or the account has no voices.";
            }
            catch (Exception ex)
            {
                AudioView.ElevenLabsStatusTextBlock.Text = "Test failed: " + ex.Message;
            }
        }

        private async void OnLoadVoicesClick(object sender, RoutedEventArgs e)
        {
            AudioView.ElevenLabsStatusTextBlock.Text = "Loading voices...";
            try
            {
                var voices = await new ElevenLabsVoiceCatalogService().LoadTopVoicesAsync(AudioView.ElevenLabsApiKeyBox.Password);
                AudioView.ElevenLabsVoicesListBox.ItemsSource = voices;
                AudioView.ElevenLabsStatusTextBlock.Text = $"{voices.Count} voices loaded.";
            }
            catch (Exception ex)
            {
                AudioView.ElevenLabsStatusTextBlock.Text = "Loading voices failed: " + ex.Message;
            }
        }

        private void OnVoiceSelected(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires with no selected item, for example when the list is
            // reloaded; that case leaves the current default voice as it is.
            if (AudioView.ElevenLabsVoicesListBox.SelectedItem is not ElevenLabsVoiceOption voice) return;
            AudioView.DefaultVoiceIdTextBox.Text = voice.VoiceId;
            AudioView.SelectedVoiceSummaryTextBlock.Text = "Default voice: " + voice.DisplayName;
            AudioView.SelectedVoiceDetailsTextBlock.Text = voice.Details;
        }

        private void OnApplyTokenClick(object sender, RoutedEventArgs e)
        {
            // The licence takes effect at once, whether the window is later saved or cancelled.
            LicenseService.Instance.ApplyToken(LicenseView.LicenseTokenTextBox.Text, out var message);
            RefreshLicenseStatus(message);
        }

        private void OnImportTokenClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "License token|*.txt;*.lic;*.token|All files|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var token = File.ReadAllText(dialog.FileName);
                // The box shows the trimmed token, while the service receives the file text as
                // read.
                LicenseView.LicenseTokenTextBox.Text = token.Trim();
                LicenseService.Instance.ApplyToken(token, out var message);
                RefreshLicenseStatus(message);
            }
            catch (Exception ex)
            {
                RefreshLicenseStatus("Token file could not be read: " + ex.Message);
            }
        }

        private void OnClearLicenseClick(object sender, RoutedEventArgs e)
        {
            LicenseService.Instance.ClearLocalLicense();
            LicenseView.LicenseTokenTextBox.Text = string.Empty;
            RefreshLicenseStatus(null);
        }

        private void RefreshLicenseStatus(string? message)
        {
            var status = LicenseService.Instance.BuildStatusLine();
            // The message is added under the status line only when it says something new; a
            // message equal to the status line is not repeated.
            LicenseView.LicenseStatusTextBlock.Text = string.IsNullOrWhiteSpace(message) || message == status
                ? status
                : status + "\n" + message;
        }

        private void RestoreBounds()
        {
            var s = SettingsService.Current;
            // A width or height of zero or less keeps the size the window declares for itself.
            if (s.SettingsWindowWidth > 0) Width = s.SettingsWindowWidth;
            if (s.SettingsWindowHeight > 0) Height = s.SettingsWindowHeight;
            // Position is restored only once bounds have been saved; until then the window's own
            // startup location applies.
            if (s.SettingsWindowBoundsSaved)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s.SettingsWindowLeft;
                Top = s.SettingsWindowTop;
            }
        }

        /// <summary>
        /// Bounds go into the settings object only; they reach the file with the next save.
        /// </summary>
        private void SaveBounds()
        {
            // Bounds are recorded only while the window is in its normal state, so a maximized or
            // minimized size is never restored later.
            if (WindowState != WindowState.Normal) return;
            var s = SettingsService.Current;
            s.SettingsWindowWidth = ActualWidth;
            s.SettingsWindowHeight = ActualHeight;
            s.SettingsWindowLeft = Left;
            s.SettingsWindowTop = Top;
            s.SettingsWindowBoundsSaved = true;
        }
    }
}
