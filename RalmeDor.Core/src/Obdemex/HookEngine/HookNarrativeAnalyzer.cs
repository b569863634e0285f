/*
 * Turns a hook line and its story text into a HookNarrativeDescriptor of heuristic scores, three
 * primary words and a list of event labels, then logs the main values. Analyze joins both inputs
 * and splits them into words with WordRegex. CountAny gets most of the raw counts by searching
 * case-insensitively for each list entry as a substring, and it counts each entry at most once.
 * Analyze scales these counts into scores, and every score field of the descriptor is clamped to
 * 0..1. The word lists and the regex are static and read-only, and the class keeps no other state,
 * so calls do not affect one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookNarrativeAnalyzer
{
    private static readonly ILogger Log = Serilog.Log.ForContext<HookNarrativeAnalyzer>();

    /// <summary>
    /// All lists are matched as substrings of the joined text, so a short entry such as "left" or
    /// "see" also counts inside a longer word. Entries such as "memory", "shadow" and "dead" appear
    /// in two lists and raise both scores.
    /// </summary>
    private static readonly string[] MysteryWords =
    {
        "secret","hidden","forgot","door","behind","under","inside","strange","mystery","unknown","left","last","memory","receipt","appeared"
    };

    private static readonly string[] ShockWords =
    {
        "suddenly","blood","dead","impossible","doesn't","never","wrong","shocking","danger","flicker","collapse","scream","crack","glitch"
    };

    private static readonly string[] DiscoveryWords =
    {
        "found","discovered","opened","revealed","see","press","look","drops","prints","shows","there was","inside"
    };

    private static readonly string[] SurrealWords =
    {
        "dream","ghost","machine","year","memory","warm light","floating","impossible","glass capsule","laugh","heartbeat","shadow"
    };

    private static readonly string[] HorrorWords =
    {
        "dark","whisper","shadow","cold","scream","empty","teeth","watching","wrong","dead","hallway","statue"
    };

    /// <summary>
    /// Besides feeding ConcreteTargetScore, the order of this list decides PrimarySubject.
    /// ResolvePrimary returns the earliest entry found as a whole word, not the earliest word in
    /// the text.
    /// </summary>
    private static readonly string[] SubjectWords =
    {
        "woman","girl","man","person","figure","reflection","mirror","door","window","light","lamp","shadow",
        "hallway","corridor","face","eyes","mouth"
    };

    /// <summary>
    /// Used as substrings for ActionVerbScore and as whole words for PrimaryAction, so "flickering"
    /// raises the score but cannot become the primary action.
    /// </summary>
    private static readonly string[] ActionWords =
    {
        "flicker","flickered","blink","blinked","smile","smiled","grin","grinned","open","opened","creaked",
        "moved","move","approached","approach","closer","scream","screamed","glow","glowed"
    };

    private static readonly string[] TimingLinkWords =
    {
        "then","when","after","before","suddenly","with each","that's when","as soon as","until"
    };

    /// <summary>
    /// A word is a run of letters, digits and apostrophes, so "doesn't" stays one token while
    /// "half-open" becomes two.
    /// </summary>
    private static readonly Regex WordRegex = new(@"\b[\p{L}\p{N}']+\b", RegexOptions.Compiled);

    public HookNarrativeDescriptor Analyze(string hookLine, string fullStoryText)
    {
        var hook = (hookLine ?? string.Empty).Trim();
        var story = (fullStoryText ?? string.Empty).Trim();
        var combined = string.Join(" ", new[] { hook, story }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

        var words = WordRegex.Matches(combined).Select(m => m.Value).ToArray();
        var wordCount = words.Length;
        // Each '.', '!' or '?' counts as a sentence end, so "Wait... what?!" counts five. The
        // floor of one avoids dividing by zero when the text has no punctuation.
        var sentenceCount = Math.Max(1, combined.Count(c => c is '.' or '!' or '?'));
        var sentenceDensity = (double)wordCount / sentenceCount;
        var averageWordLength = wordCount == 0 ? 0d : words.Average(w => w.Length);
        // A '?' in the hook gives 0.55, and each interrogative found anywhere adds 0.12. Because
        // matching is by substring, "how" also matches "show". For example, the hook "Who left
        // it?" scores 0.55 + 0.12 = 0.67.
        var questionStructureScore = Clamp01((hook.Contains('?') ? 0.55d : 0d) + (CountAny(combined, "why", "what", "how", "who") * 0.12));

        // ScoreKeywords divides the number of distinct entries found by four. "a secret door
        // behind the wall" finds secret, door and behind, so it scores 0.75.
        var mysteryKeywordScore = ScoreKeywords(combined, MysteryWords);
        // Each '!' adds 0.08 (capped at 1) on top of the keyword score, so this sum can reach 2.
        // It enters earlyNarrativeImportance unclamped and is clamped only in the descriptor.
        var shockKeywordScore = ScoreKeywords(combined, ShockWords) + Clamp01(combined.Count(c => c == '!') * 0.08);
        var discoveryKeywordScore = ScoreKeywords(combined, DiscoveryWords);
        var surrealKeywordScore = ScoreKeywords(combined, SurrealWords);
        var horrorKeywordScore = ScoreKeywords(combined, HorrorWords);

        // Substring matching applies here too: "the" contains "he" and "with" contains "it". Each
        // entry counts once however often it occurs.
        var pronouns = CountAny(combined, "it","they","he","she","something","someone","that");
        var concreteObjects = CountAny(combined, "door","machine","receipt","capsule","window","ocean","face","statue","mirror","building","room","screen","light","lamp","woman","hallway","corridor");
        var ambiguity = Clamp01((pronouns * 0.1) + (concreteObjects <= 0 ? 0.3 : 0) + (wordCount <= 3 ? 0.35 : 0));
        // Readability starts at 1. It loses 1/18 for each word per sentence above 15 and 1/8 for
        // each character of average word length above 6.5. For example, 24 short words in one
        // sentence give 1 - 9/18 = 0.5.
        var readability = Clamp01(1d - Math.Max(0d, (sentenceDensity - 15d) / 18d) - Math.Max(0d, (averageWordLength - 6.5d) / 8d));
        var recognizability = Clamp01(concreteObjects * 0.12 + (wordCount >= 5 ? 0.2 : 0) + (hook.Length >= 12 ? 0.18 : 0));
        // CountVerbs counts every occurrence, unlike CountAny, so repeated verbs keep adding 0.14
        // until the clamp.
        var subjectActionObject = Clamp01((CountVerbs(words) * 0.14) + (concreteObjects * 0.1));

        // Only a trailing '.' suppresses the 0.1 bonus, so an empty hook or one ending in '?' or
        // '!' earns it.
        var unresolved = Clamp01(questionStructureScore * 0.35d + mysteryKeywordScore * 1.0d + (hook.EndsWith(".", StringComparison.Ordinal) ? 0d : 0.1));
        var payoffDependency = Clamp01((CountAny(combined, "then","until","before","after","when") * 0.12) + (CountAny(combined, "left","last","balance","receipt","truth","follow") * 0.16));
        var ambiguityScore = Clamp01((surrealKeywordScore * 0.45) + (unresolved * 0.35) + (ambiguity * 0.2));
        var earlyNarrativeImportance = Clamp01(
            (hook.Length > 0 ? 0.28d : 0d) +
            mysteryKeywordScore * 0.28d +
            shockKeywordScore * 0.22d +
            discoveryKeywordScore * 0.22d);

        // The divisors set how many distinct cues saturate each score: four action entries, five
        // subject entries and four timing entries. The weights 0.48, 0.30 and 0.22 sum to 1, so
        // the density reaches 1 only when all three are saturated.
        var actionVerbScore = Clamp01(CountAny(combined, ActionWords) / 4d);
        var concreteTargetScore = Clamp01(CountAny(combined, SubjectWords) / 4.5d);
        var timingLinkScore = Clamp01(CountAny(combined, TimingLinkWords) / 3.5d);
        var eventCueDensity = Clamp01(
            actionVerbScore * 0.48d +
            timingLinkScore * 0.30d +
            concreteTargetScore * 0.22d);

        // Each check adds its label at most once, in this fixed order, whatever order the cues
        // take in the text. Because matching is by substring, "doorway" triggers door-open and
        // "lamp" alone triggers light-flicker.
        var events = new List<string>();
        if (CountAny(combined, "flicker", "flickered", "lamp", "light") > 0) events.Add("light-flicker");
        if (CountAny(combined, "closer", "approach", "approached", "leaned") > 0) events.Add("approach");
        if (CountAny(combined, "door", "opened", "ajar", "creaked") > 0) events.Add("door-open");
        if (CountAny(combined, "blink", "blinked") > 0) events.Add("blink");
        if (CountAny(combined, "smile", "smiled", "grin", "grinned") > 0) events.Add("smile");
        if (CountAny(combined, "scream", "mouth", "opened her mouth", "opened its mouth") > 0) events.Add("mouth-open");
        if (CountAny(combined, "reflection", "mirror") > 0) events.Add("reflection");
        if (CountAny(combined, "shadow", "behind") > 0) events.Add("shadow-pressure");

        var lowerWords = words.Select(x => x.ToLowerInvariant()).ToArray();
        var primarySubject = ResolvePrimary(lowerWords, SubjectWords);
        var primaryAction = ResolvePrimary(lowerWords, ActionWords);
        // Each list is searched in its own order against whole lower-cased tokens, and a field
        // stays empty when nothing matches. In "the door and the light", the subject is "door" but
        // the object is "light", because light leads this list.
        var primaryObject = ResolvePrimary(lowerWords, ["light", "lamp", "door", "window", "reflection", "mirror", "face", "eyes", "mouth", "hallway", "corridor", "shadow"]);

        // shockKeywordScore is the only value that can exceed 1 before these clamps. When no event
        // label was collected, the summary falls back to a fixed sentence.
        var descriptor = new HookNarrativeDescriptor
        {
            HookLineText = hook,
            FullStoryText = story,
            MysteryScore = Clamp01(mysteryKeywordScore),
            ShockScore = Clamp01(shockKeywordScore),
            DiscoveryScore = Clamp01(discoveryKeywordScore),
            SurrealScore = Clamp01(surrealKeywordScore),
            HorrorScore = Clamp01(horrorKeywordScore),
            ReadabilityScore = Clamp01(readability),
            PremiseRecognizabilityScore = Clamp01(recognizability),
            SubjectActionObjectScore = Clamp01(subjectActionObject),
            ExcessAmbiguityScore = Clamp01(ambiguity),
            PayoffDependencyScore = Clamp01(payoffDependency),
            UnresolvedPremiseScore = Clamp01(unresolved),
            QuestionStructureScore = Clamp01(questionStructureScore),
            AmbiguityScore = Clamp01(ambiguityScore),
            DiscoveryKeywordScore = Clamp01(discoveryKeywordScore),
            ShockKeywordScore = Clamp01(shockKeywordScore),
            MysteryKeywordScore = Clamp01(mysteryKeywordScore),
            EarlyNarrativeImportanceScore = Clamp01(earlyNarrativeImportance),
            EventCueDensityScore = Clamp01(eventCueDensity),
            TimingLinkScore = Clamp01(timingLinkScore),
            ActionVerbScore = Clamp01(actionVerbScore),
            ConcreteTargetScore = Clamp01(concreteTargetScore),
            PrimarySubject = primarySubject,
            PrimaryAction = primaryAction,
            PrimaryObject = primaryObject,
            NarrativeEventsSummary = events.Count == 0 ? "No strong action tokens." : string.Join(" • ", events.Distinct())
        };

        Log.Information(
            "[HOOK_NARRATIVE_V2] HookLen={HookLen} StoryLen={StoryLen} Mystery={Mystery:F3} Shock={Shock:F3} Discovery={Discovery:F3} EventCue={EventCue:F3} TimingLink={TimingLink:F3} Primary={PrimarySubject}/{PrimaryAction}/{PrimaryObject}",
            hook.Length,
            story.Length,
            descriptor.MysteryScore,
            descriptor.ShockScore,
            descriptor.DiscoveryScore,
            descriptor.EventCueDensityScore,
            descriptor.TimingLinkScore,
            descriptor.PrimarySubject,
            descriptor.PrimaryAction,
            descriptor.PrimaryObject);
        return descriptor;
    }

    private static string ResolvePrimary(IEnumerable<string> words, IEnumerable<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (words.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Any token ending in "ed" or "ing" counts, so words such as "bed" or "morning" are included,
    /// along with a fixed set of common verb forms.
    /// </summary>
    private static int CountVerbs(IEnumerable<string> words)
    {
        var count = 0;
        foreach (var word in words)
        {
            var w = word.ToLowerInvariant();
            var isVerb = w.EndsWith("ed", StringComparison.Ordinal) ||
                         w.EndsWith("ing", StringComparison.Ordinal) ||
                         w is "is" or "are" or "was" or "were" or "see" or "hear" or "open" or "drop" or "move" or "glow" or "press" or "print" or "smile" or "blink";
            if (isVerb)
            {
                count++;
            }
        }

        return count;
    }

    private static double ScoreKeywords(string text, IReadOnlyList<string> words, double normalization = 4d)
    {
        var count = CountAny(text, words.ToArray());
        return Clamp01(count / normalization);
    }

    /// <summary>
    /// Returns how many distinct entries occur anywhere in the text as case-insensitive substrings,
    /// not the number of occurrences. Blank text, a null or empty list and blank entries add
    /// nothing.
    /// </summary>
    private static int CountAny(string text, params string[] words)
    {
        if (string.IsNullOrWhiteSpace(text) || words is null || words.Length == 0) return 0;
        var count = 0;
        foreach (var word in words)
        {
            if (string.IsNullOrWhiteSpace(word)) continue;
            if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) count++;
        }

        return count;
    }

    private static double Clamp01(double value) => Math.Max(0d, Math.Min(1d, value));
}
