using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Serilog;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using ItemsControl = System.Windows.Controls.ItemsControl;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow : Window
{
    /// <summary>
    /// A recipe look waiting to be applied, carrying its strength, whether only empty spots are
    /// filled, whether an offer started it, and when it was queued.
    /// </summary>
    private sealed partial record PendingRecipeLookApply(
        string RecipeKey,
        SceneDirectorRecipeLookStrength Strength,
        bool FillEmptySpotsOnly,
        bool StartedFromOffer,
        DateTime QueuedUtc);
}
