/*
 * Declares the four epic zoom pass kinds and an async renderer contract with an initialize call
 * and a per-frame render call.
 */
using System.Numerics;
using System.Threading.Tasks;

namespace RalmeDor.App.Effects.SignatureEpicZoom;

public enum EpicZoomPassType
{
    Main,
    Depth,
    Glow,
    Composite
}

public interface IEpicZoomFrameRenderer
{
    Task InitializeAsync();
    Task RenderFrameAsync(EpicZoomFrameContext context);
}
