/*
 * Holds one lexicon record tying an action family to its semantic type, trigger phrases and
 * fallback target kinds. Null arrays become empty lists, so readers need no null checks.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;

internal sealed class GmadLexiconEntry
{
    public GmadLexiconEntry(
        GmadActionFamily family,
        GmadCueSemanticType semanticType,
        string[] triggers,
        GmadTargetKind[] defaultTargets)
    {
        Family = family;
        SemanticType = semanticType;
        Triggers = triggers ?? Array.Empty<string>();
        DefaultTargets = defaultTargets ?? Array.Empty<GmadTargetKind>();
    }

    public GmadActionFamily Family { get; }
    public GmadCueSemanticType SemanticType { get; }
    public IReadOnlyList<string> Triggers { get; }
    public IReadOnlyList<GmadTargetKind> DefaultTargets { get; }
}
