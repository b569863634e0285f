/*
 * Where a truth input came from; an unset value reads as None (0).
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Input;

public enum GmadTruthSourceKind
{
    None = 0,
    StoryLines,
    ImportedScript,
    GeneratedNarration,
    Transcript,
    HookPlanHint,
    AmbientDetectionHint,
    ManualOverride
}
