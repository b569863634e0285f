/*
 * Builds the immutable rows of the look audition list, either from a scene toy definition or as a
 * placeholder. FromToy maps a toy's ID and category through fixed lookup tables into
 * creator-facing name, description, category and timing text, then passes everything to the
 * constructor. The constructor's blank-value defaults then act as a second layer of fallbacks.
 * Placeholder builds items with fixed accent, scope and timing labels and flags them with
 * IsPlaceholder. Every property is set once in the constructor and has no setter.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

/// <summary>
/// Blank constructor arguments are replaced with defaults and the others are trimmed. LookId and
/// ToyId fall back to each other, and DisplayName falls back to LookId.
/// </summary>
public sealed class SceneDirectorLookAuditionItem
{
    /// <summary>
    /// Assignment order matters: LookId is set first because DisplayName and ToyId both fall back
    /// to it. When lookId is blank, the toyId argument is used as given, without trimming.
    /// </summary>
    public SceneDirectorLookAuditionItem(
        string lookId,
        string displayName,
        string category,
        string shortDescription,
        string accentHex,
        string scopeLabel,
        string timingLabel,
        string toyId,
        bool isPlaceholder = false)
    {
        // When both lookId and toyId are blank, LookId stays blank. ToyId then copies that blank
        // LookId.
        LookId = string.IsNullOrWhiteSpace(lookId) ? toyId : lookId.Trim();
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? LookId : displayName.Trim();
        Category = string.IsNullOrWhiteSpace(category) ? "Target Looks" : category.Trim();
        ShortDescription = string.IsNullOrWhiteSpace(shortDescription) ? "Preview this look before placing it." : shortDescription.Trim();
        AccentHex = string.IsNullOrWhiteSpace(accentHex) ? "#47DEFF" : accentHex.Trim();
        ScopeLabel = string.IsNullOrWhiteSpace(scopeLabel) ? "Target" : scopeLabel.Trim();
        TimingLabel = string.IsNullOrWhiteSpace(timingLabel) ? "short hit" : timingLabel.Trim();
        ToyId = string.IsNullOrWhiteSpace(toyId) ? LookId : toyId.Trim();
        IsPlaceholder = isPlaceholder;
    }

    public string LookId { get; }
    public string DisplayName { get; }
    public string Category { get; }
    public string ShortDescription { get; }
    public string AccentHex { get; }
    public string ScopeLabel { get; }
    public string TimingLabel { get; }
    public string ToyId { get; }
    public bool IsPlaceholder { get; }

    /// <summary>
    /// The toy's ToyId is passed as both lookId and toyId, so LookId and ToyId end up equal after
    /// trimming. Example: ToyId "DustBurst" in category "Impact" gives the name "Dust Burst", the
    /// category "Impact Hits" and the timing "quick lift". Its scope is "Target" unless its
    /// EffectId is a Scene Director beat.
    /// </summary>
    public static SceneDirectorLookAuditionItem FromToy(SceneToyDefinition definition)
    {
        var creatorDescription = BuildCreatorDescription(definition);
        // The timing label is always computed, but below it is discarded for Scene Director beat
        // effects.
        var timingLabel = BuildTimingLabel(definition);
        // Scene Director beat effects are labelled "Full scene" and "resizable clip", which
        // replaces the per-toy timing label.
        var scopeLabel = SceneDirectorEffectIds.IsSceneDirectorBeat(definition.EffectId)
            ? "Full scene"
            : "Target";

        return new SceneDirectorLookAuditionItem(
            definition.ToyId,
            BuildCreatorName(definition),
            NormalizeCategory(definition.Category),
            creatorDescription,
            definition.AccentHex,
            scopeLabel,
            SceneDirectorEffectIds.IsSceneDirectorBeat(definition.EffectId)
                ? "resizable clip"
                : timingLabel,
            definition.ToyId);
    }

    /// <summary>
    /// The id fills both LookId and ToyId. The "Coming soon" scope and "preview shell" timing
    /// labels, together with IsPlaceholder, let callers tell these items apart from toy-backed
    /// ones.
    /// </summary>
    public static SceneDirectorLookAuditionItem Placeholder(string id, string name, string category, string hint)
    {
        return new SceneDirectorLookAuditionItem(
            id,
            name,
            category,
            hint,
            "#586A99",
            "Coming soon",
            "preview shell",
            id,
            isPlaceholder: true);
    }

    private static string BuildCreatorName(SceneToyDefinition definition)
    {
        // Only the toy IDs listed get a creator-facing name. Any other toy keeps its own
        // DisplayName. Matching is exact and case-sensitive.
        return definition.ToyId switch
        {
            "UnstableLight" => "Nervous Light",
            "OminousPulse" => "Dark Pulse",
            "PowerSurge" => "Arc Trace",
            "DustBurst" => "Dust Burst",
            "RevealPulse" => "Reveal Hit",
            "AttentionSweep" => "Attention Sweep",
            _ => definition.DisplayName
        };
    }

    private static string BuildCreatorDescription(SceneToyDefinition definition)
    {
        // The six Beat IDs have descriptions here but no entry in BuildCreatorName, so they keep
        // their own DisplayName. Unlisted toys use InspectorHint when it has text, else
        // DisplayName. If that is also blank, the constructor substitutes its default description.
        return definition.ToyId switch
        {
            "UnstableLight" => "Adds restless light around the selected area.",
            "PowerSurge" => "Adds premium energy arcs, sparks or a compact arc sphere around the selected area.",
            "OminousPulse" => "Builds quiet danger before a reveal.",
            "DustBurst" => "Adds a quick impact dust hit around the selected area.",
            "RevealPulse" => "Makes a discovery or final fact hit harder.",
            "AttentionSweep" => "Guides the viewer's eyes to the important detail.",
            "BeatPunch" => "Full-screen video hit for hard words, cuts and drops.",
            "BeatShake" => "Short whole-frame shake for impact moments.",
            "BeatFlash" => "Fast scene flash for a strong beat or punchline.",
            "BeatBlur" => "Quick motion blur hit for fast edits.",
            "BeatHold" => "Freeze-feel moment for a dramatic stop.",
            "BeatPull" => "Pulls attention across the full frame on a beat.",
            _ => string.IsNullOrWhiteSpace(definition.InspectorHint)
                ? definition.DisplayName
                : definition.InspectorHint
        };
    }

    private static string BuildTimingLabel(SceneToyDefinition definition)
    {
        // Unlisted toys get "short hit", the same text as the constructor's default. An unknown
        // toy and a blank timing label therefore read identically.
        return definition.ToyId switch
        {
            "AttentionSweep" => "sweep → hold",
            "RevealPulse" => "build → hit → fade",
            "PowerSurge" => "trace → spark",
            "OminousPulse" => "slow build",
            "UnstableLight" => "flicker hit",
            "DustBurst" => "quick lift",
            "BeatPunch" => "full-screen hit",
            "BeatShake" => "shake hit",
            "BeatFlash" => "flash hit",
            "BeatBlur" => "blur hit",
            "BeatHold" => "hold hit",
            "BeatPull" => "pull hit",
            _ => "short hit"
        };
    }

    /// <summary>
    /// Matching is exact. A null category matches no constant pattern, and the default arm turns it
    /// into "Target Looks". An unknown non-blank category passes through unchanged, and the
    /// constructor later trims it.
    /// </summary>
    private static string NormalizeCategory(string category)
    {
        // Several source categories are folded into one group: "Light" and "Mechanical" both
        // become "Light & Energy". A blank category becomes "Target Looks", the same default the
        // constructor uses.
        return category switch
        {
            "Reveal" => "Reveal Hits",
            "Light" => "Light & Energy",
            "Mechanical" => "Light & Energy",
            "Presence" => "Tension",
            "Atmosphere" => "Mood Helpers",
            "Impact" => "Impact Hits",
            "Attention" => "Focus Helpers",
            _ => string.IsNullOrWhiteSpace(category) ? "Target Looks" : category
        };
    }
}
