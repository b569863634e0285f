/*
 * Opens the ranking dock tools window through its GetOrCreate factory on the WPF dispatcher. A
 * missing dispatcher is reported and gives false. Otherwise the synchronous Invoke runs the window
 * work, and exceptions thrown in it reach the catch and give false.
 */
using System;
using Serilog;
using RalmeDor.App.Views.Components;
using RalmeDor.Core.Obdemex;
using IOPath = System.IO.Path;

namespace RalmeDor.App.QoL.QoLActions;

/// <summary>
/// QoL action: Ranking Dock Tools
/// - Opens/activates RankingDockToolsWindow (non-modal)
/// - Each action has self-contained logging
/// </summary>
internal static class OpenRankingDockTools
{
    public static bool Execute(string source)
    {
        try
        {
            if (System.Windows.Application.Current?.Dispatcher == null)
            {
                Log.Error("[QOL_DOCK_OPEN] Failed: Application.Current.Dispatcher is null. Fix: ensure WPF app initialization is complete. Source={Source}", source);
                return false;
            }

            // Invoke runs the lambda synchronously and rethrows its exceptions here, so the true
            // below means the window work finished.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dock = RalmeDor.App.Views.Components.RankingDockToolsWindow.GetOrCreate();
                // A hidden window is only shown, which normally also activates it; a visible one
                // is only activated.
                if (!dock.IsVisible) dock.Show();
                else dock.Activate();

                Log.Information("[QOL_DOCK_OPEN] Opened/activated RankingDockToolsWindow. Source={Source}", source);
            });

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_DOCK_OPEN_FAIL] Could not open RankingDockToolsWindow. Fix: verify window XAML build action and namespace. Source={Source}", source);
            return false;
        }
    }
}
