/*
 * Nested record pairing a recipe key and title with a timeline, base motion mode and final-render
 * flag, string metadata, a UTC capture time and a reason string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    private sealed record RecipeLookUndoSnapshot(
        string RecipeKey,
        string RecipeTitle,
        SceneDirectorTimeline Timeline,
        SceneDirectorBaseMotionMode BaseMotionMode,
        bool BaseMotionFinalRenderEnabled,
        Dictionary<string, string> Metadata,
        DateTime CapturedUtc,
        string Reason);
}
