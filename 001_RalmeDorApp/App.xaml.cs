using System;
using System.IO;
using System.Windows;
using RalmeDor.App.InputG;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App
{
    /// <summary>
    /// Program start: settings first (they name the logs folder), then logging, licence, keyboard
    /// shortcuts and the render engine, then the main window and, when the settings ask for it,
    /// the update check.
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
            RenderEngineBootstrap.Initialize();
            GpuRenderStartup.Initialize();
            _ = AppRenderEngineConnector.Instance;

            var main = new MainWindow();
            MainWindow = main;
            main.Show();

            if (SettingsService.Current.CheckForUpdatesOnStartup)
                _ = main.CheckForUpdatesAsync(forceCheck: false);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("[APP_EXIT] Code={Code}", e.ApplicationExitCode);
            Log.CloseAndFlush();
            base.OnExit(e);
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
