/*
 * Stamps and logs matching diagnostic evidence for Scene Director effects on both the preview path
 * and the render path. StampPreview writes trimmed identifiers, clamped sizes and an effect hash
 * onto a preview state. StampRenderParams writes the same kind of hash, plus timing and event
 * data, into a render segment's numeric parameter map. LogPreviewState and LogRenderSegment read
 * that evidence back and emit it through SceneDirectorLogGate, which throttles repeats per key and
 * first reports how many were dropped. StableHash links the two sides: both hash an effect id the
 * same way, so equal hashes in the two logs point to the same effect.
 */
using System;

using Serilog;

using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Diagnostics;

/// <summary>
/// Shared verification stamps for Scene Director preview/export parity.
/// The hash is a deliberately simple stable polynomial diagnostic so every
/// layer can log/export the same evidence without sharing mutable effect state.
/// </summary>
internal static class SceneDirectorEffectParityAudit
{
    /// <summary>
    /// Trims and lowercases before hashing, so " Blur" and "blur" give the same value, and null,
    /// empty or whitespace input gives 0. Example: "A" becomes "a" (97), so the result is 23 * 31 +
    /// 97 = 810.
    /// </summary>
    public static int StableHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        // The multiplication overflows quickly on longer strings, and unchecked makes it wrap
        // instead of throwing, so the result stays deterministic.
        unchecked
        {
            int hash = 23;
            string normalized = value.Trim().ToLowerInvariant();
            foreach (char c in normalized)
            {
                hash = (hash * 31) + c;
            }

            return hash;
        }
    }

    public static void StampPreview(
        SceneDirectorPreviewState? preview,
        string? kind,
        string? effectId,
        string? renderKey,
        int frameCount,
        int width,
        int height,
        double fps,
        string? status)
    {
        // Does nothing for a null preview. Text fields are trimmed, blank ones are stored as null,
        // and negative counts, sizes and frame rates are clamped to 0.
        if (preview is null)
        {
            return;
        }

        preview.ParityPreviewKind = Normalize(kind);
        preview.ParityPreviewEffectId = Normalize(effectId);
        preview.ParityPreviewRenderKey = Normalize(renderKey);
        // Hashes the raw effectId, but StableHash trims it itself, so this equals the hash the
        // render side computes for the same id.
        preview.ParityPreviewEffectHash = StableHash(effectId);
        preview.ParityPreviewFrameCount = Math.Max(0, frameCount);
        preview.ParityPreviewWidth = Math.Max(0, width);
        preview.ParityPreviewHeight = Math.Max(0, height);
        preview.ParityPreviewFrameRate = Math.Max(0d, fps);
        preview.ParityPreviewStatus = Normalize(status);
    }

    public static void StampRenderParams(
        VideoStoryEffectSegment? segment,
        SceneDirectorEventBase? sceneEvent,
        string? kind,
        string? sourceToken)
    {
        if (segment is null || sceneEvent is null)
        {
            return;
        }

        // A new map compares keys ignoring case, while an existing map keeps whatever comparer it
        // already has. Every key below is overwritten on each call.
        segment.EffectParams ??= new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.EffectParams["sceneDirectorParityRender"] = 1d;
        // The int hashes are stored as doubles, and every int fits exactly in a double, so the
        // values round-trip unchanged.
        segment.EffectParams["sceneDirectorParityKindHash"] = StableHash(kind);
        segment.EffectParams["sceneDirectorParityEffectHash"] = StableHash(segment.EffectId);
        segment.EffectParams["sceneDirectorParitySourceHash"] = StableHash(sourceToken);
        segment.EffectParams["sceneDirectorParityStartSec"] = segment.StartSeconds;
        segment.EffectParams["sceneDirectorParityEndSec"] = segment.EndSeconds;
        // Clamped so that an inverted segment, for example start 2.5 and end 1.0, records 0 rather
        // than -1.5.
        segment.EffectParams["sceneDirectorParityDurationSec"] = Math.Max(0d, segment.EndSeconds - segment.StartSeconds);
        segment.EffectParams["sceneDirectorParityEventKind"] = (double)sceneEvent.Kind;
        segment.EffectParams["sceneDirectorParityStackOrder"] = sceneEvent.StackOrder;
        segment.EffectParams["sceneDirectorParityOwnerSceneDirector"] = 1d;
    }

    public static void LogPreviewState(SceneDirectorPreviewState? preview, string marker)
    {
        if (preview is null)
        {
            return;
        }

        var label = string.IsNullOrWhiteSpace(marker) ? "SD_PARITY_PREVIEW" : marker;
        var window = TimeSpan.FromSeconds(20);
        // The throttle key uses the first non-null effect id and render key from the parity,
        // rendered and requested fields, so repeated logs for the same card and effect within 20
        // seconds collapse into one. A null part leaves an empty slot in the key.
        string key = $"{preview.CardId}|{preview.ParityPreviewEffectId ?? preview.RenderedPreviewEffectId ?? preview.PreviewEffectId}|{preview.ParityPreviewRenderKey ?? preview.PreviewRenderKey ?? preview.CacheKey}";
        // When the call is throttled, nothing is written. Otherwise the number of dropped calls is
        // reported before the message itself.
        if (!SceneDirectorLogGate.ShouldLog(label, key, window, out int suppressed))
        {
            return;
        }

        SceneDirectorLogGate.WriteSuppressedSummary(Log.Logger, label, key, suppressed, window);
        Log.Debug(
            "[{Marker}] CardId={CardId} Kind={Kind} Effect={EffectId} Hash={Hash} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} Start={Start:F3}s End={End:F3}s Status={Status}",
            label,
            preview.CardId ?? "<none>",
            preview.ParityPreviewKind ?? preview.RenderedPreviewKind ?? (preview.IsTransitionPreview ? "Transition" : "Ghost"),
            preview.ParityPreviewEffectId ?? preview.RenderedPreviewEffectId ?? preview.PreviewEffectId ?? "<none>",
            preview.ParityPreviewEffectHash,
            preview.ParityPreviewFrameCount,
            preview.ParityPreviewWidth,
            preview.ParityPreviewHeight,
            preview.ParityPreviewFrameRate,
            preview.PreviewStartTimeSeconds,
            preview.PreviewEndTimeSeconds,
            preview.ParityPreviewStatus ?? preview.RenderedPreviewRenderStatus ?? preview.TransitionPreviewRenderStatus ?? preview.PreviewSupportHint ?? "<none>");
    }

    public static void LogRenderSegment(
        SceneDirectorEventBase? sceneEvent,
        VideoStoryEffectSegment? segment,
        string? kind,
        string? sourceToken)
    {
        if (sceneEvent is null || segment is null)
        {
            return;
        }

        var window = TimeSpan.FromSeconds(45);
        // Times are rounded to three decimals in the key, so segments that differ by less than a
        // millisecond share one 45-second throttle slot.
        string key = $"{sceneEvent.EventId:D}|{segment.EffectId}|{segment.StartSeconds:0.000}|{segment.EndSeconds:0.000}|{segment.PrimaryPhaseKey}|{segment.SecondaryPhaseKey}";
        if (!SceneDirectorLogGate.ShouldLog("SD_PARITY_RENDER_EVENT", key, window, out int suppressed))
        {
            return;
        }

        SceneDirectorLogGate.WriteSuppressedSummary(Log.Logger, "SD_PARITY_RENDER_EVENT", key, suppressed, window);
        // Kind is logged as given, without trimming, unlike the source token, which goes through
        // Normalize.
        Log.Debug(
            "[SD_PARITY_RENDER_EVENT] EventId={EventId} Kind={Kind} Effect={EffectId} Hash={Hash} Source={Source} SourceHash={SourceHash} Start={Start:F3}s End={End:F3}s Duration={Duration:F3}s Phase={Phase} Primary={Primary} Secondary={Secondary} Target={Target}",
            sceneEvent.EventId,
            kind,
            segment.EffectId ?? "<none>",
            StableHash(segment.EffectId),
            Normalize(sourceToken),
            StableHash(sourceToken),
            segment.StartSeconds,
            segment.EndSeconds,
            Math.Max(0d, segment.EndSeconds - segment.StartSeconds),
            segment.Phase,
            segment.PrimaryPhaseKey ?? "<none>",
            segment.SecondaryPhaseKey ?? "<none>",
            FormatTarget(sceneEvent));
    }

    private static string FormatTarget(SceneDirectorEventBase sceneEvent)
    {
        SceneDirectorTargetBinding? target = sceneEvent switch
        {
            SceneDirectorLocalEffectEvent localEvent => localEvent.TargetBinding,
            SceneDirectorBehaviorEvent behaviorEvent => behaviorEvent.TargetBinding,
            _ => null
        };

        return target is null
            ? "<none>"
            : $"{target.Kind} x={target.XNorm:0.000} y={target.YNorm:0.000} w={target.WidthNorm:0.000} h={target.HeightNorm:0.000} r={target.RadiusNorm:0.000}";
    }

    private static string? Normalize(string? value)
    {
        // Returns null for blank input so that ?? fallback chains move on to the next candidate
        // field.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
