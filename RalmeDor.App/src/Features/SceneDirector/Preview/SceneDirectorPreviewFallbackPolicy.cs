/*
 * Builds fallback preview states and loop status text for when no rendered preview can be shown.
 * BuildNoTarget returns an idle, invisible state that keeps the session's card and a short window
 * around the playhead, and BuildLoopWaitingText turns a preview state, or its absence, into loop
 * status text.
 */
using System;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorPreviewFallbackPolicy
{
    public SceneDirectorPreviewState BuildNoTarget(SceneDirectorSessionState session, string cacheKey, string reason)
    {
        return new SceneDirectorPreviewState
        {
            IsBusy = false,
            HasVisiblePreview = false,
            CardId = session.ActiveCardId,
            CacheKey = cacheKey,
            PreviewQuality = default,
            StatusText = reason,
            PreviewStartTimeSeconds = Math.Max(0, session.PlayheadSeconds - 0.2),
            PreviewEndTimeSeconds = Math.Min(session.TotalDurationSeconds, session.PlayheadSeconds + 0.8),
            LastCompletedUtc = DateTime.UtcNow,
            InvalidationReason = reason
        };
    }

    public string BuildLoopWaitingText(SceneDirectorPreviewState preview)
    {
        if (preview == null)
        {
            return "Preview pending.";
        }

        return preview.HasVisiblePreview
            ? $"Looping {preview.PreviewStartTimeSeconds:0.00}s → {preview.PreviewEndTimeSeconds:0.00}s · {preview.PreviewLabel ?? preview.PreviewToyId ?? "preview"}"
            : preview.StatusText ?? "Loop preview is waiting for a valid target or event.";
    }
}
