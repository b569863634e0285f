/*
 * Closes whatever window the caller reports as active, except one whose runtime type is named
 * MainWindow. It returns true only after Close returns without throwing; a null window or any
 * exception gives false.
 */
using System;
using Serilog;
using System.Windows;

namespace RalmeDor.App.QoL.Actions;

internal static class CloseActiveWindowV1
{
    static readonly ILogger Log = Serilog.Log.ForContext("Component", "QoL.CloseActiveWindowV1");

    public static bool Execute(Window? activeWindow)
    {
        try
        {
            if (activeWindow == null) return false;

            // Never close MainWindow app-wide.
            if (activeWindow.GetType().Name == "MainWindow")
            {
                // The check compares only the simple type name, so any class called MainWindow, in
                // any namespace, is protected.
                Log.Debug("[QOL_CLOSE_WINDOW] Ignored: active window is MainWindow.");
                return false;
            }

            // Close can raise Closing handlers that throw; such exceptions land in the catch and
            // give false.
            activeWindow.Close();
            Log.Information("[QOL_CLOSE_WINDOW] Closed window. Window={Window}", activeWindow.GetType().Name);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_CLOSE_WINDOW_FAIL]");
            return false;
        }
    }
}
