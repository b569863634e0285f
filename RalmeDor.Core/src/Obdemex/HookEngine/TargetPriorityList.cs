/*
 * Keeps a weighted, ranked list of target kinds. Add skips None, and Boost either raises an
 * existing rule's weight or appends a new rule. Normalize keeps one rule per kind, sorts by weight
 * then rank, and renumbers ranks from 1. Clone copies through Add and then normalizes, so the copy
 * is normalized even when the source is not.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
namespace RalmeDor.Core.Obdemex.HookEngine;
public sealed class TargetPriorityRule
{
    public HookTargetWishKind Kind { get; set; }
    public int Rank { get; set; }
    public double Weight { get; set; }
    public bool RequiresDetection { get; set; } = true;
    public string Reason { get; set; } = string.Empty;
}
public sealed class TargetPriorityList
{
    public List<TargetPriorityRule> Rules { get; set; } = new();
    public void Add(HookTargetWishKind kind, int rank, double weight, bool mustKeepInFrame, string reason)
    {
        if (kind == HookTargetWishKind.None) return;
        Rules.Add(new TargetPriorityRule { Kind = kind, Rank = rank, Weight = weight, RequiresDetection = mustKeepInFrame, Reason = reason ?? string.Empty });
    }
    public void Boost(HookTargetWishKind kind, double amount, string reason)
    {
        var rule = Rules.FirstOrDefault(x => x.Kind == kind);
        // A boosted kind that is not yet present is appended with rank Count+1, weight equal to
        // the amount, and detection required.
        if (rule == null) { Add(kind, Rules.Count + 1, amount, true, reason); return; }
        rule.Weight += amount;
        if (!string.IsNullOrWhiteSpace(reason)) rule.Reason = string.IsNullOrWhiteSpace(rule.Reason) ? reason : rule.Reason + " | " + reason;
    }
    public void Normalize()
    {
        // For duplicate kinds, the heaviest rule wins, with the lower rank breaking ties.
        // Surviving rule objects have their Rank rewritten in place.
        Rules = Rules.Where(x => x.Kind != HookTargetWishKind.None)
            .GroupBy(x => x.Kind)
            .Select(g => g.OrderByDescending(x => x.Weight).ThenBy(x => x.Rank).First())
            .OrderByDescending(x => x.Weight).ThenBy(x => x.Rank).Select((x, i) => { x.Rank = i + 1; return x; }).ToList();
    }
    public TargetPriorityList Clone()
    {
        var clone = new TargetPriorityList();
        foreach (var r in Rules) clone.Add(r.Kind, r.Rank, r.Weight, r.RequiresDetection, r.Reason);
        clone.Normalize();
        return clone;
    }
    /// <summary>
    /// Lists at most the first four rules in their current order, and returns "none" when the list
    /// is empty.
    /// </summary>
    public string BuildSummary() => Rules.Count == 0 ? "none" : string.Join(", ", Rules.Take(4).Select(x => $"{x.Kind} {x.Weight:0.00}"));
}
