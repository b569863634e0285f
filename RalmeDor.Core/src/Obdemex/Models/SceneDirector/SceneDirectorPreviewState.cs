using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// The editor's current preview: what is shown, the hints printed beside it, the rendered local
/// effect or transition frames, and the parity proof shared with the final render.
/// </summary>
public sealed class SceneDirectorPreviewState
{
    public bool IsBusy { get; set; }
    public bool HasVisiblePreview { get; set; }
    public bool IsCacheHit { get; set; }
    public bool IsTransitionPreview { get; set; }
    public string? CardId { get; set; }
    public Guid? TargetId { get; set; }
    public string? CacheKey { get; set; }
    public int CacheEntryCount { get; set; }
    public string? InvalidationReason { get; set; }
    public string? StatusText { get; set; }
    public long ComputeDurationMs { get; set; }
    public DateTime? LastCompletedUtc { get; set; }

    public string? PreviewToyId { get; set; }
    public string? PreviewEffectId { get; set; }
    public string? PreviewRenderKey { get; set; }
    public string? PreviewLabel { get; set; }
    public string? AccentHex { get; set; }
    public string? PreviewDirectionHint { get; set; }
    public string? PreviewSpreadHint { get; set; }
    public string? PreviewTimingHint { get; set; }
    public string? PreviewSupportHint { get; set; }
    public string? PreviewCommitHint { get; set; }
    public SceneDirectorPreviewQualityHint PreviewQuality { get; set; }
    public SceneDirectorTargetBinding? PreviewTargetBinding { get; set; }
    public double PreviewStartTimeSeconds { get; set; }
    public double PreviewEndTimeSeconds { get; set; }

    public bool HasRenderedPreview { get; set; }
    public string? RenderedPreviewKind { get; set; }
    public string? RenderedPreviewEffectId { get; set; }
    public string? RenderedPreviewRenderStatus { get; set; }
    public int RenderedPreviewFrameCount { get; set; }
    public int RenderedPreviewWidth { get; set; }
    public int RenderedPreviewHeight { get; set; }
    public double RenderedPreviewFrameRate { get; set; }

    public bool HasRenderedTransitionPreview { get; set; }
    public string? TransitionPreviewRenderStatus { get; set; }
    public string? TransitionPreviewSourceStatus { get; set; }
    public string? TransitionPreviewSourceFingerprint { get; set; }
    public string? TransitionStartSourceToken { get; set; }
    public string? TransitionStartSourcePath { get; set; }
    public string? TransitionEndSourceToken { get; set; }
    public string? TransitionEndSourcePath { get; set; }
    public int TransitionPreviewFrameCount { get; set; }
    public int TransitionPreviewWidth { get; set; }
    public int TransitionPreviewHeight { get; set; }
    public double TransitionPreviewFrameRate { get; set; }

    public string? ParityPreviewKind { get; set; }
    public string? ParityPreviewEffectId { get; set; }
    public int ParityPreviewEffectHash { get; set; }
    public string? ParityPreviewRenderKey { get; set; }
    public string? ParityPreviewStatus { get; set; }
    public int ParityPreviewFrameCount { get; set; }
    public int ParityPreviewWidth { get; set; }
    public int ParityPreviewHeight { get; set; }
    public double ParityPreviewFrameRate { get; set; }
    public double ParityPreviewPlanHash { get; set; }
    public double ParityPreviewEventSetHash { get; set; }
    public double ParityPreviewLayerSetHash { get; set; }
    public double ParityPreviewSupportBundleHash { get; set; }

    /// <summary>
    /// Hides the preview and drops its rendered frames; the reason becomes both the invalidation
    /// reason and the status line. Card, cache key and timing window are kept.
    /// </summary>
    public void ClearVisiblePreview(string reason)
    {
        IsBusy = false;
        HasVisiblePreview = false;
        IsTransitionPreview = false;
        IsCacheHit = false;
        InvalidationReason = reason;
        StatusText = reason;
        PreviewToyId = null;
        PreviewEffectId = null;
        PreviewRenderKey = null;
        PreviewTargetBinding = null;

        HasRenderedPreview = false;
        RenderedPreviewKind = null;
        RenderedPreviewEffectId = null;
        RenderedPreviewRenderStatus = null;
        RenderedPreviewFrameCount = 0;
        RenderedPreviewWidth = 0;
        RenderedPreviewHeight = 0;
        RenderedPreviewFrameRate = 0;

        HasRenderedTransitionPreview = false;
        TransitionPreviewRenderStatus = null;
        TransitionPreviewFrameCount = 0;
        TransitionPreviewWidth = 0;
        TransitionPreviewHeight = 0;
        TransitionPreviewFrameRate = 0;
    }

    /// <summary>
    /// A member-wise copy; the target binding is cloned so the copy can be edited on its own.
    /// </summary>
    public SceneDirectorPreviewState Clone()
    {
        var copy = (SceneDirectorPreviewState)MemberwiseClone();
        copy.PreviewTargetBinding = PreviewTargetBinding?.Clone();
        return copy;
    }
}
