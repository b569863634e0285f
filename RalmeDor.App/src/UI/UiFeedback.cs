/*
 * Routes status-bar text, progress and toast popups from any thread to the UI. Init captures the
 * toast host grid, status text, progress bar and the host's dispatcher; until then every call
 * returns without effect because the dispatcher field is null. Each update is queued on that
 * dispatcher at Background priority and runs later, so callers never wait for the UI. Delayed
 * status reverts share a counter, so only the most recently scheduled revert clears the status.
 * Failures are logged and swallowed rather than thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Serilog;

namespace RalmeDor.App.UI;

public static class UiFeedback
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "UI.UiFeedback");

    private static Grid? _toastHost;
    private static TextBlock? _statusText;
    private static ProgressBar? _statusProgress;
    private static Dispatcher? _ui;
    /// <summary>
    /// Incremented for each scheduled revert; a pending revert acts only if it still matches the
    /// latest value.
    /// </summary>
    private static int _statusToken;

    /// <summary>
    /// Must run once with the UI controls before other calls have any effect. A failure is only
    /// logged and can leave the fields partly assigned.
    /// </summary>
    public static void Init(Grid toastHost, TextBlock statusText, ProgressBar statusProgress)
    {
        try
        {
            _toastHost = toastHost;
            _statusText = statusText;
            _statusProgress = statusProgress;
            _ui = toastHost.Dispatcher;
            // Goes through the normal queued path, so it shows "Ready" and hides the progress bar.
            SetStatus("Ready", null);
            Log.Information(
                "[UI_FEEDBACK_INIT] Ready. ToastHost={Host} StatusText={Text} Progress={Progress}",
                toastHost.Name,
                statusText.Name,
                statusProgress.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UI_FEEDBACK_INIT_FAIL]");
        }
    }

    /// <summary>
    /// With autoRevertSeconds the status goes back to "Ready" after that many seconds.
    /// </summary>
    public static void SetStatus(string? text, double? progress01 = null, double? autoRevertSeconds = null)
    {
        try
        {
            if (_ui is null)
            {
                return;
            }

            // A null, zero or negative value schedules no revert. Without one, a revert scheduled
            // by an earlier call can still clear this new status, because only ClearStatusAfter
            // bumps the token.
            if (autoRevertSeconds is > 0)
            {
                ClearStatusAfter(TimeSpan.FromSeconds(autoRevertSeconds.Value));
            }

            // The queued operation is discarded, so the caller returns before the controls change.
            _ = _ui.InvokeAsync(() =>
            {
                try
                {
                    // Null or whitespace text shows "Ready"; other text is trimmed.
                    var normalized = string.IsNullOrWhiteSpace(text) ? "Ready" : text!.Trim();
                    if (_statusText is not null)
                    {
                        _statusText.Text = normalized;
                        _statusText.Visibility = Visibility.Visible;
                    }

                    if (_statusProgress is not null)
                    {
                        if (progress01.HasValue)
                        {
                            // Clamps to 0–1, with NaN or infinity read as 0, then scales by 100:
                            // 0.42 gives 42, 1.3 gives 100 and -0.2 gives 0.
                            var normalizedProgress = progress01.Value;
                            if (double.IsNaN(normalizedProgress) || double.IsInfinity(normalizedProgress))
                            {
                                normalizedProgress = 0.0;
                            }
                            if (normalizedProgress < 0.0)
                            {
                                normalizedProgress = 0.0;
                            }
                            if (normalizedProgress > 1.0)
                            {
                                normalizedProgress = 1.0;
                            }

                            _statusProgress.Value = normalizedProgress * 100.0;
                            _statusProgress.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // No progress value resets and hides the bar rather than leaving the
                            // last value visible.
                            _statusProgress.Value = 0;
                            _statusProgress.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[UI_FEEDBACK_SET_STATUS_FAIL]");
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UI_FEEDBACK_SET_STATUS_OUTER_FAIL]");
        }
    }

    public static void ClearStatus()
    {
        SetStatus("Ready", null);
    }

    /// <summary>
    /// For example, a 5 s revert at t=0 takes token 1 and one at t=2 takes token 2. The first wakes
    /// at t=5, sees 2 and exits; the second clears at t=7.
    /// </summary>
    public static void ClearStatusAfter(TimeSpan delay)
    {
        var token = Interlocked.Increment(ref _statusToken);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                if (token != _statusToken)
                {
                    return;
                }

                // Goes through SetStatus without a revert time, so it does not change the token.
                ClearStatus();
            }
            catch
            {
                // Ignore delayed cleanup failures.
            }
        });
    }

    /// <summary>
    /// Blank messages and calls before Init are ignored.
    /// </summary>
    public static void Toast(string message)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(message) || _ui is null || _toastHost is null)
            {
                return;
            }

            _ = _ui.InvokeAsync(() =>
            {
                try
                {
                    // Counts every element on the host, interactive toasts included. The new
                    // toast's bottom margin is 48 + 54 per element, so two existing toasts give
                    // 156.
                    var activeToastCount = _toastHost.Children.OfType<FrameworkElement>().Count();
                    var toast = new Views.Components.ObdemexToast(message)
                    {
                        Margin = new System.Windows.Thickness(0, 0, 0, 48 + (activeToastCount * 54))
                    };
                    _toastHost.Children.Add(toast);

                    // When a plain toast unloads, the host stops taking mouse input unless an
                    // interactive toast is still on it, so clicks pass through to the UI
                    // underneath.
                    toast.Unloaded += (_, _) =>
                    {
                        try
                        {
                            if (_toastHost is null)
                            {
                                return;
                            }

                            if (_toastHost.Children.OfType<RalmeDor.App.Views.Components.HUD.InteractiveToast>().Any())
                            {
                                return;
                            }

                            _toastHost.IsHitTestVisible = false;
                        }
                        catch
                        {
                            // Ignore toast-host cleanup failures.
                        }
                    };
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[UI_FEEDBACK_TOAST_FAIL]");
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UI_FEEDBACK_TOAST_OUTER_FAIL]");
        }
    }

    public static void InteractiveToast(
        string title,
        string message,
        string actionLabel,
        Func<Task> callback,
        string? secondaryActionLabel = null,
        Func<Task>? secondaryCallback = null)
        => ShowInteractiveToast(title, message, actionLabel, callback, secondaryActionLabel, secondaryCallback);

    /// <summary>
    /// Same as the other overload with the title fixed to "Publish ready".
    /// </summary>
    public static void InteractiveToast(
        string message,
        string actionLabel,
        Func<Task> callback,
        string? secondaryActionLabel = null,
        Func<Task>? secondaryCallback = null)
        => ShowInteractiveToast("Publish ready", message, actionLabel, callback, secondaryActionLabel, secondaryCallback);

    private static void ShowInteractiveToast(
        string title,
        string message,
        string actionLabel,
        Func<Task> callback,
        string? secondaryActionLabel,
        Func<Task>? secondaryCallback)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(message) || _ui is null || _toastHost is null)
            {
                return;
            }

            _ = _ui.InvokeAsync(() =>
            {
                try
                {
                    var activeToastCount = _toastHost.Children.OfType<FrameworkElement>().Count();
                    // Enables hit testing so the toast's action buttons can be clicked; the
                    // Unloaded handler on plain toasts is what turns it off again.
                    _toastHost.IsHitTestVisible = true;

                    var toast = new Views.Components.HUD.InteractiveToast(
                        title,
                        message,
                        actionLabel,
                        callback,
                        secondaryActionLabel,
                        secondaryCallback)
                    {
                        Margin = new System.Windows.Thickness(0, 0, 0, 22 + (activeToastCount * 128))
                    };
                    _toastHost.Children.Add(toast);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[UI_FEEDBACK_INTERACTIVE_TOAST_FAIL]");
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[UI_FEEDBACK_INTERACTIVE_TOAST_OUTER_FAIL]");
        }
    }
}
