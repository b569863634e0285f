/*
 * Opens settings on the dispatcher or activates an existing settings window. Because ShowDialog
 * blocks and Invoke waits for it, a newly opened dialog keeps Execute from returning until it
 * closes.
 */
using System;
using Serilog;
using System.Windows;

namespace RalmeDor.App.QoL.Actions;

internal static class OpenSettingsWindowV1
{
    static readonly ILogger Log = Serilog.Log.ForContext("Component", "QoL.OpenSettingsWindowV1");

    public static bool Execute(string source)
    {
        try
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                foreach (Window w in Application.Current.Windows)
                {
                    // An already open settings window is only activated, not shown, so it must
                    // already be visible for this to bring it forward.
                    if (w is SettingsWindow sw)
                    {
                        sw.Activate();
                        Log.Information("[QOL_SETTINGS_OPEN] Activated existing. Source={Source}", source);
                        return;
                    }
                }

                var win = new SettingsWindow();
                // Blocks here until the dialog closes; the log line below is therefore written
                // after close.
                win.ShowDialog();
                Log.Information("[QOL_SETTINGS_OPEN] Opened modal. Source={Source}", source);
            });

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SETTINGS_OPEN_FAIL] Source={Source}", source);
            return false;
        }
    }
}
