/*
 * Thin wrapper over Serilog's static logger that tags each event with a Component property taken
 * from one static field. SetComponent changes that field for every caller on every thread. The tag
 * on a log line is therefore the component that set it last, which is why callers set it right
 * before logging.
 */
namespace RalmeDor.Core.Infrastructure
{
    using Serilog;
    using System;

    public static class EngineLog
    {
        private static string _component = "General";

        public static void SetComponent(string name)
        {
            // A null or blank name resets the tag to "General".
            _component = string.IsNullOrWhiteSpace(name) ? "General" : name;
        }

        public static void Debug(string message, params (string Key, object Value)[] ctx)
        {
            // Each key/value pair is added as a property with destructuring enabled, so objects
            // are logged by their structure rather than by ToString.
            var log = Serilog.Log.ForContext("Component", _component);
            if (ctx != null)
                foreach (var (k, v) in ctx)
                    log = log.ForContext(k, v, true);

            log.Debug(message);
        }

        public static void Info(string message, params (string Key, object Value)[] ctx)
        {
            Serilog.Log.ForContext("Component", _component).Information(message);
        }

        public static void Warn(string message, params (string Key, object Value)[] ctx)
        {
            Serilog.Log.ForContext("Component", _component).Warning(message);
        }

        public static void Error(string message, params (string Key, object Value)[] ctx)
        {
            Serilog.Log.ForContext("Component", _component).Error(message);
        }

        public static void Error(Exception ex, string message, string mediaFolder, params (string Key, object Value)[] ctx)
        {
            Serilog.Log.ForContext("Component", _component).Error(ex, message);
        }

        public static void Fatal(string message, params (string Key, object Value)[] ctx)
        {
            Serilog.Log.ForContext("Component", _component).Fatal(message);
        }
    }
}
