using System;
using System.Globalization;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Scheduling.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Suggests the next release slot from a fixed heuristic: the next evening slot (18:30 local) that
/// is at least one hour away.
/// </summary>
public sealed class PublishSuggestionEngine
{
    private static readonly TimeSpan EveningSlot = new(18, 30, 0);
    private static readonly TimeSpan MinimumLead = TimeSpan.FromHours(1);

    public PublishSuggestion BuildPublishSuggestion() => BuildPublishSuggestion(DateTime.Now);

    public PublishSuggestion BuildPublishSuggestion(DateTime nowLocal)
    {
        var slot = nowLocal.Date.Add(EveningSlot);
        // If the time is past 18:30 or less than an hour before it, the slot moves to tomorrow.
        // Example: at 17:45 the lead is 45 minutes, so tomorrow 18:30 is chosen.
        if (slot - nowLocal < MinimumLead)
            slot = slot.AddDays(1);

        var dayLabel = slot.Date == nowLocal.Date
            ? "Today"
            : slot.Date == nowLocal.Date.AddDays(1) ? "Tomorrow" : slot.ToString("ddd dd MMM", CultureInfo.InvariantCulture);

        // Date and Add keep the Kind of nowLocal, and ToUniversalTime treats a Local or
        // Unspecified slot as local time.
        return new PublishSuggestion
        {
            PublishAtUtc = slot.ToUniversalTime(),
            DisplayTimeLabel = $"{dayLabel} {slot:HH:mm}",
            Reason = "early evening is when most viewers scroll Shorts",
            Source = RecommendationSource.Heuristic
        };
    }
}
