/*
 * Render job states; an unset state reads as Pending (0).
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.Jobs;

public enum RenderJobState
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
