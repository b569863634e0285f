/*
 * Opens the media browser, or brings forward one that is already open, on the WPF dispatcher.
 * Dispatcher.Invoke is synchronous, so exceptions thrown inside the lambda reach the catch and
 * turn into false. When Application.Current or its Dispatcher is null, the lambda is skipped and
 * the method still returns true.
 */
using System;
using Serilog;
using System.Windows;

namespace RalmeDor.App.QoL.Actions;

internal static class OpenMediaBrowserV1
{
    static readonly ILogger Log = Serilog.Log.ForContext("Component", "QoL.OpenMediaBrowserV1");

    public static bool Execute(string source)
    {
        try
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                // If already open, activate it.
                foreach (Window w in Application.Current.Windows)
                {
                    // The first MediaBrowserWindow found is reused, so repeated shortcuts never
                    // stack browsers.
                    if (w is Views.Components.MediaBrowserWindow existing)
                    {
                        // A hidden instance is shown before activation, because Activate alone
                        // does not make a hidden window visible.
                        if (!existing.IsVisible) existing.Show();
                        existing.Activate();
                        Log.Information("[QOL_MEDIA_BROWSER_OPEN] Activated existing. Source={Source}", source);
                        return;
                    }
                }

                var win = new Views.Components.MediaBrowserWindow();
                win.Show();
                win.Activate();
                Log.Information("[QOL_MEDIA_BROWSER_OPEN] Opened new. Source={Source}", source);
            });

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_MEDIA_BROWSER_OPEN_FAIL] Source={Source}", source);
            return false;
        }
    }
}
