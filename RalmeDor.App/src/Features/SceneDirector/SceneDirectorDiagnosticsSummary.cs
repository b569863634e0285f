/*
 * Holds an immutable snapshot of diagnostics as text, state booleans and counts; as a positional
 * record, summaries with equal values compare equal.
 */
namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Flags and GateFlags are plain strings, so their content is neither parsed nor checked here.
/// </summary>
public sealed record SceneDirectorDiagnosticsSummary(
    string Headline,
    string Detail,
    string Flags,
    bool HasErrors,
    bool IsEmptyState,
    bool HasPreviewSurface,
    bool HasHookPlan,
    bool HasPendingApply,
    bool OverrideActive,
    int HelperSuggestionCount,
    int HookSuggestionCount,
    int RenderEventCount,
    string GateFlags,
    int MicroRenderWindowCount,
    int DuplicateRenderEventCount,
    int OverlapWarningCount,
    bool ParityAligned,
    int OrphanTargetCount);
