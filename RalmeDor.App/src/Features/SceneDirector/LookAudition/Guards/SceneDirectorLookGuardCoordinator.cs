/*
 * Runs the look audition guards in a fixed order against one shared message list, then wraps the
 * list in a result. A target-scoped item with no selected target first gets a "needs a target"
 * tip. The overload, similarity, moment budget, rest frame and caption checks then append their
 * own messages. An exception stops the remaining guards, is logged through a rate gate and adds a
 * soft info tip. Messages added before the failure are kept.
 */
using RalmeDor.App.Features.SceneDirector.Diagnostics;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorLookGuardCoordinator
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorLookGuardCoordinator));

    /// <summary>
    /// The guard instances are created once per coordinator and reused on every Evaluate call.
    /// </summary>
    private readonly SceneDirectorLookAntiOverloadGuard _overload = new();
    private readonly SceneDirectorLookSimilarityGuard _similarity = new();
    private readonly SceneDirectorMomentBudgetService _momentBudget = new();
    private readonly SceneDirectorRestFrameCheckService _restFrame = new();
    private readonly SceneDirectorCaptionCollisionService _captionCollision = new();

    public SceneDirectorLookGuardResult Evaluate(
        SceneDirectorLookAuditionGuardContext context,
        SceneDirectorLookAuditionItem item)
    {
        var messages = new List<SceneDirectorLookGuardMessage>();
        try
        {
            if (!context.HasSelectedTarget && item.ScopeLabel == "Target")
            {
                messages.Add(new SceneDirectorLookGuardMessage(
                    SceneDirectorLookGuardSeverity.Info,
                    "Needs a target.",
                    "Pick a target, or drag this look onto the image."));
            }

            _overload.Evaluate(context, messages);
            _similarity.Evaluate(context, item, messages);
            _momentBudget.Evaluate(context, item, messages);
            // The rest frame check reads only the item, not the context.
            _restFrame.Evaluate(item, messages);
            _captionCollision.Evaluate(context, item, messages);
        }
        catch (Exception ex)
        {
            LogGuardFailure(ex, item.LookId);
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Info,
                "Safety tips unavailable.",
                "The look is still safe to preview."));
        }

        return new SceneDirectorLookGuardResult(messages);
    }

    private static void LogGuardFailure(Exception ex, string key)
    {
        // The log is keyed by look id and passes a 20-second window to the gate. When a line is
        // allowed, a summary of the suppressed repeats is written before the warning itself.
        if (!SceneDirectorLogGate.ShouldLog("SD_LOOK_AUDITION_GUARD_FAILED", key, TimeSpan.FromSeconds(20), out var suppressed))
        {
            return;
        }

        SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_LOOK_AUDITION_GUARD_FAILED", key, suppressed, TimeSpan.FromSeconds(20));
        Log.Warning(ex, "[{Tag}] Look={LookId} Guard checks fell back to soft tips.", "SD_LOOK_AUDITION_GUARD_FAILED", key);
    }
}
