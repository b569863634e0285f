/*
 * Runs two deferred startup steps for the scene director window: attaching the look audition rack,
 * and refreshing status panels before scheduling the creator recipe look offer. Each step logs a
 * startup marker with the card id only after its work returns.
 */
using System;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector.LookAudition;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorWindow
{
    /// <summary>
    /// Distinct Component values let audition and apply events be filtered separately.
    /// </summary>
    private static readonly ILogger LookAuditionLog = Log.ForContext("Component", "SceneDirectorLookAudition");
    private static readonly ILogger LookAuditionApplyLog = Log.ForContext("Component", "SceneDirectorLookAuditionApply");
    private static readonly TimeSpan RefreshTelemetryInterval = TimeSpan.FromSeconds(8);

    private void AttachLookAuditionRackLazily()
    {
        AttachLookAuditionRack();
        Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=LazyLookAuditionRackAttached", _cardId);
    }

    private void ApplyDeferredStatusAndRecipeOffer()
    {
        RefreshDirectorStatusPanels();
        ScheduleCreatorRecipeLookOffer();
        Log.Information("[SD_STARTUP_STEP] Card={CardId} Step=LazyStatusAndRecipeOffer", _cardId);
    }
}
