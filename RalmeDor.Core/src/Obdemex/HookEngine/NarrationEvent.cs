/*
 * Holds one detected narration event: its type, its time span with a duration that is never
 * negative, and its confidence, trigger text, reason and importance.
 */
using System;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class NarrationEvent
{
    public NarrationEventType Type { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    public double Confidence { get; set; } = 0.5;
    public string TriggerText { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public double ImportanceScore { get; set; } = 0.5;
}
