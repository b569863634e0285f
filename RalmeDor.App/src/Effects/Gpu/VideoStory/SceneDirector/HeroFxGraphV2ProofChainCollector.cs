/*
 * Gathers the scene director's ownership and target-matching facts from a numeric value map and a
 * text metadata map into one immutable snapshot. The snapshot then decides whether a user-owned
 * target is fully proven. Each boolean is true if either source says so, and each identifier
 * prefers a prefixed metadata key over a bare one.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    internal readonly struct HeroFxGraphV2ProofSnapshot
    {
        public HeroFxGraphV2ProofSnapshot(string eventId, string targetId, string targetHash, bool userOwned, bool targetHashMatched, bool cacheEligible, bool recipeCanOverwrite)
        {
            EventId = eventId ?? string.Empty;
            TargetId = targetId ?? string.Empty;
            TargetHash = targetHash ?? string.Empty;
            UserOwned = userOwned;
            TargetHashMatched = targetHashMatched;
            CacheEligible = cacheEligible;
            RecipeCanOverwrite = recipeCanOverwrite;
        }

        public string EventId { get; }
        public string TargetId { get; }
        public string TargetHash { get; }
        public bool UserOwned { get; }
        public bool TargetHashMatched { get; }
        public bool CacheEligible { get; }
        public bool RecipeCanOverwrite { get; }
        /// <summary>
        /// A target that is not user-owned passes automatically. A user-owned one needs event id,
        /// target id and target hash all non-blank, the hash matched, and both recipe overwrite and
        /// cache eligibility off.
        /// </summary>
        public bool HasAbsoluteUserProof => !UserOwned || (!string.IsNullOrWhiteSpace(EventId) && !string.IsNullOrWhiteSpace(TargetId) && !string.IsNullOrWhiteSpace(TargetHash) && TargetHashMatched && !RecipeCanOverwrite && !CacheEligible);
    }

    internal static class HeroFxGraphV2ProofChainCollector
    {
        /// <summary>
        /// Either map may be null; a null map simply contributes nothing. A missing key reads as
        /// false or as an empty identifier.
        /// </summary>
        public static HeroFxGraphV2ProofSnapshot From(Dictionary<string, double> values, Dictionary<string, string> metadata)
        {
            bool userOwned = Read(values, "sceneDirectorUserOwned") || Read(metadata, "SceneDirectorUserOwned");
            bool hashMatched = Read(values, "sceneDirectorTargetHashMatched") || Read(metadata, "SceneDirectorTargetHashMatched");
            bool cacheEligible = Read(values, "sceneDirectorCacheEligible") || Read(metadata, "SceneDirectorCacheEligible");
            bool recipeCanOverwrite = Read(values, "sceneDirectorRecipeCanOverwrite") || Read(metadata, "SceneDirectorRecipeCanOverwrite");
            // The bare "EventId" key is only a fallback when "SceneDirectorEventId" is absent or
            // blank. The same precedence applies to the target id and target hash.
            string eventId = ReadText(metadata, "SceneDirectorEventId", ReadText(metadata, "EventId", string.Empty));
            string targetId = ReadText(metadata, "SceneDirectorTargetId", ReadText(metadata, "TargetId", string.Empty));
            string targetHash = ReadText(metadata, "SceneDirectorTargetHash", ReadText(metadata, "TargetHash", string.Empty));
            return new HeroFxGraphV2ProofSnapshot(eventId, targetId, targetHash, userOwned, hashMatched, cacheEligible, recipeCanOverwrite);
        }

        private static bool Read(Dictionary<string, double> values, string key)
        {
            // A numeric flag is true from 0.5 upward. NaN and infinities read as false.
            return values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0.5d;
        }

        private static bool Read(Dictionary<string, string> values, string key)
        {
            if (values == null || !values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return false;
            // After trimming, only "true", "1" or "absolute" in any letter case count as true.
            // Values such as "yes" read as false.
            return value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Trim().Equals("1", StringComparison.OrdinalIgnoreCase) ||
                   value.Trim().Equals("absolute", StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadText(Dictionary<string, string> values, string key, string fallback)
        {
            // Returns the trimmed value. Blank values fall through to the fallback.
            if (values == null || !values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)) return fallback;
            return value.Trim();
        }
    }
}
