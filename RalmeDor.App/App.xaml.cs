using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.Features.AutoScan;
using RalmeDor.App.InputG;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.App.TuningBridge;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App
{
    /// <summary>
    /// Program start: settings first (they name the logs folder), then logging, licence, keyboard
    /// shortcuts, the render watchdog, the render engine, the GPU check and the GPU side, the FFmpeg
    /// lookup (not awaited; audio probes use the path it finds), the tuning bridge's local pipe, then
    /// the main window, AutoScan when the settings enable it and, when the settings ask for it, the
    /// update check.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            await SettingsService.LoadAsync();
            ConfigureLogging(SettingsService.Current.LogsFolder);
            Log.Information("[APP_START] Version={Version}", typeof(App).Assembly.GetName().Version);

            LicenseService.Instance.Initialize();
            GlobalShortcutGate.Install();
            ObdemexCardFocusEffectController.Initialize();
            RenderWatchdog.Initialize();
            RenderEngineBootstrap.Initialize();
            GpuCapabilityCheck.Run();
            GpuRenderStartup.Initialize();
            _ = AppRenderEngineConnector.Instance;
            _ = FfmpegHelper.CheckStatusAsync();
            StartTuningBridge();

            var main = new MainWindow();
            MainWindow = main;
            main.Show();

            _autoScan = new AutoScanStartup(LicenseService.Instance);
            _ = StartAutoScanAsync(_autoScan);

            if (SettingsService.Current.CheckForUpdatesOnStartup)
                _ = main.CheckForUpdatesAsync(forceCheck: false);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("[APP_EXIT] Code={Code}", e.ApplicationExitCode);
            _autoScan?.Dispose();
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>
        /// A blank pipe name gives the server's default name.
        /// </summary>
        private static void StartTuningBridge()
        {
            var state = new RuntimeTuningState();
            var diagnostics = new DiagnosticEventPublisher();
            var router = new TuningCommandRouter(state, diagnostics, new ActiveCardSnapshotBuilder(state, diagnostics), new PreviewRequestHandler(diagnostics), string.Empty);
            _tuningBridge = new TuningBridgeServer(string.Empty, router, diagnostics);
            _tuningBridge.Start();
        }

        private static TuningBridgeServer? _tuningBridge;
        private static AutoScanStartup? _autoScan;

        private static async Task StartAutoScanAsync(AutoScanStartup autoScan)
        {
            try
            {
                await autoScan.StartAsync(SettingsService.Current);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[APP_AUTOSCAN_START_FAIL]");
            }
        }

        private static void ConfigureLogging(string? logsFolder)
        {
            var folder = string.IsNullOrWhiteSpace(logsFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeDor", "logs")
                : logsFolder;

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(folder, "ralmedor-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    shared: true)
                .CreateLogger();
        }
    }
}
