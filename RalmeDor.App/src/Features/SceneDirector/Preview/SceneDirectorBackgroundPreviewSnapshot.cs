/*
 * Holds one immutable, init-only view of the background composition for rendering. It carries a
 * state, a motion mode, a reason string, a UTC change time and a version number. By default the
 * state is Empty, the mode is Return, and the time is stamped when the object is created.
 */
using System;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Immutable render-facing snapshot of the current background composition.
/// </summary>
public sealed class SceneDirectorBackgroundPreviewSnapshot
{
    public SceneDirectorBackgroundPreviewState State { get; init; } = SceneDirectorBackgroundPreviewState.Empty;

    public SceneDirectorBaseMotionMode Mode { get; init; } = SceneDirectorBaseMotionMode.Return;

    public string Reason { get; init; } = string.Empty;

    public DateTime ChangedUtc { get; init; } = DateTime.UtcNow;

    public long Version { get; init; }
}
