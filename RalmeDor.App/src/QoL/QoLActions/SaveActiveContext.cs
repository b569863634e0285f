/*
 * Starts a save on the active window when that window implements IQoLSaveTarget, without waiting
 * for the save to finish. Execute checks the window synchronously and returns true once the save
 * task is started. RunSaveAsync then awaits the target and only logs the result, so the caller
 * never learns whether the save succeeded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Serilog;

namespace RalmeDor.App.QoL.QoLActions;

/// <summary>
/// QoL action: save current context.
/// Intentionally minimal and self-contained.
/// </summary>
internal static class SaveActiveContext
{
    /// <summary>
    /// Returns true if a save request was dispatched (so we marked e.Handled=true).
    /// </summary>
    public static bool Execute(IQoLShortcutContext context, string source)
    {
        try
        {
            // A null context gives no window and therefore false.
            var win = context?.GetActiveWindow();

            if (win == null)
            {
                Log.Debug("[QOL_SAVE] Ignored: no active window. Source={Source}", source);
                return false;
            }

            if (win is not IQoLSaveTarget target)
            {
                Log.Debug("[QOL_SAVE] Ignored: active window does not support IQoLSaveTarget. Window={WindowType} Source={Source}",
                    win.GetType().Name, source);
                return false;
            }

            // The task is discarded on purpose; RunSaveAsync catches its own exceptions, so
            // nothing escapes unobserved. Its code up to the first incomplete await, including the
            // TrySaveAsync call, runs before Execute returns.
            _ = RunSaveAsync(target, win, source);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SAVE_FAIL] Failed to dispatch save. Source={Source}", source);
            return false;
        }
    }

    private static async Task RunSaveAsync(IQoLSaveTarget target, Window win, string source)
    {
        try
        {
            Log.Information("[QOL_SAVE] Save requested. Window={WindowType} Source={Source}",
                win.GetType().Name, source);

            // ConfigureAwait(true) resumes on the captured context, so the logging below runs on
            // the UI thread when Execute was called from it.
            var ok = await target.TrySaveAsync(source).ConfigureAwait(true);

            // A false result is only logged as a warning; the caller already returned true.
            if (ok) Log.Information("[QOL_SAVE_OK] Window={WindowType}", win.GetType().Name);
            else Log.Warning("[QOL_SAVE_NOOP] Save returned false. Window={WindowType}", win.GetType().Name);
        }
        catch (Exception ex)
        {
            // Catches exceptions from TrySaveAsync, whether thrown synchronously or from the
            // awaited task.
            Log.Error(ex, "[QOL_SAVE_ASYNC_FAIL] Save threw. Window={WindowType} Source={Source}",
                win.GetType().Name, source);
        }
    }
}
