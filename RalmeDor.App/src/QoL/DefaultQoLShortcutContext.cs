using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RalmeDor.App.ObdemexCanvas;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App.QoL;

/// <summary>
/// Default keyboard gating/context for QoL actions.
///
/// Key behavior:
/// - When an input control (TextBox/PasswordBox/ComboBox) is focused:
///   -> Ctrl+Enter / Ctrl+A / Delete are NOT treated as "global shortcuts".
///   -> then the native controls keep Ctrl+C/Ctrl+V/Ctrl+X and text editing behaviors.
/// </summary>
internal sealed class DefaultQoLShortcutContext : IQoLShortcutContext
{
    private static ILogger Log => Serilog.Log.ForContext("Component", "QoL.DefaultQoLShortcutContext");

    public bool IsTextInputActive()
    {
        var fe = Keyboard.FocusedElement as DependencyObject;
        if (fe == null) return false;

        // Covers TextBox / PasswordBox / ComboBox editing controls.
        return fe is TextBoxBase
               || fe is PasswordBox
               || fe is ComboBox;
    }

    /// <summary>
    /// Without a canvas host, or if the host check throws, deletion is allowed.
    /// </summary>
    public bool CanDeleteSelectedCards()
    {
        try
        {
            var host = RalmeDor.App.ObdemexCanvas.ObdemexCanvasHost.Instance;
            if (host != null)
            {
                return host.CanDeleteSelectedCardsFromGlobalDelete();
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[QOL_CTX_DELETE_GUARD_FAIL] Fix=Verify ObdemexCanvasHost.Instance + CanDeleteSelectedCardsFromGlobalDelete.");
            return true;
        }
    }

    /// <summary>
    /// Failures are logged and treated as no active window.
    /// </summary>
    public Window? GetActiveWindow()
    {
        try
        {
            if (System.Windows.Application.Current == null) return null;

            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w != null && w.IsActive)
                    return w;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[QOL_CTX_ACTIVE_WINDOW_FAIL] Fix=Verify Application.Current.Windows availability.");
        }

        return null;
    }
}
