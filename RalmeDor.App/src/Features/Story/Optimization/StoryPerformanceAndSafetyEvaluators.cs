/*
 * Post-processes and scores a GMAD effect plan for a video story. ActionRestraintEvaluator walks
 * the plan's segments in order and caps effect parameters in place. It tightens them in the
 * closing payoff window, and again when the plan resolved to a fallback. VisualPromiseEvaluator
 * scans the narration for literal action words, picks one match, and grades how well the selected
 * action family and the executor's availability deliver it. Both evaluators take the same
 * GmadPlanSnapshot and return small mutable result objects, and neither reads the other's output.
 * YouTubeRetentionSnapshot is only declared here; nothing in this file fills it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Optimization;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Optimization;

/// <summary>
/// Result of ActionRestraintEvaluator.Apply. When the plan or snapshot is null, Apply returns this
/// object untouched, so the caller sees the default Summary.
/// </summary>
public sealed class ActionRestraintOutcome
{
    public bool ChangedAnySegment { get; set; }
    public string Summary { get; set; } = "No YouTube restraint changes were needed.";
}

public sealed class ActionRestraintEvaluator
{
    /// <summary>
    /// Mutates the EffectParams dictionaries of the plan's segments in place and reports whether
    /// any value was lowered. Values are only ever reduced; none is raised or added.
    /// </summary>
    public ActionRestraintOutcome Apply(VideoStoryEffectPlan plan, GmadPlanSnapshot snapshot)
    {
        var outcome = new ActionRestraintOutcome();
        if (plan is null || snapshot is null)
        {
            return outcome;
        }

        var changed = false;
        var beat3 = plan.Beat3Seconds ?? 0d;
        // The payoff window starts at the later of Beat3 and four seconds before the end. With no
        // usable Beat3 (null, or at most 0.01) it starts four seconds before the end, floored at
        // zero. Example: a total of 30s with Beat3 at 20s gives 26s, while Beat3 at 28s gives 28s.
        var payoffStart = beat3 > 0.01d ? Math.Max(beat3, plan.TotalDurationSeconds - 4d) : Math.Max(0d, plan.TotalDurationSeconds - 4d);
        foreach (var segment in plan.OrderedSegments)
        {
            var values = segment.EffectParams;
            if (values is null || values.Count == 0)
            {
                continue;
            }

            // A segment counts as inside the window if it ends after payoffStart, even if it
            // starts earlier. A zero or negative total duration disables the window entirely.
            var isPayoffWindow = segment.EndSeconds > payoffStart && plan.TotalDurationSeconds > 0d;
            // Only GMAD effects are touched; other segments keep their parameters even inside the
            // payoff window.
            if (segment.EffectId.StartsWith("VS|GMAD", StringComparison.OrdinalIgnoreCase))
            {
                if (isPayoffWindow)
                {
                    // Both casings of intensity are clamped, so whichever key the segment carries
                    // gets capped. Clamp skips any key that is absent.
                    changed |= Clamp(values, "gmadWeight", 0.82d);
                    changed |= Clamp(values, "intensity", 1.05d);
                    changed |= Clamp(values, "Intensity", 1.05d);
                    changed |= Clamp(values, "lightPulseAmount", 0.18d);
                    changed |= Clamp(values, "targetLightPulseAmount", 0.18d);
                    changed |= Clamp(values, "particleAmount", 0.12d);
                    changed |= Clamp(values, "targetParticleAmount", 0.12d);
                }

                // Fallback caps are lower than the payoff caps and apply to every GMAD segment
                // regardless of timing. Each clamp only lowers, so a segment hit by both ends at
                // the smaller cap; for example, gmadWeight 0.9 becomes 0.42.
                if (snapshot.Resolution.Status == GmadPlanStatus.Fallback)
                {
                    changed |= Clamp(values, "gmadWeight", 0.42d);
                    changed |= Clamp(values, "intensity", 0.95d);
                    changed |= Clamp(values, "Intensity", 0.95d);
                }
            }
        }

        outcome.ChangedAnySegment = changed;
        outcome.Summary = changed
            ? "YouTube restraint clamps were applied to keep the action readable and to protect the CTA/payoff zone."
            : "No YouTube restraint clamps were needed for the current action window.";
        return outcome;
    }

    /// <summary>
    /// Caps one entry at max and returns true only when it writes a new value. Example: 0.9 with
    /// max 0.82 becomes 0.82 and returns true, while 0.5 stays and returns false. A NaN entry fails
    /// the &lt;= test and is replaced by max.
    /// </summary>
    private static bool Clamp(Dictionary<string, double> values, string key, double max)
    {
        if (!values.TryGetValue(key, out var current) || current <= max)
        {
            return false;
        }

        values[key] = max;
        return true;
    }
}

/// <summary>
/// Grades whether the narration promises a visible action and whether the planned GMAD family
/// delivers it. Score defaults to 0 here, but Evaluate starts it at 78.
/// </summary>
public sealed class VisualPromiseSnapshot
{
    public double Score { get; set; }
    public bool HasLiteralPromise { get; set; }
    public bool RequiresLiteralVisibleAction { get; set; }
    public bool MatchesSelectedFamily { get; set; }
    public GmadActionFamily ExpectedFamily { get; set; } = GmadActionFamily.None;
    public string PromiseToken { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
}

public sealed class VisualPromiseEvaluator
{
    /// <summary>
    /// Tokens are matched as substrings, so "light" also hits any longer word that contains it.
    /// Several tokens can map to one family. Array order is the final tie-break when several tokens
    /// match.
    /// </summary>
    private static readonly (string Token, GmadActionFamily Family)[] KeywordMap =
    {
        ("blink", GmadActionFamily.EyeBlink),
        ("smile", GmadActionFamily.SmileSettle),
        ("grin", GmadActionFamily.SmileSettle),
        ("mouth", GmadActionFamily.MouthSpeak),
        ("opened", GmadActionFamily.OpenBoundaryReveal),
        ("door", GmadActionFamily.OpenBoundaryReveal),
        ("window", GmadActionFamily.OpenBoundaryReveal),
        ("flicker", GmadActionFamily.AuraLightFlicker),
        ("light", GmadActionFamily.AuraLightFlicker),
        ("glow", GmadActionFamily.AuraGlowPulse),
        ("aura", GmadActionFamily.AuraGlowPulse),
        ("ripple", GmadActionFamily.EnvironmentalRipple),
        ("wave", GmadActionFamily.EnvironmentalRipple),
        ("crack", GmadActionFamily.CrackReveal),
        ("vein", GmadActionFamily.VisibleVeinGlow),
        ("smoke", GmadActionFamily.SmokeFogDrift),
        ("fog", GmadActionFamily.SmokeFogDrift),
        ("dust", GmadActionFamily.AmbientParticleNudge),
        ("mirror", GmadActionFamily.AuraLightFlicker),
        ("reflection", GmadActionFamily.AuraLightFlicker)
    };

    /// <summary>
    /// Returns the neutral score of 78 when the story or snapshot is null or no token is found.
    /// Otherwise it picks one matched token and scores it against the plan's primary family and the
    /// executor's availability.
    /// </summary>
    public VisualPromiseSnapshot Evaluate(VideoStoryCardData? story, GmadPlanSnapshot snapshot, GmadFamilyAvailabilitySnapshot availability)
    {
        var outcome = new VisualPromiseSnapshot
        {
            Score = 78,
            Summary = "No strong literal promise detected."
        };

        if (story is null || snapshot is null)
        {
            return outcome;
        }

        // The corpus joins the card's narration lines with the extraction's full narration text,
        // so a token found in either counts.
        var corpus = string.Join(" ", story.GetNarrationLines().Select(x => x.Text ?? string.Empty)) + " " + (snapshot.Extraction?.FullNarrationText ?? string.Empty);
        corpus = corpus.ToLowerInvariant();
        var matches = KeywordMap
            .Where(x => corpus.Contains(x.Token, StringComparison.OrdinalIgnoreCase))
            .Select((x, index) => new PromiseMatch(x.Token, x.Family, index))
            .ToList();
        if (matches.Count == 0)
        {
            return outcome;
        }

        var selectedFamily = snapshot.Resolution.PrimaryFamily;
        // A forced family counts as explicit only when the resolution actually chose it. A forced
        // family that was overridden instead reaches the else branch as a preference.
        var hasExplicitForce = story.Gmad?.ForcedFamily is not (null or GmadActionFamily.None) &&
                               story.Gmad.ForcedFamily == selectedFamily;
        PromiseMatch matched;
        if (hasExplicitForce && selectedFamily != GmadActionFamily.None)
        {
            // If the returned match carries None, the earliest matched token supplies the token
            // text. ExpectedFamily below still comes from the selected family.
            matched = matches.FirstOrDefault(x => x.Family == selectedFamily);
            if (matched.Family == GmadActionFamily.None)
            {
                matched = matches.First();
            }
        }
        else if (selectedFamily != GmadActionFamily.None && matches.Any(x => x.Family == selectedFamily))
        {
            matched = matches.First(x => x.Family == selectedFamily);
        }
        else
        {
            // In this branch no match has the selected family, or none was selected. The ranking
            // puts a forced family first, then the selected family, then keyword order. Example:
            // forced SmokeFogDrift, selected EyeBlink, and narration containing "light" and "fog"
            // picks "fog", which yields a mismatch score.
            var preferredFamily = story.Gmad?.ForcedFamily is not (null or GmadActionFamily.None)
                ? story.Gmad.ForcedFamily
                : selectedFamily;
            matched = matches
                .OrderByDescending(x => x.Family == preferredFamily)
                .ThenByDescending(x => x.Family == selectedFamily)
                .ThenBy(x => x.KeywordOrder)
                .First();
        }

        outcome.HasLiteralPromise = true;
        outcome.RequiresLiteralVisibleAction = true;
        // Under an explicit force the expected family is the selected one, even when the chosen
        // token points elsewhere, so MatchesSelectedFamily is then always true.
        outcome.ExpectedFamily = hasExplicitForce && selectedFamily != GmadActionFamily.None ? selectedFamily : matched.Family;
        outcome.PromiseToken = matched.Token;
        outcome.MatchesSelectedFamily = outcome.ExpectedFamily == selectedFamily;

        // Score ladder: a match with an available executor scores 96 when forced and 95 otherwise.
        // A match without an available executor scores 82 or 74. A mismatch scores 34 when the
        // plan fell back, and 46 otherwise.
        if (outcome.MatchesSelectedFamily && availability.ExecutorAvailability == GmadExecutorAvailabilityState.Available)
        {
            outcome.Score = hasExplicitForce ? 96d : 95d;
            outcome.Summary = hasExplicitForce
                ? $"Creator locked GMAD to {selectedFamily}; the selected family keeps priority over competing literal tokens."
                : $"Literal promise '{matched.Token}' matches the selected family {matched.Family}.";
        }
        else if (outcome.MatchesSelectedFamily)
        {
            outcome.Score = hasExplicitForce ? 82d : 74d;
            outcome.Summary = hasExplicitForce
                ? $"Creator locked GMAD to {selectedFamily}; executor visibility is still limited, but the selected family remains authoritative."
                : $"Literal promise '{matched.Token}' matches the family, but executor visibility is still limited.";
        }
        else if (snapshot.Resolution.Status == GmadPlanStatus.Fallback)
        {
            outcome.Score = 34d;
            outcome.Summary = $"Literal promise '{matched.Token}' fell back to ambient-only output.";
        }
        else
        {
            outcome.Score = 46d;
            outcome.Summary = $"Literal promise '{matched.Token}' does not match the selected family {selectedFamily}.";
        }

        return outcome;
    }

    /// <summary>
    /// KeywordOrder holds the post-filter index used as the last sort key.
    /// </summary>
    private readonly record struct PromiseMatch(string Token, GmadActionFamily Family, int KeywordOrder);
}

/// <summary>
/// Holds retention checks and readable lines. Lines is get-only, so callers add to the existing
/// list rather than replace it.
/// </summary>
public sealed class YouTubeRetentionSnapshot
{
    public double Score { get; set; }
    public bool HookActionEarlyEnough { get; set; }
    public bool PayoffProtected { get; set; }
    public bool CtaProtected { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> Lines { get; } = new();
}
