using System;
using System.Threading.Tasks;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// Reports exceptions that the caller caught and handled: they are logged as errors with the
    /// place they were caught, and the program goes on.
    /// </summary>
    public static class ExceptionService
    {
        public static Task ReportHandledAsync(Exception ex, string context)
        {
            LoggerService.LogError(string.IsNullOrWhiteSpace(context) ? "HandledException" : context,
                $"Handled exception: {ex?.GetType().Name}: {ex?.Message}", ex);
            return Task.CompletedTask;
        }
    }
}
