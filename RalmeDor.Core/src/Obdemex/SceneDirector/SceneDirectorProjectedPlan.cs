/*
 * Holds render events projected from a timeline, with the revision and model version they came
 * from, and exposes counts by event source and lock state.
 */
using System.Collections.ObjectModel;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

public sealed class SceneDirectorProjectedPlan
{
    public int TimelineRevision { get; set; }

    public int ModelVersion { get; set; }

    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    public ObservableCollection<SceneDirectorEventBase> RenderEvents { get; set; } = new();

    public int RenderEventCount => RenderEvents.Count;

    /// <summary>
    /// Each count is recomputed by scanning RenderEvents on every read.
    /// </summary>
    public int HookEventCount => RenderEvents.Count(x => x.Source == SceneDirectorEventSource.Hook);

    public int HybridEventCount => RenderEvents.Count(x => x.Source == SceneDirectorEventSource.Hybrid);

    public int UserEventCount => RenderEvents.Count(x => x.Source == SceneDirectorEventSource.User);

    public int UnknownEventCount => RenderEvents.Count(x => x.Source == SceneDirectorEventSource.Unknown);

    public int LockedEventCount => RenderEvents.Count(x => x.IsLocked);
}
