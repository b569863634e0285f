/*
 * Saves whatever the active window holds by handing off to that window's own IQoLSaveTargetV1
 * implementation. Execute answers at once whether a save was started. The save itself runs as a
 * detached task whose outcome is only logged.
 */
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace RalmeDor.App.QoL.Actions;

/// <summary>
/// Save SSOT for the currently active window/panel.
/// No ad-hoc: delegates to IQoLSaveTargetV1 implemented by the active window.
/// </summary>
internal static class SaveActiveWindowV1
{
    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "QoL.SaveActiveWindowV1");

    public static bool Execute(Window? activeWindow, string source)
    {
        try
        {
            if (activeWindow is null) return false;

            if (activeWindow is IQoLSaveTargetV1 saveTarget)
            {
                // The task is discarded, so true means the save was started, not that it
                // succeeded. RunAsync catches its own exceptions, so a failed save is never left
                // unobserved.
                _ = RunAsync(saveTarget, activeWindow, source);
                return true;
            }

            Log.Debug("[QOL_SAVE] Ignored: active window does not implement IQoLSaveTargetV1. Window={Window}", activeWindow.GetType().Name);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SAVE_FAIL] Source={Source}", source);
            return false;
        }
    }

    private static async Task RunAsync(IQoLSaveTargetV1 saveTarget, Window win, string source)
    {
        try
        {
            Log.Information("[QOL_SAVE] Save requested. Window={Window} Source={Source}", win.GetType().Name, source);

            // ConfigureAwait(true) resumes on the captured synchronization context, so the logging
            // after the await runs back in the caller's context, such as the WPF dispatcher.
            var ok = await saveTarget.TrySaveAsync(source).ConfigureAwait(true);

            if (ok) Log.Information("[QOL_SAVE_OK] Window={Window}", win.GetType().Name);
            else Log.Warning("[QOL_SAVE_NOOP] Save returned false. Window={Window}", win.GetType().Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SAVE_ASYNC_FAIL] Window={Window} Source={Source}", win.GetType().Name, source);
        }
    }
}
