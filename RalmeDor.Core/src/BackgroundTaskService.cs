using System;
using System.Threading.Tasks;
using RalmeDor.Core.Services;

namespace RalmeDor.Core
{
    /// <summary>
    /// Background task helper for offloading long-running operations to the thread pool.
    /// </summary>
    public static class BackgroundTaskService
    {
        /// <summary>
        /// Runs an async task on the thread pool via Task.Run, logging start, completion and errors.
        /// </summary>
        public static async Task RunAsync(
            string name,
            Func<Task> task,
            Action<Exception>? onError = null,
            Action? onCompleted = null)
        {
            // Exceptions from the task, and from onCompleted, are caught here, logged and handed
            // to onError, so the returned Task never faults unless onError itself throws.
            try
            {
                LoggerService.LogInfo("BackgroundTaskService", $"Starting background task: {name}");
                // Task.Run with a Func<Task> unwraps the inner task, so the completion log waits
                // for the whole async operation, not just its first synchronous part.
                await Task.Run(task);
                LoggerService.LogInfo("BackgroundTaskService", $"Completed background task: {name}");
                onCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("BackgroundTaskService", $"Error in task: {name}", ex);
                onError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Runs a synchronous operation in the background thread pool.
        /// Useful for CPU-intensive or blocking I/O operations.
        /// </summary>
        public static async Task RunSyncAsync(
            string name,
            Action action,
            Action<Exception>? onError = null,
            Action? onCompleted = null)
        {
            // Same contract as RunAsync: failures are logged and passed to onError instead of
            // rethrown, so awaiting callers never see the exception.
            try
            {
                LoggerService.LogInfo("BackgroundTaskService", $"Starting background task: {name}");
                await Task.Run(action);
                LoggerService.LogInfo("BackgroundTaskService", $"Completed background task: {name}");
                onCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("BackgroundTaskService", $"Error in task: {name}", ex);
                // onError runs on whatever thread resumed after the await, so UI callers may need
                // to marshal back to the dispatcher.
                onError?.Invoke(ex);
            }
        }
    }
}
