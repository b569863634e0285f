/*
 * Inspector panel modes and stage preview status; the status has no Unknown or Empty, so its
 * numbers differ from those of the background preview state.
 */
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.SceneDirector.Workspace;
using RalmeDor.App.Features.Story.Detection;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public enum SceneDirectorInspectorPanelMode
{
    Create,
    Inspect
}

public enum SceneDirectorStagePreviewStatusKind
{
    Ready,
    Preparing,
    Outdated,
    Failed
}
