/*
 * Turns the wizard's topic, slot count, audience, goal and tone into a plan with a summary line,
 * placeholder item lines and three variant plans. Build normalizes each input first. A blank topic
 * becomes "your topic", slots are clamped to 3–10, a blank audience or goal becomes "General" or
 * "Retention", and an unknown tone becomes "Cinematic". The variants always come in the order A,
 * B, C, and their styles, subtitles and calls to action depend on the normalized goal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingWizardPlanner
{
    /// <summary>
    /// Unset plans keep the "Cinematic" style and the "Comment your #1." call to action.
    /// </summary>
    public sealed class WizardVariantPlan
    {
        public string Label { get; set; } = string.Empty;
        public string StylePreset { get; set; } = "Cinematic";
        public string Subtitle { get; set; } = string.Empty;
        public string HookLine { get; set; } = string.Empty;
        public string FooterCta { get; set; } = "Comment your #1.";
        public string Summary { get; set; } = string.Empty;
    }

    public sealed class WizardPlan
    {
        public string Topic { get; set; } = string.Empty;
        public int SuggestedSlotCount { get; set; } = 5;
        public string SuggestedRawItems { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public List<WizardVariantPlan> Variants { get; set; } = new();
    }

    public WizardPlan Build(string topic, int desiredSlots, string audience, string goal, string tonePreset)
    {
        var safeTopic = string.IsNullOrWhiteSpace(topic) ? "your topic" : topic.Trim();
        var slotCount = ClampSlotCount(desiredSlots);
        var normalizedAudience = string.IsNullOrWhiteSpace(audience) ? "General" : audience.Trim();
        var normalizedGoal = string.IsNullOrWhiteSpace(goal) ? "Retention" : goal.Trim();
        var normalizedTone = NormalizeTone(tonePreset);

        // Tone "Clean", 12 slots, goal "Speed" and a blank audience give "Recommended setup: Clean
        // • 10 spots • speed focused • audience: General.".
        return new WizardPlan
        {
            Topic = safeTopic,
            SuggestedSlotCount = slotCount,
            SuggestedRawItems = BuildSuggestedRawItems(slotCount),
            Summary = $"Recommended setup: {normalizedTone} • {slotCount} spots • {normalizedGoal.ToLowerInvariant()} focused • audience: {normalizedAudience}.",
            Variants =
            {
                BuildVariant("Variant A", safeTopic, slotCount, normalizedAudience, normalizedGoal, normalizedTone, 0),
                BuildVariant("Variant B", safeTopic, slotCount, normalizedAudience, normalizedGoal, normalizedTone, 1),
                BuildVariant("Variant C", safeTopic, slotCount, normalizedAudience, normalizedGoal, normalizedTone, 2)
            }
        };
    }

    /// <summary>
    /// Only variant A uses the tone. B picks "Clean" for goal "Authority" and "Fast Facts"
    /// otherwise, and C picks "Dark Drama" for goal "Debate" and "Clean" otherwise. Hook lines
    /// embed the clamped count and the topic.
    /// </summary>
    private static WizardVariantPlan BuildVariant(string label, string topic, int count, string audience, string goal, string tone, int variantIndex)
    {
        return variantIndex switch
        {
            1 => new WizardVariantPlan
            {
                Label = label,
                StylePreset = goal == "Authority" ? "Clean" : "Fast Facts",
                Subtitle = BuildSubtitle(topic, audience, goal, "faster"),
                HookLine = $"Here are {count} {topic} picks that get stronger with every reveal.",
                FooterCta = "Which one would you move higher?",
                Summary = "Best for a punchier, faster short that lands quickly."
            },
            2 => new WizardVariantPlan
            {
                Label = label,
                StylePreset = goal == "Debate" ? "Dark Drama" : "Clean",
                Subtitle = BuildSubtitle(topic, audience, goal, "debate"),
                HookLine = $"This {topic} ranking is built to make viewers disagree with number one.",
                FooterCta = "Drop your own #1 in the comments.",
                Summary = "Best for a second or third short from the same idea with a debate angle."
            },
            _ => new WizardVariantPlan
            {
                Label = label,
                StylePreset = tone,
                Subtitle = BuildSubtitle(topic, audience, goal, "balanced"),
                HookLine = $"Here are the top {count} {topic} picks, counting down to number one.",
                FooterCta = "Comment your #1.",
                Summary = "Balanced default: the safest first version to build and test."
            }
        };
    }

    /// <summary>
    /// The goal is checked before the flavor, so "Authority", "Debate" and "Speed" decide the text.
    /// For any other goal only "faster" differs, and "balanced" and "debate" share the last line.
    /// Matches are case-sensitive, and the audience does not change the result.
    /// </summary>
    private static string BuildSubtitle(string topic, string audience, string goal, string flavor)
    {
        if (goal == "Authority")
            return "A clear ranking with fast explanations and clean structure.";
        if (goal == "Debate")
            return flavor == "debate" ? "This order will split the comments." : "The strongest picks come late on purpose.";
        if (goal == "Speed")
            return "Built for a short, punchy countdown that lands fast.";
        if (flavor == "faster")
            return "Fast, readable, high-clarity pacing for a quick short.";
        return "The list gets stronger with every spot.";
    }

    /// <summary>
    /// Zero or a negative value gives 3, and 12 gives 10.
    /// </summary>
    private static int ClampSlotCount(int value)
    {
        if (value < 3) return 3;
        if (value > 10) return 10;
        return value;
    }

    /// <summary>
    /// Matches are exact and case-sensitive, so "clean" or null falls through to "Cinematic".
    /// </summary>
    private static string NormalizeTone(string tonePreset)
    {
        return tonePreset switch
        {
            "Clean" => "Clean",
            "Fast Facts" => "Fast Facts",
            "Dark Drama" => "Dark Drama",
            _ => "Cinematic"
        };
    }

    private static string BuildSuggestedRawItems(int count)
    {
        var items = new[]
        {
            "Your strongest pick",
            "Your most recognizable pick",
            "Your most surprising pick",
            "Your wildcard pick",
            "Your most debated pick",
            "Your sleeper pick",
            "Your darkest horse",
            "Your safest mainstream pick",
            "Your weirdest pick",
            "Your final number one pick"
        };

        // The count is clamped again, so Take returns 3 to 10 lines; 4 gives the first four joined
        // by Environment.NewLine, and the last item appears only at 10.
        return string.Join(Environment.NewLine, items.Take(ClampSlotCount(count)));
    }
}
