using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.Features.Updates;
using RalmeDor.App.UI;
using RalmeDor.App.Views.Components;
using RalmeDor.Core.Services;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App
{
    /// <summary>
    /// The main window: sidebar, card canvas, the docked media browser and the status line with
    /// its toasts. Its content is a Grid, so overlays added to it cover the whole window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", "MainWindow");

        private bool _updateCheckRunning;

        public MainWindow()
        {
            InitializeComponent();

            UiFeedback.Init(ToastHost, StatusText, StatusProgress);

            var (width, height) = SettingsService.Current.LoadWindowSize();
            if (width > 0) Width = width;
            if (height > 0) Height = height;

            MediaBrowserDrawerPanel.DockToggleRequested += OnDrawerDockToggleRequested;
            UpdateButton.Click += async (_, _) => await CheckForUpdatesAsync(forceCheck: true);

            Loaded += (_, _) =>
            {
                if (SettingsService.Current.MediaBrowserPanelOpen)
                    OpenMediaBrowserPanel("startup_restore");
            };
            Closing += OnWindowClosing;
            AttachRenderFinishedPrompt();
        }

        /// <summary>
        /// Shows the media browser docked at the right edge and remembers it as open.
        /// </summary>
        public void OpenMediaBrowserPanel(string source)
        {
            var s = SettingsService.Current;
            if (s.MediaBrowserPanelWidth > 0) MediaBrowserPanel.Width = s.MediaBrowserPanelWidth;
            MediaBrowserDrawerPanel.SetDockedState(true);
            MediaBrowserPanel.Visibility = Visibility.Visible;
            MediaBrowserDrawerPanel.Reload();
            s.MediaBrowserPanelOpen = true;
            Log.Information("[MAIN_MEDIA_BROWSER_PANEL_OPEN] Source={Source}", source);
        }

        public void CloseMediaBrowserPanel(string source)
        {
            MediaBrowserPanel.Visibility = Visibility.Collapsed;
            SettingsService.Current.MediaBrowserPanelOpen = false;
            Log.Information("[MAIN_MEDIA_BROWSER_PANEL_CLOSE] Source={Source}", source);
        }

        /// <summary>
        /// Undocking closes the panel and opens the same browser in its own window.
        /// </summary>
        private void OnDrawerDockToggleRequested(object? sender, bool dockRequested)
        {
            if (dockRequested) return;
            CloseMediaBrowserPanel("undock");
            var window = new MediaBrowserWindow { Owner = this };
            window.Show();
        }

        /// <summary>
        /// Without forceCheck the check follows the CheckForUpdatesOnStartup setting. A newer
        /// version lights the top button and shows the what's-new prompt.
        /// </summary>
        public async Task CheckForUpdatesAsync(bool forceCheck)
        {
            if (_updateCheckRunning) return;
            _updateCheckRunning = true;
            try
            {
                UpdateButton.SetChecking();
                var result = await new UpdateCheckService().CheckAsync(forceCheck);

                if (result.IsSkipped)
                {
                    UpdateButton.SetIdle();
                    return;
                }
                if (!result.Succeeded)
                {
                    UpdateButton.SetFailed();
                    if (forceCheck) UiFeedback.SetStatus("Update check failed.", autoRevertSeconds: 3);
                    return;
                }
                if (!result.UpdateAvailable)
                {
                    UpdateButton.SetIdle();
                    if (forceCheck) UiFeedback.SetStatus("RalmeDor is up to date.", autoRevertSeconds: 3);
                    return;
                }

                UpdateButton.SetAvailable(result.LatestVersion);
                ShowUpdatePrompt(result);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[MAIN_UPDATE_CHECK_FAIL]");
                UpdateButton.SetFailed();
            }
            finally
            {
                _updateCheckRunning = false;
            }
        }

        private void ShowUpdatePrompt(UpdateCheckResult result)
        {
            var prompt = new UpdatePromptWindow(result) { Owner = this };
            prompt.ShowDialog();

            var url = prompt.Choice switch
            {
                UpdatePromptChoice.Download => result.Manifest?.HasUsableDownload == true ? result.Manifest.DownloadUrl : null,
                UpdatePromptChoice.Changelog => result.Manifest?.ChangelogUrl,
                _ => null
            };
            if (string.IsNullOrWhiteSpace(url)) return;

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[MAIN_UPDATE_OPEN_URL_FAIL] Url={Url}", url);
            }
        }

        /// <summary>
        /// Waits for the settings write, so it is on disk before the process ends. SaveAsync
        /// does not resume on this thread, so the wait cannot deadlock.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (MediaBrowserPanel.Visibility == Visibility.Visible)
                    SettingsService.Current.MediaBrowserPanelWidth = MediaBrowserPanel.ActualWidth;
                if (WindowState == WindowState.Normal)
                {
                    SettingsService.Current.CurrentWindowWidth = ActualWidth;
                    SettingsService.Current.CurrentWindowHeight = ActualHeight;
                }
                SettingsService.Current.SaveAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[MAIN_CLOSE_SAVE_FAIL]");
            }
        }
    }
}
