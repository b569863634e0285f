/*
 * Groups parameterless action entry points as nested static classes, each with one Execute method.
 * They share one logger tagged Component=QoLActions and turn every exception into false. The
 * window openers do their work on the WPF dispatcher and return false up front when there is none.
 * SelectAllCards reads storage directly, and SpawnStandardCard forwards to the V1 action under its
 * own source tag.
 */
using System;
using System.Linq;
using System.Windows;
using Serilog;
using RalmeDor.App.Services.Rendering;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.QoL.QoLActions;

/// <summary>
/// Self-contained QoL action entry points.
///
/// Logs:
/// - [QOL_SELECT_ALL] Counts + results
/// - [QOL_SELECT_ALL_FAIL] Exceptions with actionable fixes
/// </summary>
static class QoLActionEntryPoints
{
    /// <summary>
    /// Shared by every nested class, so their entries can only be told apart by the message tags.
    /// </summary>
    private static readonly ILogger _log = Serilog.Log.ForContext("Component", "QoLActions");

    public static class OpenRankingDockTools
    {
        /// <summary>
        /// Same flow as the keyboard dock action in OpenRankingDockTools.cs, but without a source
        /// argument in its logs.
        /// </summary>
        public static bool Execute()
        {
            try
            {
                if (System.Windows.Application.Current?.Dispatcher == null)
                {
                    _log.Error("[QOL_DOCK_OPEN_FAIL] Dispatcher is null. Fix: WPF app not initialized.");
                    return false;
                }

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var dock = Views.Components.RankingDockToolsWindow.GetOrCreate();

                    if (!dock.IsVisible) dock.Show();
                    else dock.Activate();

                    _log.Information("[QOL_DOCK_OPEN] RankingDockToolsWindow opened/activated.");
                });

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[QOL_DOCK_OPEN_FAIL] Failed to open/activate RankingDockToolsWindow.");
                return false;
            }
        }
    }

    /// <summary>
    /// QoL action: open or activate the Media Browser (non-modal).
    /// </summary>
    public static class OpenMediaBrowser
    {
        public static bool Execute()
        {
            try
            {
                // Unlike OpenMediaBrowserV1, a missing dispatcher gives false here instead of a
                // silent true.
                if (System.Windows.Application.Current?.Dispatcher == null)
                {
                    _log.Error("[QOL_MEDIA_BROWSER_OPEN_FAIL] Dispatcher is null. Fix: WPF app not initialized.");
                    return false;
                }

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        // The first existing browser is reused; a hidden one is shown before
                        // activation.
                        if (w is Views.Components.MediaBrowserWindow mbw)
                        {
                            if (!mbw.IsVisible) mbw.Show();
                            mbw.Activate();
                            _log.Information("[QOL_MEDIA_BROWSER_OPEN] Activated existing MediaBrowserWindow.");
                            return;
                        }
                    }

                    var win = new Views.Components.MediaBrowserWindow();
                    win.Show();
                    win.Activate();
                    _log.Information("[QOL_MEDIA_BROWSER_OPEN] Opened new MediaBrowserWindow.");
                });

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[QOL_MEDIA_BROWSER_OPEN_FAIL] Failed to open MediaBrowserWindow.");
                return false;
            }
        }
    }

    /// <summary>
    /// QoL action: open or activate settings window.
    /// </summary>
    public static class OpenSettingsWindow
    {
        public static bool Execute()
        {
            try
            {
                // Also returns false up front when there is no dispatcher.
                if (System.Windows.Application.Current?.Dispatcher == null)
                {
                    _log.Error("[QOL_SETTINGS_OPEN_FAIL] Dispatcher is null. Fix: WPF app not initialized.");
                    return false;
                }

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (Window w in System.Windows.Application.Current.Windows)
                    {
                        if (w is SettingsWindow sw)
                        {
                            // An existing settings window is only activated and is assumed to be
                            // visible already.
                            sw.Activate();
                            _log.Information("[QOL_SETTINGS_OPEN] Activated existing SettingsWindow.");
                            return;
                        }
                    }

                    var win = new SettingsWindow();
                    // ShowDialog blocks inside the synchronous Invoke, so Execute returns, and the
                    // log below is written, only after the dialog closes.
                    win.ShowDialog(); 
                    _log.Information("[QOL_SETTINGS_OPEN] Opened SettingsWindow (modal).");
                });

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[QOL_SETTINGS_OPEN_FAIL] Failed to open SettingsWindow.");
                return false;
            }
        }
    }

    public static class SelectAllCards
    {
        public static bool Execute()
        {
            try
            {
                // ToList takes a single snapshot, so the empty check, the selected ids and the
                // logged count all refer to the same set of cards.
                var cards = GlobalCardStorage.GetAll().ToList();
                // With no cards the selection service is never called, and false tells callers
                // nothing was done.
                if (cards.Count == 0)
                {
                    _log.Debug("[QOL_SELECT_ALL] No cards exist.");
                    return false;
                }

                // Select is deferred; the ids are read from the snapshot list when the service
                // enumerates them.
                RenderSelectionService.UiSelectAllByIds(cards.Select(c => c.Id));

                _log.Information("[QOL_SELECT_ALL] Selected all cards. Count={Count}", cards.Count);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[QOL_SELECT_ALL_FAIL] Failed to select all cards.");
                return false;
            }
        }
    }

    /// <summary>
    /// Ctrl+N QoL action entry point.
    /// Executes the same flow as the Standard Card button (Spawn context).
    /// </summary>
    public static class SpawnStandardCard
    {
        public static bool Execute()
        {
            // The "qol-actions" source separates these calls in V1's logs from the router's
            // "keyboard" calls.
            return RalmeDor.App.QoL.Actions.SpawnStandardCardV1.Execute(source: "qol-actions");
        }
    }
}
