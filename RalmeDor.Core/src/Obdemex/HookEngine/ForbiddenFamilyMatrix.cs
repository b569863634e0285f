using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    public sealed class ForbiddenFamilyRule
    {
        public HookStrategyFamily Family { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Banned hook families. Unlike the allowed matrix, an empty list forbids nothing.
    /// </summary>
    public sealed class ForbiddenFamilyMatrix
    {
        public List<ForbiddenFamilyRule> Rules { get; set; } = new();

        public void Add(HookStrategyFamily family, string reason)
        {
            if (family == HookStrategyFamily.None) return;
            Rules.Add(new ForbiddenFamilyRule { Family = family, Reason = reason ?? string.Empty });
        }

        public bool Forbids(HookStrategyFamily family)
        {
            return Rules.Any(x => x.Family == family);
        }

        public void Normalize()
        {
            Rules = Rules
                .Where(x => x.Family != HookStrategyFamily.None)
                .GroupBy(x => x.Family)
                .Select(g => g.First())
                .OrderBy(x => x.Family)
                .ToList();
        }

        public void MergeFrom(ForbiddenFamilyMatrix other)
        {
            if (other == null) return;
            foreach (var rule in other.Rules) Add(rule.Family, rule.Reason);
            // Normalize replaces Rules with a new list, so a reference held to the old list no
            // longer sees changes.
            Normalize();
        }

        public ForbiddenFamilyMatrix Clone()
        {
            var x = new ForbiddenFamilyMatrix();
            foreach (var rule in Rules) x.Add(rule.Family, rule.Reason);
            x.Normalize();
            return x;
        }

        public string BuildSummary()
        {
            // Lists only the first four families in enum order; the rest are silently omitted.
            return Rules.Count == 0 ? "none" : string.Join(", ", Rules.Take(4).Select(x => x.Family.ToString()));
        }
    }
}
