/*
 * Hosts the media browser drawer in its own floating window and hands it back to the main window
 * when docking is requested. The constructor marks the drawer as undocked and subscribes to its
 * dock-toggle event. A true request goes to OnDockClick, which opens the main window's embedded
 * panel on that window's dispatcher and then closes this window. Errors at each step are logged
 * rather than thrown.
 */
using System;
using System.Windows;
using RalmeDor.App.Views.Components;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Views.Components
{
    public partial class MediaBrowserWindow : Window
    {
        public MediaBrowserWindow()
        {
            // This must run first so the XAML-defined Drawer exists; the null checks below still
            // cover a drawer that was never created.
            InitializeComponent();

            try
            {
                // In embedded-docking mode, the drawer is hosted by MainWindow.
                Drawer?.SetDockedState(false);

                // Support dock-back behavior from the embedded drawer header button.
                if (Drawer != null)
                    Drawer.DockToggleRequested += OnDrawerDockToggleRequested;

                LoggerService.LogDebug("MediaBrowser", "[MB_WINDOW_INIT_OK] Drawer-host mode.");
            }
            catch (Exception ex)
            {
                LoggerService.LogError("MediaBrowser", "MediaBrowserWindow initialization failed", ex);
            }
        }

        private void OnDrawerDockToggleRequested(object? sender, bool dockRequested)
        {
            try
            {
                // Only a dock request does anything; a false value is ignored, since this window
                // already is the undocked host.
                if (!dockRequested)
                    return;

                // Reuses the click handler so the drawer header and any dock button follow one
                // path.
                OnDockClick(this, new RoutedEventArgs());
            }
            catch (Exception ex)
            {
                LoggerService.LogError("MediaBrowser", "Dock toggle handling failed", ex);
            }
        }

        private void OnDockClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Main interactive docked drawer is owned by MainWindow.
                if (Application.Current?.MainWindow is MainWindow mw)
                {
                    // Invoke is synchronous, so the embedded panel is open before this window
                    // closes.
                    mw.Dispatcher.Invoke(() =>
                    {
                        mw.OpenMediaBrowserPanel("dock_from_window");
                    });

                    LoggerService.LogDebug("MediaBrowser", "[MB_WINDOW_DOCK_OK] Docked back to embedded panel.");
                    Close();
                    return;
                }

                LoggerService.LogDebug("MediaBrowser", "[MB_WINDOW_DOCK_FALLBACK] MainWindow not available. Closing.");
                // Without a MainWindow the window still closes, leaving no docked panel.
                Close();
            }
            catch (Exception ex)
            {
                // An exception here, including one from Close, is swallowed, so the window can
                // stay open.
                LoggerService.LogError("MediaBrowser", "Failed to dock MediaBrowserWindow to main", ex);
            }
        }
    }
}
