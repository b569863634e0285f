/*
 * Commits a painted time range to the currently selected Scene Director event through the command
 * coordinator, after ordering and bounding the range.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorTimePaintController
{
    private readonly SceneDirectorSessionController _sessionController;
    private readonly SceneDirectorCommandCoordinator _commandCoordinator;

    public SceneDirectorTimePaintController(
        SceneDirectorSessionController sessionController,
        SceneDirectorCommandCoordinator commandCoordinator)
    {
        _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
        _commandCoordinator = commandCoordinator ?? throw new ArgumentNullException(nameof(commandCoordinator));
    }

    public bool TryCommitSelectionRange(double startSeconds, double endSeconds)
    {
        // Without a selected event nothing is sent and false is returned.
        Guid? selectedEventId = _sessionController.SessionState.Selection.SelectedEventId;
        if (selectedEventId == null)
        {
            return false;
        }

        // The endpoints may arrive in either order, the start is floored at 0, and the range is
        // kept at least 0.05 s long. Example: (3.0, 1.2) becomes 1.2–3.0, and (-1, -0.5) becomes
        // 0–0.05.
        double normalizedStart = Math.Max(0d, Math.Min(startSeconds, endSeconds));
        double normalizedEnd = Math.Max(normalizedStart + 0.05, Math.Max(startSeconds, endSeconds));
        return _commandCoordinator.UpdateEventTimeRange(
            selectedEventId.Value,
            normalizedStart,
            normalizedEnd,
            "TimePaint",
            "Paint selected event range");
    }
}
