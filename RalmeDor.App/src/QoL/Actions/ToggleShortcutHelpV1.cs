/*
 * Shows or hides the shortcut help overlay for the given window through ShortcutHelpWindow.Toggle,
 * then logs the window's type name, or "null". Any exception is logged and returns false;
 * otherwise it returns true.
 */
using Serilog;
using RalmeDor.App.Views.Components;
using System;
using System.Windows;

namespace RalmeDor.App.QoL.Actions;

/// <summary>
/// Toggle shortcut overlay via SSOT (ShortcutHelpWindow.Toggle).
/// </summary>
internal static class ToggleShortcutHelpV1
{
    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "QoL.ToggleShortcutHelpV1");

    public static bool Execute(Window? activeWindow)
    {
        try
        {
            ShortcutHelpWindow.Toggle(activeWindow);
            Log.Information("[QOL_HELP_TOGGLE] Toggled shortcut overlay. ActiveWindow={Window}", activeWindow?.GetType().Name ?? "null");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_HELP_TOGGLE_FAIL]");
            return false;
        }
    }
}
