using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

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

        return RenderResolvedAsync(transition, preview, cancellationToken);
    }

    /// <summary>
    /// Renders the transition between the two sources the coordinator resolved onto the preview
    /// (start as primary, end as secondary) with the transition's preview params.
    /// </summary>
    private static async Task<SceneDirectorTransitionPreviewRenderResult> RenderResolvedAsync(
        SceneDirectorTransitionEvent transition,
        SceneDirectorPreviewState preview,
        CancellationToken cancellationToken)
    {
        var startPath = preview.TransitionStartSourcePath;
        if (string.IsNullOrWhiteSpace(startPath) || !File.Exists(startPath))
        {
            return new SceneDirectorTransitionPreviewRenderResult(false, null, preview.TransitionPreviewSourceStatus ?? "MissingTransitionSource");
        }

        var profile = SceneDirectorPreviewQualityProfile.Resolve(preview.PreviewQuality);
        var duration = profile.ClampDuration(transition.EndTimeSeconds - transition.StartTimeSeconds);
        var slide = new SlideRenderInfo
        {
            Id = "SD-TRANSITION-PREVIEW-" + transition.EventId.ToString("N"),
            PrimarySource = SceneDirectorPreviewJobRunner.CreateSource("SD-TR-A", startPath, 0, duration),
            DurationSeconds = duration,
            EffectId = transition.TransitionEffectId,
            EffectParams = SceneDirectorTransitionPreviewParamBuilder.Build(transition, preview, duration, profile.FrameRate)
        };
        if (!string.IsNullOrWhiteSpace(preview.TransitionEndSourcePath) && File.Exists(preview.TransitionEndSourcePath))
        {
            slide.SecondarySource = SceneDirectorPreviewJobRunner.CreateSource("SD-TR-B", preview.TransitionEndSourcePath, 0, duration);
        }

        var (frames, status) = await SceneDirectorPreviewJobRunner.RenderAsync(null, slide, profile, "SceneDirectorTransitionPreview", cancellationToken).ConfigureAwait(false);
        if (frames is null)
        {
            return new SceneDirectorTransitionPreviewRenderResult(false, null, status);
        }

        var rendered = new SceneDirectorRenderedTransitionPreview(
            preview.PreviewRenderKey ?? preview.CacheKey ?? transition.EventId.ToString("N"),
            frames,
            profile.Width,
            profile.Height,
            profile.FrameRate,
            transition.TransitionEffectId ?? string.Empty,
            DateTime.UtcNow);
        return new SceneDirectorTransitionPreviewRenderResult(true, rendered, status);
    }
}

public sealed class SceneDirectorLocalEffectPreviewRenderer
{
    private static readonly SceneToyCatalog ToyCatalog = new();
    private static readonly SceneDirectorLocalEffectPreviewSourceResolver SourceResolver = new();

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
        => RenderStackAsync(
            story,
            localEffect is null ? Array.Empty<SceneDirectorLocalEffectEvent>() : new[] { localEffect },
            preview,
            qualityProfile,
            cancellationToken);

    /// <summary>
    /// The first effect of the stack chooses the source window and the effect; the params of the
    /// whole stack are laid over each other in order, so a later effect's value wins.
    /// </summary>
    public async Task<SceneDirectorLocalEffectPreviewRenderResult> RenderStackAsync(
        VideoStoryCardData? story,
        IReadOnlyList<SceneDirectorLocalEffectEvent> localEffects,
        SceneDirectorPreviewState preview,
        SceneDirectorPreviewQualityProfile qualityProfile,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return new SceneDirectorLocalEffectPreviewRenderResult(false, null, SceneDirectorPreviewRendererStatus.Canceled);
        }

        var lead = localEffects?.FirstOrDefault(x => x is not null);
        if (lead is null)
        {
            return new SceneDirectorLocalEffectPreviewRenderResult(false, null, "MissingLocalEffect");
        }

        if (!SourceResolver.TryResolve(story!, lead, preview, out var source, out var reason) || source is null)
        {
            return new SceneDirectorLocalEffectPreviewRenderResult(false, null, reason);
        }

        var profile = qualityProfile ?? SceneDirectorPreviewQualityProfile.Fast;
        var effectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in localEffects!.Where(x => x?.NumericParams is not null).SelectMany(x => x.NumericParams))
        {
            effectParams[pair.Key] = pair.Value;
        }

        var effectId = ResolveEffectId(lead);
        var slide = new SlideRenderInfo
        {
            Id = "SD-LOCAL-PREVIEW-" + lead.EventId.ToString("N"),
            PrimarySource = source.IsVideo
                ? SceneDirectorPreviewJobRunner.CreateSource(source.SourceToken, source.PhysicalPath, source.StartOffsetSeconds, source.DurationHintSeconds)
                : new ImageMediaSource(source.SourceToken, source.StillImagePath ?? source.PhysicalPath),
            DurationSeconds = source.DurationHintSeconds,
            EffectId = effectId,
            EffectParams = effectParams
        };

        var (frames, status) = await SceneDirectorPreviewJobRunner.RenderAsync(story, slide, profile, "SceneDirectorLocalEffectPreview", cancellationToken).ConfigureAwait(false);
        if (frames is null)
        {
            return new SceneDirectorLocalEffectPreviewRenderResult(false, null, status);
        }

        var rendered = new SceneDirectorRenderedLocalEffectPreview(
            preview?.PreviewRenderKey ?? preview?.CacheKey ?? lead.EventId.ToString("N"),
            frames,
            profile.Width,
            profile.Height,
            profile.FrameRate,
            effectId,
            DateTime.UtcNow);
        return new SceneDirectorLocalEffectPreviewRenderResult(true, rendered, source.SourceKind);
    }
}

/// <summary>
/// Renders one preview slide through the render connector's preview-job path (graph renderer
/// and FFmpeg) at the quality profile's size and rate, and hands back the frames the job wrote.
/// An effect the registry cannot run on the slide's sources falls back to pass-through, as the
/// final build does; a job that fails answers GpuPreviewRendererUnavailable.
/// </summary>
internal static class SceneDirectorPreviewJobRunner
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorPreviewRenderer");

    public static IMediaSource CreateSource(string id, string path, double startOffsetSeconds, double durationSeconds)
    {
        var extension = Path.GetExtension(path)?.ToLowerInvariant();
        return extension is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".webm" or ".avi"
            ? new VideoMediaSource(id, path, Math.Max(0, startOffsetSeconds), durationSeconds, null)
            : new ImageMediaSource(id, path);
    }

    public static async Task<(IReadOnlyList<FrameContainer>? Frames, string? Status)> RenderAsync(
        VideoStoryCardData? story,
        SlideRenderInfo slide,
        SceneDirectorPreviewQualityProfile profile,
        string route,
        CancellationToken cancellationToken)
    {
        if (!EffectRegistry.TryValidateEffectKeyForSlide(slide.EffectId, slide, out var validationReason))
        {
            Log.Debug("[SD_PREVIEW_EFFECT_CONTRACT_FALLBACK] Route={Route} Effect={Effect} Reason={Reason} Action=PassThrough", route, slide.EffectId ?? "<none>", validationReason);
            slide.EffectId = "VS|PassThrough";
            slide.EffectParams = null;
            slide.SecondarySource = null;
        }

        var card = new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, Title = route, VideoStory = story ?? new VideoStoryCardData() };
        var folder = Path.Combine(Path.GetTempPath(), route, card.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        var job = new RenderJob
        {
            JobId = Guid.NewGuid(),
            OriginCardId = card.Id,
            Name = route,
            CreatedUtc = DateTime.UtcNow,
            CardKind = ObdemexCardKind.VideoStory,
            Slides = new List<SlideRenderInfo> { slide },
            CaptureGeneratedFramesForDiagnostics = true,
            OutputSettings = new RenderOutputSettings
            {
                Width = Math.Max(2, profile.Width - profile.Width % 2),
                Height = Math.Max(2, profile.Height - profile.Height % 2),
                FrameRate = profile.FrameRate,
                OutputPath = Path.Combine(folder, "preview.mp4"),
                InteractivePreviewRenderPriority = true
            }
        };

        try
        {
            await AppRenderEngineConnector.Instance.RunPreviewJobAsync(card, job, route, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (null, SceneDirectorPreviewRendererStatus.Canceled);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SD_PREVIEW_JOB_FAILED] Route={Route} Effect={Effect}", route, slide.EffectId ?? "<none>");
            return (null, SceneDirectorPreviewRendererStatus.GpuUnavailable);
        }

        var frames = job.GeneratedFrames.Where(x => x?.HasCpuPixelFrame == true).ToList();
        return frames.Count == 0
            ? (null, SceneDirectorPreviewRendererStatus.GpuUnavailable)
            : (frames, slide.EffectId);
    }
}
