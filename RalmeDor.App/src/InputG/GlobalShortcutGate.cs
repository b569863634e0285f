/*
 * Turns application-wide key presses into quick-action shortcuts. Install hooks WPF input once,
 * either through InputManager.PreProcessInput or, failing that, a PreviewKeyDown class handler on
 * every Window. Both hooks feed RouteKey. RouteKey filters the event, drops re-entrant and
 * duplicate deliveries, and hands the key to a shared QoLActionRouter with the default context. It
 * then decides the event's Handled flag from the router result and writes throttled diagnostic
 * logs for notable keys.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RalmeDor.App.QoL;
using RalmeDor.App.ObdemexCanvas;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App.InputG;

public static class GlobalShortcutGate
{
    /// <summary>
    /// Set before hooking so a second Install call never subscribes the same handler twice; it
    /// stays true even when hooking throws.
    /// </summary>
    private static bool _installed;

    // Prevent recursion if handlers trigger another KeyDown/PreviewKeyDown
    private static int _routingDepth;

    // PreProcessInput and window-level handlers may both see the same key event.
    // Keep only one candidate per timestamp/key/modifier tuple.
    private static int _lastTimestamp;
    /// <summary>
    /// Last routed key, after Key.System has been unwrapped, so it compares equal across hooks.
    /// </summary>
    private static Key _lastKey;
    private static ModifierKeys _lastMods;

    /// <summary>
    /// One router instance shared by all routed keys.
    /// </summary>
    private static readonly QoLActionRouter Router = new();
    /// <summary>
    /// Passing a real context turns on the router's CanDeleteSelectedCards guard, which it skips
    /// when the context is null.
    /// </summary>
    private static readonly IQoLShortcutContext DefaultContext = new DefaultQoLShortcutContext();

    /// <summary>
    /// Built on every access, so it always uses whatever Serilog.Log logger is configured at the
    /// time of the call.
    /// </summary>
    private static ILogger LogNow =>
        Serilog.Log.ForContext(typeof(GlobalShortcutGate));

    public static void Install()
    {
        if (_installed) return;
        _installed = true;

        try
        {
            var mgr = InputManager.Current;

            // Primary: WPF InputManager.PreProcessInput
            if (mgr != null)
            {
                // Sees every staged input before any element's routed handlers, so shortcuts fire
                // even when a focused control later marks the key handled.
                mgr.PreProcessInput += OnPreProcessInput;

                LogNow.Information(
                    "[GLOBAL_SHORTCUT_GATE][INSTALLED] Owner=InputManager.PreProcessInput " +
                    "Router=QoLActionRouter");
            }
            else
            {
                // Fallback: attach to Window-type PreviewKeyDown class handler.
                EventManager.RegisterClassHandler(
                    typeof(Window),
                    Keyboard.PreviewKeyDownEvent,
                    new KeyEventHandler(OnAnyWindowPreviewKeyDown),
                    handledEventsToo: true);

                // handledEventsToo above lets this path still see keys a child control already
                // handled, matching the primary path as closely as a class handler can.
                LogNow.Warning(
                    "[GLOBAL_SHORTCUT_GATE][INSTALLED_FALLBACK] InputManager.Current is null. " +
                    "Using Window PreviewKeyDown class handler.");
            }
        }
        catch (Exception ex)
        {
            LogNow.Error(ex,
                "[GLOBAL_SHORTCUT_GATE][INSTALL_FAIL] " +
                "Fix=Verify App.OnStartup calls Install() and WPF InputManager is available.");
        }
    }

    private static void OnPreProcessInput(object? sender, PreProcessInputEventArgs e)
    {
        // We only care about keyboard events.
        try
        {
            // PreProcessInput also carries mouse, stylus and KeyUp items; anything not a
            // KeyEventArgs is dropped here.
            if (e?.StagingItem?.Input is not KeyEventArgs kea) return;

            // Only route Preview events; the actual KeyDown will arrive later.
            if (kea.RoutedEvent != Keyboard.PreviewKeyDownEvent) return;

            RouteKey(kea);
        }
        catch (Exception ex)
        {
            LogNow.Error(ex,
                "[GLOBAL_SHORTCUT_GATE][PREPROCESS_FAIL] Fix=Check PreProcessInput staging item types.");
        }
    }

    /// <summary>
    /// Fallback entry point registered for Window; it goes straight into the same filtering as the
    /// primary hook.
    /// </summary>
    private static void OnAnyWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        RouteKey(e);
    }

    private static void RouteKey(KeyEventArgs e)
    {
        if (e == null) return;

        // Scope to active windows only.
        try
        {
            // Keys arriving while no window of this application is active are ignored, so
            // background input never triggers actions. Any failure while enumerating windows also
            // drops the key.
            var hasActive = false;
            if (Application.Current != null)
            {
                foreach (Window w in Application.Current.Windows)
                {
                    if (w != null && w.IsActive)
                    {
                        hasActive = true;
                        break;
                    }
                }
            }
            if (!hasActive) return;
        }
        catch { return; }

        // Ignore pure modifier events (Key.LeftCtrl, etc.)
        if (e.Key is Key.LeftAlt or Key.RightAlt or
            Key.LeftCtrl or Key.RightCtrl or
            Key.LeftShift or Key.RightShift or
            Key.LWin or Key.RWin) return;

        // Re-entrancy guard
        if (Interlocked.Increment(ref _routingDepth) != 1)
        {
            // Undo this call's own increment so the outer RouteKey's finally leaves the counter at
            // zero.
            Interlocked.Decrement(ref _routingDepth);
            return;
        }

        try
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; unwrapping
            // makes Alt+S compare as S.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Falls back to the static Keyboard state when the event carries no device.
            var mods = e.KeyboardDevice?.Modifiers ?? Keyboard.Modifiers;

            // Avoid duplicate routing when the same key event is exposed by multiple hooks.
            if (e.Timestamp == _lastTimestamp && key == _lastKey && mods == _lastMods)
                return;

            // Example: PreProcessInput and the class handler both deliver Timestamp 5000, Key.S,
            // Control; the first call stores the tuple and the second returns above. This early
            // return still runs the finally decrement.
            _lastTimestamp = e.Timestamp;
            _lastKey = key;
            _lastMods = mods;

            // Capture pre-handled state (some child controls handle Delete/Ctrl+...)
            var preHandled = e.Handled;

            // If a child control already intercepted (e.g., RenderQueueWindow),
            // allow this global gate to bypass that handling.
            if (preHandled)
                e.Handled = false;

            // Route through the QoL router
            var routerHandled = Router.TryHandle(e, DefaultContext);

            // A key the router acts on is always marked handled, so the focused control never also
            // processes it.
            if (routerHandled)
            {
                e.Handled = true;
            }
            else
            {
                // When the router declines, the original state comes back, so the gate never
                // leaves a control's handled key unhandled.
                e.Handled = preHandled;
            }

            // Only acted-on keys and Enter, Escape and Delete are logged, keeping ordinary typing
            // out of the log.
            if (routerHandled || key is Key.Enter or Key.Escape or Key.Delete)
            {
                // The focused element's type name is part of the throttle key, so the same key in
                // different controls or with a different result is throttled separately.
                var focus = Keyboard.FocusedElement?.GetType().Name ?? "null";
                var actionKey = $"Shortcut:{key}:{mods}:{focus}:{routerHandled}";
                var window = TimeSpan.FromSeconds(10);
                // When LogThrottle allows a log for this key within the 10-second window and
                // reports suppressed entries, a throttle summary is written before the debug line.
                if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(actionKey, window, out var suppressed))
                {
                    if (suppressed > 0)
                    {
                        LogNow.Information(
                            "[GLOBAL_SHORTCUT_GATE][KEY_THROTTLE] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}",
                            key, suppressed, window.TotalSeconds);
                    }

                    LogNow.Debug(
                        "[GLOBAL_SHORTCUT_GATE][KEY] Key={Key} Mods={Mods} " +
                        "PreHandled={PreHandled} RouterHandled={RouterHandled} " +
                        "Focus={Focus}",
                        key, mods,
                        preHandled, routerHandled,
                        focus);
                }
            }
        }
        catch (Exception ex)
        {
            LogNow.Error(ex,
                "[GLOBAL_SHORTCUT_GATE][ROUTE_FAIL] " +
                "Fix=Check QoLActionRouter and context guards.");
        }
        finally
        {
            Interlocked.Decrement(ref _routingDepth);
        }
    }

    /// <summary>
    /// Lets UI code reuse the shortcut's dock-opening action. The action shown returns false on
    /// both its paths, and exceptions also yield false.
    /// </summary>
    public static bool OpenRankingDockToolsFromUi(string source)
    {
        try
        {
            return RalmeDor.App.QoL.Actions.OpenRankingDockToolsV1.Execute(source);
        }
        catch (Exception ex)
        {
            LogNow.Error(ex, "[GLOBAL_SHORTCUT_GATE][UI_DOCK_OPEN_FAIL] Source={Source} Fix=Verify OpenRankingDockToolsV1.", source);
            return false;
        }
    }
}
