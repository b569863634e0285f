/*
 * Serves fixed lookup tables and keyword matching for animation cues. Per-family queries return
 * the trigger phrases, default target kinds and semantic type stored in FamilyEntries.
 * ResolveTargetHints and ResolveTheme trim and lowercase free text, then run ordinal substring
 * tests against the TargetTokens and ThemeKeywords tables. IsFamilyNaturalForTheme is a separate
 * hard-coded switch that reads none of the tables. All shared state is the three read-only static
 * dictionaries built at type initialization, so calls can be made in any order and keep nothing
 * between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;

public static class GmadCueLexicon
{
    /// <summary>
    /// Yields only families that have an entry, sorted by the enum's underlying value rather than
    /// dictionary order. The query is lazy, so every enumeration sorts the keys again.
    /// </summary>
    public static IEnumerable<GmadActionFamily> AllFamilies =>
        FamilyEntries.Keys.OrderBy(x => x);

    /// <summary>
    /// ToList hands back a new list, so changing the result leaves the table's array untouched. A
    /// family without an entry gets an empty array, never null.
    /// </summary>
    public static IReadOnlyList<string> GetTriggers(GmadActionFamily family)
    {
        return FamilyEntries.TryGetValue(family, out var entry)
            ? entry.Triggers.ToList()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Follows the same copy-or-empty pattern as GetTriggers: a new list of the entry's default
    /// targets, or an empty array for a family that has no entry.
    /// </summary>
    public static IReadOnlyList<GmadTargetKind> GetDefaultTargets(GmadActionFamily family)
    {
        return FamilyEntries.TryGetValue(family, out var entry)
            ? entry.DefaultTargets.ToList()
            : Array.Empty<GmadTargetKind>();
    }

    /// <summary>
    /// A family missing from the table maps to Unknown rather than throwing.
    /// </summary>
    public static GmadCueSemanticType GetSemanticType(GmadActionFamily family)
    {
        return FamilyEntries.TryGetValue(family, out var entry)
            ? entry.SemanticType
            : GmadCueSemanticType.Unknown;
    }

    /// <summary>
    /// Returns every target kind with at least one token found anywhere in the text, deduplicated
    /// and sorted by enum value. Matching is on raw substrings, not whole words, so "heart" also
    /// yields Appendage through "ear". Example: "the mirror cracked" hits "mirror" for Reflection
    /// and "crack"/"cracked" for CrackSurface, giving those two kinds in enum order.
    /// </summary>
    public static IReadOnlyList<GmadTargetKind> ResolveTargetHints(string? text)
    {
        // Null, empty or whitespace-only text returns an empty list without scanning any tokens.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<GmadTargetKind>();
        }

        // All tokens in TargetTokens are lowercase, so lowering the input is what makes the
        // ordinal match case-insensitive. The invariant culture keeps the casing the same on every
        // machine.
        var lowered = text.Trim().ToLowerInvariant();
        var result = new HashSet<GmadTargetKind>();

        // Each dictionary key is visited once, so a kind can be added at most once, but one word
        // can add several kinds. For example, "head" sits under both Face and Head.
        foreach (var rule in TargetTokens)
        {
            // Any stops at the first token that hits, so the number of matching tokens plays no
            // part here, unlike the counting in ResolveTheme.
            if (rule.Value.Any(token => lowered.Contains(token, StringComparison.Ordinal)))
            {
                result.Add(rule.Key);
            }
        }

        // Sorting by enum value makes the output order independent of how the dictionary
        // enumerates its keys.
        return result.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// A non-Unknown hint wins outright with confidence 1.0 and the text is not read. Otherwise
    /// each theme scores the fraction of its keywords found in the text, and the highest fraction
    /// wins. The returned confidence is that fraction.
    /// </summary>
    public static (GmadThemeProfile Theme, double Confidence) ResolveTheme(string? text, GmadThemeProfile explicitHint)
    {
        if (explicitHint != GmadThemeProfile.Unknown)
        {
            return (explicitHint, 1.0);
        }

        // With no hint and blank text, there is nothing to score, so the result is (Unknown, 0.0).
        if (string.IsNullOrWhiteSpace(text))
        {
            return (GmadThemeProfile.Unknown, 0.0);
        }

        var lowered = text.Trim().ToLowerInvariant();
        var best = GmadThemeProfile.Unknown;
        // Starting at zero means a theme needs at least one hit to be chosen. Text that hits
        // nothing returns (Unknown, 0.0).
        var bestScore = 0.0;

        foreach (var rule in ThemeKeywords)
        {
            // Counts distinct keywords present, not occurrences, so "mirror mirror" adds one.
            // Overlapping keywords each count: text containing "ghost ship" also contains "ship",
            // giving two hits for MaritimeGhost.
            var total = rule.Value.Count(token => lowered.Contains(token, StringComparison.Ordinal));
            // Skipping zero-hit themes also means the division below only runs when the keyword
            // list is non-empty.
            if (total <= 0)
            {
                continue;
            }

            // Dividing by list length means each hit weighs more for shorter lists: one hit is 1/5
            // = 0.2 for CartoonAbsurd but 1/7 ≈ 0.14 for HorrorMirror. Example: "a ghost ship in
            // ocean mist" hits "ship", "ghost ship" and "ocean mist", scoring 3/7 ≈ 0.43 for
            // MaritimeGhost.
            var score = total / (double)rule.Value.Length;
            // Strict greater-than keeps whichever theme was seen first on a tie. For example,
            // "temple relic" scores 2/6 for both UnderwaterRuins and AncientTemple.
            if (score > bestScore)
            {
                bestScore = score;
                best = rule.Key;
            }
        }

        // The total can never exceed the list length, so the score already lies in [0, 1]; the
        // clamp just holds that bound.
        return (best, Math.Clamp(bestScore, 0.0, 1.0));
    }

    /// <summary>
    /// A pure switch over fixed pairs, independent of FamilyEntries and ThemeKeywords. Unknown and
    /// any theme not listed return false for every family. Example: (StormWeather, LightFlicker) is
    /// true, while (StormWeather, EyeBlink) is false.
    /// </summary>
    public static bool IsFamilyNaturalForTheme(GmadThemeProfile theme, GmadActionFamily family)
    {
        return theme switch
        {
            GmadThemeProfile.HorrorMirror => family is GmadActionFamily.EyeBlink or GmadActionFamily.GazeShift or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.CrackSpread or GmadActionFamily.HornGrowth or GmadActionFamily.HairIgnite,
            GmadThemeProfile.MaritimeGhost => family is GmadActionFamily.SmokeFogDrift or GmadActionFamily.ClothFlutter or GmadActionFamily.LightFlicker or GmadActionFamily.WaterRippleWave,
            GmadThemeProfile.UnderwaterRuins => family is GmadActionFamily.DustDebrisDrift or GmadActionFamily.WaterRippleWave or GmadActionFamily.AuraPulse or GmadActionFamily.ScreenSymbolWake,
            GmadThemeProfile.KrakenDeepSea => family is GmadActionFamily.WaterRippleWave or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.CreatureAppendageMotion,
            GmadThemeProfile.OceanBioluminescence => family is GmadActionFamily.WaterRippleWave or GmadActionFamily.UnderSkinGlow or GmadActionFamily.AuraPulse,
            GmadThemeProfile.CosmicSolar => family is GmadActionFamily.BurstEvent or GmadActionFamily.AuraPulse or GmadActionFamily.FlameEmberBurst,
            GmadThemeProfile.FantasyMagic => family is GmadActionFamily.ElectricMagicPulse or GmadActionFamily.AuraPulse or GmadActionFamily.ScreenSymbolWake,
            GmadThemeProfile.SciFiDiscovery => family is GmadActionFamily.ScreenSymbolWake or GmadActionFamily.ElectricMagicPulse or GmadActionFamily.LightFlicker,
            GmadThemeProfile.AncientTemple => family is GmadActionFamily.DustDebrisDrift or GmadActionFamily.DoorWindowOpen or GmadActionFamily.ScreenSymbolWake,
            GmadThemeProfile.Apocalypse => family is GmadActionFamily.DustDebrisDrift or GmadActionFamily.FlameEmberBurst or GmadActionFamily.BurstEvent,
            GmadThemeProfile.HistoricalDisaster => family is GmadActionFamily.DustDebrisDrift or GmadActionFamily.BurstEvent or GmadActionFamily.FlameEmberBurst,
            GmadThemeProfile.StormWeather => family is GmadActionFamily.WaterRippleWave or GmadActionFamily.LightFlicker or GmadActionFamily.ElectricMagicPulse,
            GmadThemeProfile.CreatureWildlife => family is GmadActionFamily.CreatureAppendageMotion or GmadActionFamily.BreathingPulse or GmadActionFamily.GazeShift,
            GmadThemeProfile.HauntedObject => family is GmadActionFamily.LightFlicker or GmadActionFamily.EyeBlink or GmadActionFamily.CrackSpread,
            GmadThemeProfile.DetectiveMystery => family is GmadActionFamily.LightFlicker or GmadActionFamily.SmokeFogDrift or GmadActionFamily.DoorWindowOpen,
            GmadThemeProfile.MilitaryWreck => family is GmadActionFamily.BurstEvent or GmadActionFamily.DustDebrisDrift or GmadActionFamily.LightFlicker,
            GmadThemeProfile.UrbanAbandoned => family is GmadActionFamily.DoorWindowOpen or GmadActionFamily.DustDebrisDrift or GmadActionFamily.LightFlicker,
            GmadThemeProfile.MythologyGods => family is GmadActionFamily.AuraPulse or GmadActionFamily.ElectricMagicPulse or GmadActionFamily.BurstEvent,
            GmadThemeProfile.AnimeTransformation => family is GmadActionFamily.UnderSkinGlow or GmadActionFamily.HornGrowth or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.AuraPulse,
            GmadThemeProfile.CartoonAbsurd => family is GmadActionFamily.SmileEmerge or GmadActionFamily.StepOrLean or GmadActionFamily.BurstEvent,
            _ => false
        };
    }

    /// <summary>
    /// Each entry repeats its own key as the first constructor argument, so a key and that argument
    /// must be changed together. The trigger phrases are only returned through GetTriggers; no
    /// method here matches text against them. Keys listed here are the only families that
    /// AllFamilies yields and that the getters resolve.
    /// </summary>
    static readonly IReadOnlyDictionary<GmadActionFamily, GmadLexiconEntry> FamilyEntries =
        new Dictionary<GmadActionFamily, GmadLexiconEntry>
        {
            [GmadActionFamily.EyeBlink] = new(
                GmadActionFamily.EyeBlink,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "blink", "blinked", "blinking", "eyes closed", "one eye shut" },
                defaultTargets: new[] { GmadTargetKind.Eyes, GmadTargetKind.Face, GmadTargetKind.Reflection, GmadTargetKind.Creature }),
            [GmadActionFamily.GazeShift] = new(
                GmadActionFamily.GazeShift,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "looked", "stared", "glanced", "turned to look", "eyes moved" },
                defaultTargets: new[] { GmadTargetKind.Eyes, GmadTargetKind.Face, GmadTargetKind.Reflection, GmadTargetKind.Creature }),
            [GmadActionFamily.MouthOpenAttempt] = new(
                GmadActionFamily.MouthOpenAttempt,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "scream", "gasp", "mouth opened", "tried to scream", "whispered" },
                defaultTargets: new[] { GmadTargetKind.Mouth, GmadTargetKind.Face, GmadTargetKind.Creature }),
            [GmadActionFamily.SmileEmerge] = new(
                GmadActionFamily.SmileEmerge,
                GmadCueSemanticType.StateShift,
                triggers: new[] { "smiled", "grinned", "began to smile", "smirked" },
                defaultTargets: new[] { GmadTargetKind.Mouth, GmadTargetKind.Face, GmadTargetKind.Reflection, GmadTargetKind.Creature }),
            [GmadActionFamily.HeadTiltTurn] = new(
                GmadActionFamily.HeadTiltTurn,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "tilted head", "turned", "nodded", "leaned head" },
                defaultTargets: new[] { GmadTargetKind.Head, GmadTargetKind.Face, GmadTargetKind.Body, GmadTargetKind.Creature }),
            [GmadActionFamily.BreathingPulse] = new(
                GmadActionFamily.BreathingPulse,
                GmadCueSemanticType.StateShift,
                triggers: new[] { "breathing", "held breath", "exhale", "inhale" },
                defaultTargets: new[] { GmadTargetKind.Body, GmadTargetKind.Creature }),
            [GmadActionFamily.BodySwayShift] = new(
                GmadActionFamily.BodySwayShift,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "shifted", "swayed", "moved slightly", "staggered" },
                defaultTargets: new[] { GmadTargetKind.Body, GmadTargetKind.Creature }),
            [GmadActionFamily.HandTwitchReach] = new(
                GmadActionFamily.HandTwitchReach,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "reached", "hand moved", "finger twitched", "grabbed" },
                defaultTargets: new[] { GmadTargetKind.Hand, GmadTargetKind.Appendage }),
            [GmadActionFamily.StepOrLean] = new(
                GmadActionFamily.StepOrLean,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "stepped", "leaned forward", "leaned back", "recoiled" },
                defaultTargets: new[] { GmadTargetKind.Body, GmadTargetKind.Creature }),
            [GmadActionFamily.HairSway] = new(
                GmadActionFamily.HairSway,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "hair moved", "hair swayed", "hair shifted" },
                defaultTargets: new[] { GmadTargetKind.Hair }),
            [GmadActionFamily.HairIgnite] = new(
                GmadActionFamily.HairIgnite,
                GmadCueSemanticType.Emission,
                triggers: new[] { "hair lit up", "hair caught fire", "hair began to burn" },
                defaultTargets: new[] { GmadTargetKind.Hair, GmadTargetKind.Fire }),
            [GmadActionFamily.ClothFlutter] = new(
                GmadActionFamily.ClothFlutter,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "cloak moved", "fabric fluttered", "veil drifted" },
                defaultTargets: new[] { GmadTargetKind.Cloth }),
            [GmadActionFamily.CrackSpread] = new(
                GmadActionFamily.CrackSpread,
                GmadCueSemanticType.Morph,
                triggers: new[] { "crack", "cracked", "split open", "fractured" },
                defaultTargets: new[] { GmadTargetKind.CrackSurface, GmadTargetKind.Skin, GmadTargetKind.Reflection, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.UnderSkinGlow] = new(
                GmadActionFamily.UnderSkinGlow,
                GmadCueSemanticType.Emission,
                triggers: new[] { "glowing underneath", "light beneath", "inner glow", "from underneath" },
                defaultTargets: new[] { GmadTargetKind.Skin, GmadTargetKind.CrackSurface, GmadTargetKind.SmokeOrFog, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.HornGrowth] = new(
                GmadActionFamily.HornGrowth,
                GmadCueSemanticType.Morph,
                triggers: new[] { "horns pushed through", "horns grew", "spikes emerged" },
                defaultTargets: new[] { GmadTargetKind.HornsOrSpikes, GmadTargetKind.Head, GmadTargetKind.Creature }),
            [GmadActionFamily.VeinSpread] = new(
                GmadActionFamily.VeinSpread,
                GmadCueSemanticType.Morph,
                triggers: new[] { "veins spread", "darkness spread", "roots crawled", "frost crept" },
                defaultTargets: new[] { GmadTargetKind.VeinsOrRoots, GmadTargetKind.Skin, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.EyeGlowIgnite] = new(
                GmadActionFamily.EyeGlowIgnite,
                GmadCueSemanticType.Emission,
                triggers: new[] { "eyes glowed", "eyes lit up", "red glow in eyes" },
                defaultTargets: new[] { GmadTargetKind.Eyes, GmadTargetKind.Face, GmadTargetKind.Reflection }),
            [GmadActionFamily.AuraPulse] = new(
                GmadActionFamily.AuraPulse,
                GmadCueSemanticType.Emission,
                triggers: new[] { "aura", "energy", "power rose", "presence grew" },
                defaultTargets: new[] { GmadTargetKind.Aura, GmadTargetKind.Body, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.LightFlicker] = new(
                GmadActionFamily.LightFlicker,
                GmadCueSemanticType.EnvironmentalActivation,
                triggers: new[] { "light flickered", "lamp turned on", "screen flashed" },
                defaultTargets: new[] { GmadTargetKind.LightSource, GmadTargetKind.ScreenOrSymbol, GmadTargetKind.DoorOrWindow }),
            [GmadActionFamily.FlameEmberBurst] = new(
                GmadActionFamily.FlameEmberBurst,
                GmadCueSemanticType.Emission,
                triggers: new[] { "fire", "burn", "ignited", "embers" },
                defaultTargets: new[] { GmadTargetKind.Fire, GmadTargetKind.Hair, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.SmokeFogDrift] = new(
                GmadActionFamily.SmokeFogDrift,
                GmadCueSemanticType.Atmosphere,
                triggers: new[] { "fog rolled in", "mist", "smoke", "gas" },
                defaultTargets: new[] { GmadTargetKind.SmokeOrFog, GmadTargetKind.EnvironmentSurface, GmadTargetKind.WaterSurface }),
            [GmadActionFamily.ElectricMagicPulse] = new(
                GmadActionFamily.ElectricMagicPulse,
                GmadCueSemanticType.Emission,
                triggers: new[] { "electric", "magic", "rune flashed", "arc" },
                defaultTargets: new[] { GmadTargetKind.ElectricOrMagic, GmadTargetKind.ScreenOrSymbol, GmadTargetKind.Eyes }),
            [GmadActionFamily.DoorWindowOpen] = new(
                GmadActionFamily.DoorWindowOpen,
                GmadCueSemanticType.EnvironmentalActivation,
                triggers: new[] { "door opened", "door creaked", "window opened" },
                defaultTargets: new[] { GmadTargetKind.DoorOrWindow }),
            [GmadActionFamily.ScreenSymbolWake] = new(
                GmadActionFamily.ScreenSymbolWake,
                GmadCueSemanticType.EnvironmentalActivation,
                triggers: new[] { "symbol glowed", "screen woke", "map lit up" },
                defaultTargets: new[] { GmadTargetKind.ScreenOrSymbol, GmadTargetKind.LightSource }),
            [GmadActionFamily.WaterRippleWave] = new(
                GmadActionFamily.WaterRippleWave,
                GmadCueSemanticType.Atmosphere,
                triggers: new[] { "water moved", "ripple", "wave", "surface shimmer" },
                defaultTargets: new[] { GmadTargetKind.WaterSurface }),
            [GmadActionFamily.DustDebrisDrift] = new(
                GmadActionFamily.DustDebrisDrift,
                GmadCueSemanticType.Atmosphere,
                triggers: new[] { "dust fell", "ash drifted", "snow fell", "debris floated" },
                defaultTargets: new[] { GmadTargetKind.DustOrDebris, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.BurstEvent] = new(
                GmadActionFamily.BurstEvent,
                GmadCueSemanticType.Emission,
                triggers: new[] { "explosion", "burst", "flare", "impact" },
                defaultTargets: new[] { GmadTargetKind.Fire, GmadTargetKind.LightSource, GmadTargetKind.EnvironmentSurface }),
            [GmadActionFamily.CreatureAppendageMotion] = new(
                GmadActionFamily.CreatureAppendageMotion,
                GmadCueSemanticType.DirectAction,
                triggers: new[] { "tail moved", "tentacle rose", "ear twitched", "wing twitched" },
                defaultTargets: new[] { GmadTargetKind.Appendage, GmadTargetKind.Creature })
        };

    /// <summary>
    /// Tokens must stay lowercase because only the input is lowered before matching. Several tokens
    /// appear under more than one kind ("face" for Face and Skin, "surface" for Skin and
    /// WaterSurface, "rune" for ElectricOrMagic and ScreenOrSymbol), so one word can yield several
    /// hints. Multi-word tokens such as "energy field" need that exact spacing in the text.
    /// </summary>
    static readonly IReadOnlyDictionary<GmadTargetKind, string[]> TargetTokens =
        new Dictionary<GmadTargetKind, string[]>
        {
            [GmadTargetKind.Face] = new[] { "face", "mask", "portrait", "head" },
            [GmadTargetKind.Eyes] = new[] { "eye", "eyes", "pupil", "pupils", "eyelid" },
            [GmadTargetKind.Mouth] = new[] { "mouth", "lips", "teeth", "smile", "grin" },
            [GmadTargetKind.Head] = new[] { "head", "forehead", "helmet" },
            [GmadTargetKind.Body] = new[] { "body", "torso", "silhouette", "figure", "chest" },
            [GmadTargetKind.Hand] = new[] { "hand", "finger", "fingers", "arm", "claw" },
            [GmadTargetKind.Hair] = new[] { "hair", "fur", "mane" },
            [GmadTargetKind.Cloth] = new[] { "cloth", "fabric", "cloak", "cape", "veil", "flag" },
            [GmadTargetKind.Skin] = new[] { "skin", "flesh", "face", "surface" },
            [GmadTargetKind.Reflection] = new[] { "reflection", "mirror", "glass", "mirrored" },
            [GmadTargetKind.Creature] = new[] { "creature", "monster", "animal", "beast", "entity" },
            [GmadTargetKind.Appendage] = new[] { "tentacle", "tail", "wing", "ear", "appendage" },
            [GmadTargetKind.Aura] = new[] { "aura", "presence", "halo", "energy field" },
            [GmadTargetKind.LightSource] = new[] { "light", "lamp", "beacon", "sun", "engine", "torch" },
            [GmadTargetKind.Fire] = new[] { "fire", "flame", "ember", "burn" },
            [GmadTargetKind.SmokeOrFog] = new[] { "smoke", "fog", "mist", "gas" },
            [GmadTargetKind.ElectricOrMagic] = new[] { "electric", "magic", "arc", "rune", "sigil", "spell" },
            [GmadTargetKind.DoorOrWindow] = new[] { "door", "gate", "window", "hatch" },
            [GmadTargetKind.ScreenOrSymbol] = new[] { "screen", "symbol", "map", "rune", "glyph", "hologram" },
            [GmadTargetKind.WaterSurface] = new[] { "water", "ocean", "sea", "surface", "puddle", "underwater" },
            [GmadTargetKind.DustOrDebris] = new[] { "dust", "ash", "snow", "debris", "sparks" },
            [GmadTargetKind.CrackSurface] = new[] { "crack", "cracked", "fracture", "split" },
            [GmadTargetKind.HornsOrSpikes] = new[] { "horn", "horns", "spike", "spikes" },
            [GmadTargetKind.VeinsOrRoots] = new[] { "vein", "veins", "roots", "frost", "crawl", "spread" },
            [GmadTargetKind.EnvironmentSurface] = new[] { "wall", "ground", "artifact", "planet", "armor", "ship", "hallway", "room" }
        };

    /// <summary>
    /// Each list's length is the denominator in ResolveTheme, so adding a keyword lowers the weight
    /// of every hit for that theme. Some keywords are shared, such as "temple" and "relic" for
    /// UnderwaterRuins and AncientTemple, or "collapse" for Apocalypse and HistoricalDisaster. In
    /// those cases enumeration order and list length decide the winner.
    /// </summary>
    static readonly IReadOnlyDictionary<GmadThemeProfile, string[]> ThemeKeywords =
        new Dictionary<GmadThemeProfile, string[]>
        {
            [GmadThemeProfile.HorrorMirror] = new[] { "mirror", "reflection", "possessed", "demon", "horns", "cracked face", "red eyes" },
            [GmadThemeProfile.MaritimeGhost] = new[] { "ship", "ghost ship", "deck", "mast", "fog horn", "captain", "ocean mist" },
            [GmadThemeProfile.UnderwaterRuins] = new[] { "underwater", "ruins", "submerged", "temple", "coral", "relic" },
            [GmadThemeProfile.KrakenDeepSea] = new[] { "kraken", "leviathan", "tentacle", "abyss", "trench", "deep sea" },
            [GmadThemeProfile.OceanBioluminescence] = new[] { "bioluminescent", "glowing water", "luminous", "deep sea creature", "neon ocean" },
            [GmadThemeProfile.CosmicSolar] = new[] { "sun", "solar", "star", "cosmic", "eclipse", "supernova" },
            [GmadThemeProfile.FantasyMagic] = new[] { "magic", "wizard", "spell", "rune", "portal", "dragon" },
            [GmadThemeProfile.SciFiDiscovery] = new[] { "signal", "artifact", "station", "alien", "hologram", "android", "machine" },
            [GmadThemeProfile.AncientTemple] = new[] { "temple", "altar", "statue", "chamber", "relic", "ancient" },
            [GmadThemeProfile.Apocalypse] = new[] { "wasteland", "collapse", "ash", "ruin", "apocalypse", "firestorm" },
            [GmadThemeProfile.HistoricalDisaster] = new[] { "volcano", "eruption", "ash cloud", "sinking", "collapse", "catastrophe" },
            [GmadThemeProfile.StormWeather] = new[] { "storm", "thunder", "lightning", "hurricane", "gale", "rain" },
            [GmadThemeProfile.CreatureWildlife] = new[] { "animal", "wildlife", "predator", "creature", "hunt", "beast" },
            [GmadThemeProfile.HauntedObject] = new[] { "doll", "portrait", "mask", "mannequin", "toy", "object" },
            [GmadThemeProfile.DetectiveMystery] = new[] { "detective", "clue", "evidence", "case", "murder board", "investigation" },
            [GmadThemeProfile.MilitaryWreck] = new[] { "wreck", "warship", "submarine", "bunker", "battlefield", "engine room" },
            [GmadThemeProfile.UrbanAbandoned] = new[] { "abandoned", "hospital", "corridor", "metro", "empty building", "hallway" },
            [GmadThemeProfile.MythologyGods] = new[] { "god", "titan", "myth", "divine", "temple fire", "oracle" },
            [GmadThemeProfile.AnimeTransformation] = new[] { "transformation", "power up", "aura", "form", "glow up", "final form" },
            [GmadThemeProfile.CartoonAbsurd] = new[] { "cartoon", "absurd", "goofy", "rubber hose", "ridiculous" }
        };
}
