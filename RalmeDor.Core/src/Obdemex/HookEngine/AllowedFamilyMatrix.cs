using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    /// <summary>
    /// Weighted set of permitted hook families. An empty rule list means every family is allowed,
    /// so removing the last rule widens rather than narrows the choice.
    /// </summary>
    public sealed class AllowedFamilyMatrix
    {
        public List<AllowedFamilyRule> Rules { get; set; } = new();

        public void Add(HookStrategyFamily family, string reason, double weight)
        {
            if (family == HookStrategyFamily.None) return;
            Rules.Add(new AllowedFamilyRule { Family = family, Reason = reason ?? string.Empty, Weight = weight });
        }

        public bool Allows(HookStrategyFamily family)
        {
            // Empty list allows all families, including None, which Add never stores.
            return Rules.Count == 0 || Rules.Any(x => x.Family == family);
        }

        public void Normalize()
        {
            Rules = Rules
                .Where(x => x.Family != HookStrategyFamily.None)
                .GroupBy(x => x.Family)
                .Select(g => g.OrderByDescending(x => x.Weight).First())
                .OrderByDescending(x => x.Weight)
                .ToList();
        }

        public void MergeFrom(AllowedFamilyMatrix other)
        {
            if (other == null) return;
            foreach (var rule in other.Rules) Add(rule.Family, rule.Reason, rule.Weight);
            // Without this, duplicates from both lists would remain, e.g. Question 0.40 and
            // Question 0.90 collapse to Question 0.90.
            Normalize();
        }

        public AllowedFamilyMatrix Clone()
        {
            var x = new AllowedFamilyMatrix();
            foreach (var rule in Rules) x.Add(rule.Family, rule.Reason, rule.Weight);
            x.Normalize();
            return x;
        }

        public string BuildSummary()
        {
            // Only the four heaviest rules appear, since Normalize orders by weight descending.
            return Rules.Count == 0 ? "none" : string.Join(", ", Rules.Take(4).Select(x => $"{x.Family} {x.Weight:0.00}"));
        }
    }
}
