/*
 * Builds an immutable hint record, and the constructor also writes the hint to Serilog at the
 * level that matches its HintLevel, so creating an instance is itself the logging step.
 */
using System;
using Serilog;

namespace RalmeDor.Core.Events
{
    public sealed class EngineHintEvent
    {
        public string Message { get; }
        public string Code { get; }
        public HintLevel Level { get; }
        /// <summary>
        /// Captured once at construction, in local time.
        /// </summary>
        public DateTime Timestamp { get; } = DateTime.Now;

        public EngineHintEvent(string message, string code = "INFO", HintLevel level = HintLevel.Info)
        {
            // A null message becomes empty, but code is stored as given and may be null.
            Message = message ?? string.Empty;
            Code = code;
            Level = level;

            switch (level)
            {
                case HintLevel.Info:
                    Log.Information("[HINT] {Code} {Message}", Code, Message);
                    break;
                case HintLevel.Warning:
                    Log.Warning("[HINT] {Code} {Message}", Code, Message);
                    break;
                case HintLevel.Error:
                    Log.Error("[HINT] {Code} {Message}", Code, Message);
                    break;
                // Any HintLevel outside Info, Warning and Error is logged at Debug.
                default:
                    Log.Debug("[HINT] {Code} {Message}", Code, Message);
                    break;
            }
        }

        /// <summary>
        /// Example: "[14:03:07] (Warning) INFO: disk low".
        /// </summary>
        public override string ToString()
            => $"[{Timestamp:HH:mm:ss}] ({Level}) {Code}: {Message}";
    }
}
