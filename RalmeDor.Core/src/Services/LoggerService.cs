using System;
using System.Threading.Tasks;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// Category-tagged logging on top of the static Serilog logger; the category becomes the
    /// Component property of each entry.
    /// </summary>
    public static class LoggerService
    {
        private static Serilog.ILogger For(string category) =>
            Serilog.Log.ForContext("Component", string.IsNullOrWhiteSpace(category) ? "General" : category);

        public static void LogDebug(string category, string message) => For(category).Debug(message);

        public static void LogInfo(string category, string message) => For(category).Information(message);

        public static void LogWarning(string category, string message, Exception? ex = null) => For(category).Warning(ex, message);

        public static void LogError(string category, string message, Exception? ex = null) => For(category).Error(ex, message);

        public static Task LogInfoAsync(string category, string message)
        {
            LogInfo(category, message);
            return Task.CompletedTask;
        }

        public static Task LogWarningAsync(string category, string message, Exception? ex = null)
        {
            LogWarning(category, message, ex);
            return Task.CompletedTask;
        }

        public static Task LogErrorAsync(string category, string message, Exception? ex = null)
        {
            LogError(category, message, ex);
            return Task.CompletedTask;
        }
    }
}
