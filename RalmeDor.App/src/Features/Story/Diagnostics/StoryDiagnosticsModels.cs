/*
 * Holds two enums for story diagnostics, one grading how severe a finding is and one naming the
 * corrective action it points to.
 */
using System.Windows;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Diagnostics;

/// <summary>
/// Clean is the first member and so the default value, and Blocking is the last.
/// </summary>
public enum StoryDiagnosticSeverity
{
    Clean,
    Advisory,
    Warning,
    Blocking
}

/// <summary>
/// None is the default value, meaning no suggested fix.
/// </summary>
public enum StoryDiagnosticActionKind
{
    None,
    DelayReveal,
    ClampVisibility,
    ExtendWindow,
    ShortenNarration,
    DelayUnlock,
    ReplaceImage,
    RewritePayoff,
    ReduceEffectAggression,
    ValidateAssets
}
