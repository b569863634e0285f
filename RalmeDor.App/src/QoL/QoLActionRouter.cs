using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Serilog;
using RalmeDor.App.QoL.Actions;
using RalmeDor.App.QoL.QoLActions;

namespace RalmeDor.App.QoL;

/// <summary>
/// Global keyboard router for Quality-of-Life shortcuts.
/// 
/// Guarantees:
///  - Explicit routing (no “register handlers everywhere” drift)
///  - Predictable precedence
///  - Central logging
///
/// Note:
///  Router does NOT decide which “card UI” is active.
///  Use <see cref="IQoLShortcutContext"/> to keep policy decisions in your app.
/// </summary>
internal sealed class QoLActionRouter
{
    static readonly ILogger _log = Log.ForContext<QoLActionRouter>();

    /// <summary>
    /// Without a context the fallbacks decide text focus and active window, and Delete skips the
    /// card-delete guard.
    /// </summary>
    public bool TryHandle(KeyEventArgs e)
        => TryHandle(e, context: null);

    /// <summary>
    /// Try handle a key. Returns true if action executed.
    /// </summary>
    public bool TryHandle(KeyEventArgs e, IQoLShortcutContext? context)
    {
        if (e == null) return false;

        try
        {
            // Reads the live keyboard state, not the event's device, so Ctrl held on another
            // device still counts.
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // Global text-field guard:
            // if focus is in text input, ignore Ctrl/Delete map shortcuts
            // and let native text editing/copy-paste behavior continue.
            var inTextInput = context?.IsTextInputActive() ?? IsTextInputActiveFallback();
            var activeWindow = context?.GetActiveWindow() ?? GetActiveWindowFallback();

            // 1) Ctrl+* actions
            if (ctrl)
            {
                // Divide is the numpad slash, so Ctrl+/ works from both keyboards.
                if (e.Key == Key.OemQuestion || e.Key == Key.Divide)
                    return ToggleShortcutHelpV1.Execute(activeWindow);

                // W, S, D, O, comma and N fire even inside text fields; only Enter and A defer to
                // text input.
                if (e.Key == Key.W)
                    return CloseActiveWindowV1.Execute(activeWindow);

                if (e.Key == Key.S)
                    return SaveActiveWindowV1.Execute(activeWindow, source: "keyboard");

                // Ctrl+Enter => Render
                if (e.Key == Key.Enter)
                {
                    if (inTextInput) return false;
                    return RenderRequestV1.ExecuteFocusedOrUiSelected(source: "keyboard");
                }

                // Ctrl+A => Select All (cards)
                if (e.Key == Key.A)
                {
                    if (inTextInput) return false;
                    return SelectAllCardsV1.Execute(source: "keyboard");
                }

                // Ctrl+D => Ranking Dock Tools
                if (e.Key == Key.D)
                    return OpenRankingDockToolsV1.Execute(source: "keyboard");

                // Ctrl+O => Media Browser
                if (e.Key == Key.O)
                    return OpenMediaBrowserV1.Execute(source: "keyboard");

                // Ctrl+, => Settings window
                if (e.Key == Key.OemComma)
                    return OpenSettingsWindowV1.Execute(source: "keyboard");

                // Ctrl+N => Standard card spawn
                if (e.Key == Key.N)
                    return SpawnStandardCardV1.Execute(source: "keyboard");

                // An unmapped Ctrl key returns false so the control keeps its native behaviour.
                return false;
            }

            // 2) Delete = delete selected cards on canvas
            if (e.Key == Key.Delete)
            {
                if (inTextInput) return false;
                // Null context means no card guard; with one, a false guard blocks deletion.
                if (context != null && !context.CanDeleteSelectedCards()) return false;
                return DeleteSelectedCardsV1.Execute(source: "keyboard");
            }

            return false;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "[QOL_ROUTER_FAIL] Key={Key} Mods={Mods}", e.Key, Keyboard.Modifiers);
            return false;
        }
    }

    /// <summary>
    /// ComboBox counts as text input even when not editable, so Delete and Ctrl+A never act while
    /// one has focus.
    /// </summary>
    static bool IsTextInputActiveFallback()
    {
        var fe = Keyboard.FocusedElement as DependencyObject;
        if (fe == null) return false;

        return fe is TextBoxBase
            || fe is PasswordBox
            || fe is ComboBox;
    }

    static Window? GetActiveWindowFallback()
    {
        try
        {
            if (Application.Current == null) return null;

            // Returns the first active window in collection order; null when none is active.
            foreach (Window w in Application.Current.Windows)
            {
                if (w != null && w.IsActive) return w;
            }
        }
        catch { }

        return null;
    }
}
