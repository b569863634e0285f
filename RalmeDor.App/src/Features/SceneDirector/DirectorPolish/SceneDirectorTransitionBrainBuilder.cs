/*
 * Turns a story's image boundaries into up to four transition suggestions for the Scene Director
 * timeline. Build works out a duration and gets the boundary slots in time order. It finds the
 * slot nearest the playhead and collects the enabled transition events the controller reports as
 * visible. Each slot then passes through a chain of static helpers: a role from script beat zones
 * or from its position, a recommendation from that role, then an effect id, direction and
 * strength, and finally a coverage check against the existing transitions. The summary headline
 * counts the uncovered slots.
 */
namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

/// <summary>
/// Builds beginner-facing transition recommendations from real boundaries, script beats, playhead, and existing transition events.
/// No mock data: no story or boundary means no Transition Brain slots.
/// </summary>
public sealed class SceneDirectorTransitionBrainBuilder
{
    public SceneDirectorTransitionBrainSummary Build(
        SceneDirectorSessionController controller,
        Core.Obdemex.Models.VideoStory.VideoStoryCardData story,
        SceneDirectorScriptBeatSummary beats)
    {
        if (controller is null || story is null)
            return SceneDirectorTransitionBrainSummary.Empty;

        var duration = ResolveDuration(controller, story);
        // Sorting matters because index 0 is treated as the first boundary and the last index as
        // the final one when roles and recommendations are picked.
        var boundarySlots = SceneDirectorBoundarySlotService.BuildSlots(story, requestedWindowSeconds: 0.82, duration)
            .OrderBy(x => x.BoundaryTimeSeconds)
            .ToList();

        if (boundarySlots.Count == 0)
            return SceneDirectorTransitionBrainSummary.Empty;

        var playhead = controller.SessionState.PlayheadSeconds;
        var transitions = controller.GetVisibleEvents()
            .OfType<Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent>()
            .Where(x => x.IsEnabled)
            .ToList();

        // The closest index is searched across all slots, not only the four kept. If it is 4 or
        // later, no kept slot is marked closest and the next step falls back to "Pick the nearest
        // boundary".
        var closestIndex = ResolveClosestIndex(boundarySlots, playhead);
        // Index and total come from the full list. With six boundaries the fourth kept slot has
        // index 3 of 6, so it never gets the last-position Payoff or Clean landing treatment.
        var slots = boundarySlots
            .Select((slot, index) => BuildSlot(slot, index, boundarySlots.Count, closestIndex, transitions, beats))
            .Take(4)
            .ToList();

        // Only the kept slots are counted, so uncovered boundaries past the fourth never appear in
        // the headline.
        var missing = slots.Count(x => !x.HasTransition);
        var headline = missing == 0
            ? "Transitions covered"
            : $"Transitions need {missing} boundary move(s)";
        var detail = missing == 0
            ? "Every visible boundary already has a Scene Director transition. Preview before adding more noise."
            : "Use boundary chips to jump to the real image cuts. Draw the gesture there, not somewhere random on the timeline.";
        var next = slots.FirstOrDefault(x => x.IsClosest)?.RecommendationLabel ?? "Pick the nearest boundary";

        return new SceneDirectorTransitionBrainSummary(headline, detail, "Suggested next: " + next, slots);
    }

    private static SceneDirectorTransitionBrainSlot BuildSlot(
        SceneDirectorBoundarySlot slot,
        int index,
        int total,
        int closestIndex,
        IReadOnlyList<Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent> transitions,
        SceneDirectorScriptBeatSummary beats)
    {
        var role = ResolveRole(slot, index, total, beats);
        var recommendation = ResolveRecommendation(role, index, total);
        var effectId = ResolveEffectId(recommendation);
        var direction = ResolveDirection(recommendation, index);
        // The duration is floored at 0.18s. A slot from 2.00 to 2.10 gets 0.18, shown as "0.2s" in
        // the current culture's format.
        var duration = Math.Max(0.18, slot.EndSeconds - slot.StartSeconds);
        var strength = ResolveStrength(role, index, total);
        // A slot counts as covered when the transition names the same start and end media units,
        // or starts within 0.22s of the slot start. For example, a slot starting at 5.00 is
        // covered by a transition starting at 5.20.
        var hasTransition = transitions.Any(x => IsSameBoundary(x, slot) || Math.Abs(x.StartTimeSeconds - slot.StartSeconds) <= 0.22);

        return new SceneDirectorTransitionBrainSlot(
            Index: index,
            BoundaryLabel: BuildBoundaryLabel(slot),
            TimeLabel: FormatSeconds(slot.BoundaryTimeSeconds),
            RecommendationLabel: hasTransition ? "Covered" : recommendation,
            EffectId: effectId,
            DirectionHint: direction,
            DurationLabel: $"{duration:0.0}s",
            StrengthLabel: strength,
            BoundaryTimeSeconds: slot.BoundaryTimeSeconds,
            StartSeconds: slot.StartSeconds,
            EndSeconds: slot.EndSeconds,
            HasTransition: hasTransition,
            IsClosest: index == closestIndex);
    }

    private static string ResolveRole(SceneDirectorBoundarySlot slot, int index, int total, SceneDirectorScriptBeatSummary beats)
    {
        // The first zone containing the boundary time wins. When Zones is null or no zone matches,
        // the role falls back to the slot's position.
        var beatZone = beats.Zones?.FirstOrDefault(x => x.Contains(slot.BoundaryTimeSeconds));
        if (beatZone is not null)
            return beatZone.RoleLabel;

        // With a single boundary, index 0 returns Hook before the Payoff check is reached.
        if (index == 0) return "Hook";
        if (index >= total - 1) return "Payoff";
        return "Build";
    }

    private static string ResolveRecommendation(string role, int index, int total)
    {
        if (role.Equals("Reveal", StringComparison.OrdinalIgnoreCase)) return "Reveal impact";
        // Position overrides role. The last index becomes "Clean landing" unless its role is
        // Reveal. A lone boundary gets role Hook, but this line still gives it Clean landing.
        if (role.Equals("Payoff", StringComparison.OrdinalIgnoreCase) || index >= total - 1) return "Clean landing";
        if (role.Equals("Hook", StringComparison.OrdinalIgnoreCase) || index == 0) return "Forward push";
        if (role.Equals("Escalation", StringComparison.OrdinalIgnoreCase)) return "Diagonal tear";
        return "Smooth gate";
    }

    private static string ResolveEffectId(string recommendation)
    {
        // Substring matches map "Reveal impact" and "Diagonal tear" to the diagonal tear effect.
        // "Clean landing" and "Smooth gate" both fall through to the gate effect.
        if (recommendation.Contains("Diagonal", StringComparison.OrdinalIgnoreCase) ||
            recommendation.Contains("Reveal", StringComparison.OrdinalIgnoreCase))
            return "VS|Transition.SD.DiagonalTear";

        if (recommendation.Contains("Forward", StringComparison.OrdinalIgnoreCase))
            return "VS|Transition.SD.ForwardPush";

        return "VS|Transition.SD.Gate";
    }

    private static string ResolveDirection(string recommendation, int index)
    {
        // Index parity alternates the direction. A diagonal at index 2 gives DownRight and one at
        // index 3 gives UpRight, while a gate at index 1 gives Down.
        if (recommendation.Contains("Diagonal", StringComparison.OrdinalIgnoreCase) ||
            recommendation.Contains("Reveal", StringComparison.OrdinalIgnoreCase))
            return index % 2 == 0 ? "DownRight" : "UpRight";

        if (recommendation.Contains("Forward", StringComparison.OrdinalIgnoreCase))
            return "Right";

        return index % 2 == 0 ? "Up" : "Down";
    }

    private static string ResolveStrength(string role, int index, int total)
    {
        // The last position is Bold whatever its role, which matches the Clean landing chosen for
        // it.
        if (role.Equals("Reveal", StringComparison.OrdinalIgnoreCase) ||
            role.Equals("Payoff", StringComparison.OrdinalIgnoreCase) ||
            index >= total - 1)
            return "Bold";

        if (role.Equals("Hook", StringComparison.OrdinalIgnoreCase) || index == 0)
            return "Balanced";

        return "Subtle";
    }

    private static bool IsSameBoundary(Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent transition, SceneDirectorBoundarySlot slot)
    {
        // Both ends must match, ignoring case.
        return string.Equals(transition.BoundaryStartMediaUnitId, slot.StartToken, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(transition.BoundaryEndMediaUnitId, slot.EndToken, StringComparison.OrdinalIgnoreCase);
    }

    private static int ResolveClosestIndex(IReadOnlyList<SceneDirectorBoundarySlot> slots, double playhead)
    {
        var closest = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < slots.Count; i++)
        {
            var distance = Math.Abs(slots[i].BoundaryTimeSeconds - playhead);
            // Strict less-than keeps the earlier slot on a tie. With boundaries at 2.0 and 4.0 and
            // the playhead at 3.0, the result is index 0.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                closest = i;
            }
        }

        return closest;
    }

    private static string BuildBoundaryLabel(SceneDirectorBoundarySlot slot)
    {
        return CleanToken(slot.StartToken) + " → " + CleanToken(slot.EndToken);
    }

    private static string CleanToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return "?";

        // "Node:3" becomes "Image 3". Blank tokens show "?".
        return token.Replace("Node:", "Image ", StringComparison.OrdinalIgnoreCase).Trim();
    }

    private static string FormatSeconds(double seconds)
    {
        // The invariant culture keeps a dot as the decimal separator, so 12.34 becomes "12.3s".
        return seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
    }

    private static double ResolveDuration(SceneDirectorSessionController controller, Core.Obdemex.Models.VideoStory.VideoStoryCardData story)
    {
        // The longest of the session, narration and story-end durations is used. The 0.001 floor
        // keeps it positive when all three are zero.
        return Math.Max(0.001, Math.Max(controller.SessionState.TotalDurationSeconds, Math.Max(story.NarrationDurationSeconds, story.StoryEndSeconds)));
    }
}
