/*
 * Holds a command's target card, its origin and its creation time, and none of these change after
 * construction. A blank source becomes "Unknown", a null detail becomes empty, and Timestamp is
 * the local time at construction.
 */
using System;

namespace RalmeDor.Core.Infrastructure
{
    public sealed class EngineCommandContext
    {
        public Guid? TargetCardId { get; }
        public DateTime Timestamp { get; }
        public string Source { get; }
        public string Detail { get; }

        public EngineCommandContext(Guid? targetCardId, string source, string detail = "")
        {
            TargetCardId = targetCardId;
            Source = string.IsNullOrWhiteSpace(source) ? "Unknown" : source;
            Detail = detail ?? string.Empty;
            Timestamp = DateTime.Now;
        }

        public override string ToString()
        {
            var targetStr = TargetCardId?.ToString() ?? "None";
            // The time is printed with milliseconds, for example At=14:05:09.123, and a null
            // target is printed as None.
            return $"Card={targetStr}, Source={Source}, Detail={Detail}, At={Timestamp:HH:mm:ss.fff}";
        }
    }
}
