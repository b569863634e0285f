// Stands in for the Direct3D preview renderers of placed local effects and transitions: the GPU
// frame path is not part of this code, so every request is answered with a status the preview
// coordinator shows and logs, and the stage falls back to its proxy preview.
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed record SceneDirectorTransitionPreviewRenderResult(bool Success, SceneDirectorRenderedTransitionPreview? RenderedPreview, string? Status);

public sealed record SceneDirectorLocalEffectPreviewRenderResult(bool Success, SceneDirectorRenderedLocalEffectPreview? RenderedPreview, string? Status);

internal static class SceneDirectorPreviewRendererStatus
{
    public const string GpuUnavailable = "GpuPreviewRendererUnavailable";
    public const string Canceled = "Preview render canceled";
}

public sealed class SceneDirectorTransitionPreviewRenderer
{
    public Task<SceneDirectorTransitionPreviewRenderResult> RenderAsync(
        SceneDirectorTransitionEvent transition,
        SceneDirectorPreviewState preview,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new SceneDirectorTransitionPreviewRenderResult(false, null, SceneDirectorPreviewRendererStatus.Canceled));
        }

        if (transition is null || preview is null)
        {
            return Task.FromResult(new SceneDirectorTransitionPreviewRenderResult(false, null, "MissingTransition"));
        }

        return Task.FromResult(new SceneDirectorTransitionPreviewRenderResult(false, null, SceneDirectorPreviewRendererStatus.GpuUnavailable));
    }
}

public sealed class SceneDirectorLocalEffectPreviewRenderer
{
    private static readonly SceneToyCatalog ToyCatalog = new();

    /// <summary>
    /// The event's own effect id, else the effect of its toy, else empty.
    /// </summary>
    public static string ResolveEffectId(SceneDirectorLocalEffectEvent? localEffect)
    {
        if (localEffect is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(localEffect.EffectId))
        {
            return localEffect.EffectId.Trim();
        }

        return string.IsNullOrWhiteSpace(localEffect.ToyId)
            ? string.Empty
            : ToyCatalog.Find(localEffect.ToyId)?.EffectId ?? string.Empty;
    }

    public Task<SceneDirectorLocalEffectPreviewRenderResult> RenderAsync(
        VideoStoryCardData? story,
        SceneDirectorLocalEffectEvent localEffect,
        SceneDirectorPreviewState preview,
        SceneDirectorPreviewQualityProfile qualityProfile,
        CancellationToken cancellationToken)
        => Render(localEffect is null ? 0 : 1, cancellationToken);

    public Task<SceneDirectorLocalEffectPreviewRenderResult> RenderStackAsync(
        VideoStoryCardData? story,
        IReadOnlyList<SceneDirectorLocalEffectEvent> localEffects,
        SceneDirectorPreviewState preview,
        SceneDirectorPreviewQualityProfile qualityProfile,
        CancellationToken cancellationToken)
        => Render(localEffects?.Count ?? 0, cancellationToken);

    private static Task<SceneDirectorLocalEffectPreviewRenderResult> Render(int effectCount, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new SceneDirectorLocalEffectPreviewRenderResult(false, null, SceneDirectorPreviewRendererStatus.Canceled));
        }

        return Task.FromResult(new SceneDirectorLocalEffectPreviewRenderResult(
            false,
            null,
            effectCount == 0 ? "MissingLocalEffect" : SceneDirectorPreviewRendererStatus.GpuUnavailable));
    }
}
