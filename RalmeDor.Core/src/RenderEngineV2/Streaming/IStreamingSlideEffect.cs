using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.Core.RenderEngineV2.Streaming;

using RalmeDor.Core.RenderEngineV2.Jobs;

/// <summary>
/// Effect specialisé qui produit des FrameContainer en flux direct
/// au lieu de matérialiser des frames intermédiaires.
/// </summary>
public interface IStreamingSlideEffect
{
    /// <summary>
    /// Produit les FrameContainer de ce slide en les envoyant un par un
    /// via le callback emitFrameAsync.
    /// </summary>
    Task RenderStreamAsync(
        SlideRenderInfo slide,
        RenderJob job,
        Func<FrameContainer, ValueTask> emitFrameAsync,
        CancellationToken cancellationToken = default);
}
