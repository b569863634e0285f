/*
 * Decides where the Beat Card's timing comes from: sound extracted from a clip, or generated
 * silent audio with movement-only analysis. It also tracks which applied Beat Lab effect is
 * selected and maps effect targets between video space and the on-screen preview surface. Each
 * audio choice writes into Data, clears or replaces analysis and variant state, then schedules a
 * plan rebuild, invalidates previews, queues media scanning and notifies bindings. Target points
 * come from a track built per preview file on a background task. The view supplies the live
 * preview time and the viewport sizes, which together decide where markers are drawn. All points
 * are normalized 0..1, and TryGetUniformVideoRect gives the fitted video rectangle used for both
 * surface-to-video and video-to-surface conversion.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.App.Features.BeatMusic;

public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Track for the preview file in _beatLabTargetTrackPath; null until a build finishes, and
    /// reset to null when the preview file is missing.
    /// </summary>
    private BeatLabTargetTrack? _beatLabTargetTrack;
    /// <summary>
    /// Live playhead used to resolve markers; kept non-negative and reset to 0 whenever a new track
    /// is bound.
    /// </summary>
    private double _beatLabLivePreviewTimeSeconds;
    /// <summary>
    /// Pixel sizes of the source video and of the drawing surface, each floored at 0; unless all
    /// four exceed 1, marker mapping falls back to the identity.
    /// </summary>
    private double _markerVideoWidth;
    private double _markerVideoHeight;
    private double _markerSurfaceWidth;
    private double _markerSurfaceHeight;

    /// <summary>
    /// True while the card has neither an audio file nor permission to render silently, meaning the
    /// user still has to pick an audio source.
    /// </summary>
    public bool NeedsAudioDecision =>
        string.IsNullOrWhiteSpace(Data.MusicAudioPath)
        && !Data.AllowSilentMovementOnlyRender;

    public bool IsSilentMovementOnly => Data.IsSilentMovementMode;

    /// <summary>
    /// Returns null without probing when the audio decision is already made or there are no clips;
    /// otherwise the service looks through the clip list for one that carries audio.
    /// </summary>
    internal async Task<BeatMusicClipAudioOffer?> FindClipAudioOfferAsync(CancellationToken ct = default)
    {
        if (!NeedsAudioDecision || Data.ClipPaths.Count == 0)
        {
            return null;
        }

        return await BeatMusicClipAudioService
            .FindFirstClipWithAudioAsync(Data.ClipPaths, ct)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Replaces the card's music with sound extracted from one clip; a blank or missing path
    /// returns without changing anything. The fingerprint is taken over all current clip paths so
    /// the decision can be tied to this exact clip set.
    /// </summary>
    public async Task UseOriginalClipAudioAsync(
        Guid cardId,
        string clipPath,
        double durationSeconds,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clipPath) || !File.Exists(clipPath))
        {
            return;
        }

        string clipFingerprint = BeatMusicClipAudioService.BuildClipDecisionFingerprint(Data.ClipPaths);
        string audioPath = await BeatMusicClipAudioService.ExtractClipAudioAsync(cardId, clipPath, ct).ConfigureAwait(true);
        // A caller-supplied duration above 0.1 s is trusted; anything smaller, including 0 or
        // negative, triggers a probe of the clip itself.
        double resolvedDuration = durationSeconds > 0.1
            ? durationSeconds
            : await BeatMusicClipAudioService.ResolveDurationAsync(clipPath, ct).ConfigureAwait(true);

        Data.MusicAudioPath = audioPath;
        // Duration is clamped to 1..60 s, so a 75 s clip gives 60 and the segment end becomes
        // min(target length, 60); the segment always restarts at 0.
        Data.AudioDurationSeconds = Math.Clamp(resolvedDuration, 1.0, 60.0);
        Data.MusicSegmentStartSeconds = 0;
        Data.MusicSegmentEndSeconds = Math.Min(
            Data.TargetShortDurationSeconds,
            Data.AudioDurationSeconds);
        Data.MarkClipAudio(clipPath, clipFingerprint);
        // Beat, drop and energy markers came from the previous audio, so they and the analyzed and
        // variant flags are reset until the new sound is analyzed.
        Data.IsAnalyzed = false;
        Data.VariantsCreated = false;
        Data.BeatMarkersSeconds.Clear();
        Data.DropMarkersSeconds.Clear();
        Data.HighEnergyMarkersSeconds.Clear();
        Data.LastQuickFix = "Clip sound will drive the Beat Card.";
        Data.LastPreparedHandoffSummary = string.Empty;
        // Plan rebuild, preview invalidation and media scanning are queued before NotifyAll, so
        // bindings refresh once against the already-updated Data.
        SchedulePlanRebuild("Clip sound selected. Updating beat plan...", 80);
        InvalidateVariantPreviewCache("Clip sound changed. Build the four previews again.", true);
        QueueMediaEvidenceRefresh([clipPath, audioPath], "Scanning clip sound and motion...");
        NotifyAll();
    }

    /// <summary>
    /// Switches to effects-only mode by generating silent audio as long as the visual material and
    /// analyzing it at once with the silent analysis factory. Unlike the clip-audio path, the card
    /// is left analyzed rather than waiting for a beat analysis.
    /// </summary>
    public void UseSilentMovementOnly(Guid cardId)
    {
        double visualDuration = ResolveVisualDurationSeconds();
        string clipFingerprint = BeatMusicClipAudioService.BuildClipDecisionFingerprint(Data.ClipPaths);
        string silentAudio = BeatMusicClipAudioService.CreateSilentAudio(cardId, visualDuration);

        Data.MusicAudioPath = silentAudio;
        Data.AudioDurationSeconds = Math.Clamp(visualDuration, 1.0, 60.0);
        Data.MusicSegmentStartSeconds = 0;
        Data.MusicSegmentEndSeconds = Math.Min(
            Data.TargetShortDurationSeconds,
            Data.AudioDurationSeconds);
        Data.MarkSilentMovementOnly(clipFingerprint);

        var analysis = BeatMusicSilentAnalysisFactory.Create(Data, Data.AudioDurationSeconds);
        BeatMusicComposerService.ApplyAnalysis(Data, analysis);
        Data.VariantsCreated = false;
        Data.LastQuickFix = "Effects-only mode: movement drives the edit. Music sync is limited.";
        Data.LastPreparedHandoffSummary =
            "Beat Card is using silent movement-only timing. Render keeps visual FX and skips music.";
        SchedulePlanRebuild("Effects-only mode ready. Updating movement plan...", 80);
        InvalidateVariantPreviewCache("Audio mode changed. Build the four previews again.", true);
        // Both clips and images are scanned, because movement rather than sound now drives timing.
        QueueMediaEvidenceRefresh(
            Data.ClipPaths.Concat(Data.ImagePaths).ToArray(),
            "Scanning movement for effects-only mode...");
        NotifyAll();
    }

    /// <summary>
    /// Does nothing outside silent mode. It first regenerates the silent audio file if it is gone,
    /// then runs silent analysis only when the card is not already analyzed. Regenerating the file
    /// does not reset IsAnalyzed, so existing markers are kept.
    /// </summary>
    public void EnsureSilentAnalysisIfNeeded(Guid cardId)
    {
        if (!Data.IsSilentMovementMode)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Data.MusicAudioPath) || !File.Exists(Data.MusicAudioPath))
        {
            Data.MusicAudioPath = BeatMusicClipAudioService.CreateSilentAudio(
                cardId,
                ResolveVisualDurationSeconds());
        }

        if (Data.IsAnalyzed)
        {
            return;
        }

        var analysis = BeatMusicSilentAnalysisFactory.Create(Data, ResolveVisualDurationSeconds());
        BeatMusicComposerService.ApplyAnalysis(Data, analysis);
        Data.LastQuickFix = "Effects-only mode: movement timing ready.";
        NotifyAll();
    }

    /// <summary>
    /// Uses the first clip path that exists on disk. If its duration is over 0.35 s, the result is
    /// min(clip duration, target length); otherwise it is the target clamped to 1..60. For example,
    /// a 12 s clip with a 30 s target gives 12, while no usable clip with a 90 s target gives 60.
    /// </summary>
    private double ResolveVisualDurationSeconds()
    {
        string? firstClip = Data.ClipPaths.FirstOrDefault(File.Exists);
        if (!string.IsNullOrWhiteSpace(firstClip))
        {
            double clipDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(firstClip);
            if (clipDuration > 0.35)
            {
                return Math.Min(clipDuration, Data.TargetShortDurationSeconds);
            }
        }

        return Math.Clamp(Data.TargetShortDurationSeconds, 1.0, 60.0);
    }

    /// <summary>
    /// Records the draft change in Data and logs a short hash of the draft signature instead of the
    /// full text. It then refreshes the general, fix-deck, preview and control-layer bindings.
    /// </summary>
    public void MarkBeatLabDraftChanged(string reason)
    {
        Data.MarkBeatLabDraftChanged(reason);
        RuntimeLog.Information(
            "[BEAT_LAB_DRAFT_REVISION] Revision={Revision} SignatureHash={SignatureHash} Reason={Reason}",
            Data.BeatLabDraftRevision,
            StableHash(Data.BeatLabDraftSignature),
            reason);

        NotifyAll();
        NotifyFixDeckChanged();
        NotifyPreviewStateChanged();
        NotifyBeatLabControlLayerChanged();
    }

    /// <summary>
    /// Hash kept stable across runs, unlike string.GetHashCode, which .NET randomizes per process.
    /// Because + binds tighter than ^, each step is (hash * 33) ^ c, wrapping silently inside
    /// unchecked. Null and empty both give the seed 5381, printed as hex "1505".
    /// </summary>
    private static string StableHash(string? text)
    {
        unchecked
        {
            int hash = 5381;
            string value = text ?? string.Empty;
            foreach (char c in value)
            {
                hash = (hash << 5) + hash ^ c;
            }

            return Math.Abs(hash).ToString("X");
        }
    }

    /// <summary>
    /// Auto entries are those flagged IsVariantAutoFx; every other entry counts as user, so the two
    /// counts always sum to the collection size.
    /// </summary>
    public int BeatLabAutoFxCount =>
        BeatLabAppliedHeroEffects.Count(x => x.IsVariantAutoFx);

    public int BeatLabUserFxCount =>
        BeatLabAppliedHeroEffects.Count - BeatLabAutoFxCount;

    /// <summary>
    /// For example, five applied effects with two auto gives "5 FX · 2 Auto · 3 User".
    /// </summary>
    public string BeatLabFxStackHeaderText =>
        BeatLabAppliedHeroEffects.Count <= 0
            ? "0 FX"
            : $"{BeatLabAppliedHeroEffects.Count} FX · {BeatLabAutoFxCount} Auto · {BeatLabUserFxCount} User";

    public string BeatLabFxStackSourceText =>
        BeatLabAutoFxCount <= 0
            ? "Manual Beat Lab stack · preview markers visible"
            : "4-Variant Auto-FX · editable/removable · preview markers stay manual-only";

    public string BeatLabMarkerScopeText =>
        BeatLabUserFxCount <= 0
            ? "tracking markers: manual FX only"
            : $"tracking markers: {BeatLabUserFxCount} manual";

    private static bool IsVariantAutoFxChip(BeatMusicEffectChip chip)
    {
        return BeatMusicUserHeroEffectGuard.IsVariantAutoFx(chip);
    }

    private static string ResolveFxOriginLabel(BeatMusicEffectChip chip)
    {
        return IsVariantAutoFxChip(chip) ? "Auto" : "User";
    }

    /// <summary>
    /// Case-insensitive lookup of the remembered placement id; null when nothing is selected or the
    /// selected entry is no longer in the collection.
    /// </summary>
    public BeatLabAppliedHeroEffectItem? BeatLabSelectedFx =>
        BeatLabAppliedHeroEffects.FirstOrDefault(x =>
            string.Equals(x.PlacementId, _beatLabSelectedFxPlacementId, StringComparison.OrdinalIgnoreCase));

    public string BeatLabSelectedFxTitle =>
        BeatLabSelectedFx is null ? "Tap an FX bubble" : "Editing · " + BeatLabSelectedFx.EffectName;

    public string BeatLabSelectedFxSubtitle =>
        BeatLabSelectedFx is null
            ? "Pick one active vibe, then tune Calm / Vibe / Hype."
            : $"{BeatLabSelectedFx.OriginBadgeText} · {BeatLabSelectedFx.TargetLabel} · {BeatLabSelectedFx.TimeText} · {BeatLabSelectedFx.StrengthLabel}";

    public string BeatLabSelectedFxStrengthText =>
        BeatLabSelectedFx is null ? "No FX selected" : BeatLabSelectedFx.StrengthLabel + " intensity";

    private string _beatLabSelectedFxPlacementId = string.Empty;
    private string _beatLabTargetTrackPath = string.Empty;

    /// <summary>
    /// Blank ids and ids not present in the applied collection are ignored, so the stored selection
    /// only ever changes to an entry that exists at that moment.
    /// </summary>
    public void SelectBeatLabAppliedHeroEffect(string placementId)
    {
        if (string.IsNullOrWhiteSpace(placementId))
        {
            return;
        }

        if (!BeatLabAppliedHeroEffects.Any(x =>
                string.Equals(x.PlacementId, placementId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _beatLabSelectedFxPlacementId = placementId;
        NotifyBeatLabInspectorChanged();
    }

    /// <summary>
    /// Returns the stored id only while it still matches an applied entry, and never substitutes
    /// another one; otherwise it returns an empty string.
    /// </summary>
    public string ResolveExplicitSelectedBeatLabFxPlacementId()
    {
        if (!string.IsNullOrWhiteSpace(_beatLabSelectedFxPlacementId)
            && BeatLabAppliedHeroEffects.Any(x => string.Equals(
                x.PlacementId,
                _beatLabSelectedFxPlacementId,
                StringComparison.OrdinalIgnoreCase)))
        {
            return _beatLabSelectedFxPlacementId;
        }

        return string.Empty;
    }

    /// <summary>
    /// Same as the explicit lookup, but falls back to the last applied entry, and to an empty
    /// string when none are applied.
    /// </summary>
    public string ResolveSelectedBeatLabFxPlacementId()
    {
        string explicitId = ResolveExplicitSelectedBeatLabFxPlacementId();
        if (!string.IsNullOrWhiteSpace(explicitId))
        {
            return explicitId;
        }

        return BeatLabAppliedHeroEffects.LastOrDefault()?.PlacementId ?? string.Empty;
    }

    /// <summary>
    /// Called after the applied collection is rebuilt. It clears the selection when the collection
    /// is empty, keeps a still-present selection, and otherwise moves it to the last entry. The
    /// inspector is always notified, because the selected item's text may have changed even when
    /// its id did not.
    /// </summary>
    private void SyncBeatLabSelectedFxAfterRefresh()
    {
        if (BeatLabAppliedHeroEffects.Count == 0)
        {
            _beatLabSelectedFxPlacementId = string.Empty;
            NotifyBeatLabInspectorChanged();
            return;
        }

        if (string.IsNullOrWhiteSpace(_beatLabSelectedFxPlacementId)
            || BeatLabAppliedHeroEffects.All(x =>
                !string.Equals(x.PlacementId, _beatLabSelectedFxPlacementId, StringComparison.OrdinalIgnoreCase)))
        {
            _beatLabSelectedFxPlacementId = BeatLabAppliedHeroEffects.Last().PlacementId;
        }

        NotifyBeatLabInspectorChanged();
    }

    private void NotifyBeatLabInspectorChanged()
    {
        OnPropertyChanged(nameof(BeatLabSelectedFx));
        OnPropertyChanged(nameof(BeatLabSelectedFxTitle));
        OnPropertyChanged(nameof(BeatLabSelectedFxSubtitle));
        OnPropertyChanged(nameof(BeatLabSelectedFxStrengthText));
    }

    private double BeatLabLivePreviewTimeSeconds => _beatLabLivePreviewTimeSeconds;

    /// <summary>
    /// Shows "loading" both before a build finishes and when the bound track has no samples.
    /// </summary>
    public string BeatLabTrackingStatusText
    {
        get
        {
            if (_beatLabTargetTrack is null || _beatLabTargetTrack.Samples.Count == 0)
            {
                return "Tracking: loading";
            }

            if (!_beatLabTargetTrack.ModelBacked)
            {
                return "Tracking: fallback anchors";
            }

            return $"Tracking: pose · {_beatLabTargetTrack.ModelBackedPointCount} pts";
        }
    }

    /// <summary>
    /// Binds a target track to the preview file. A missing file clears the track, and the same file
    /// with a non-empty track returns early. A track with zero samples is rebuilt on the next call.
    /// The path is recorded before the background build, so a newer call overwrites it and this
    /// call discards its stale result after the await.
    /// </summary>
    public async Task PrepareBeatLabTargetTrackAsync(string? previewPath)
    {
        if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
        {
            _beatLabTargetTrack = null;
            _beatLabTargetTrackPath = string.Empty;
            RefreshBeatLabControlLayer();
            OnPropertyChanged(nameof(BeatLabTrackingStatusText));
            return;
        }

        if (string.Equals(_beatLabTargetTrackPath, previewPath, StringComparison.OrdinalIgnoreCase)
            && (_beatLabTargetTrack?.Samples.Count ?? 0) > 0)
        {
            return;
        }

        _beatLabTargetTrackPath = previewPath;
        BeatLabTargetTrack track = await Task.Run(() => BeatLabTargetTrackBuilder.Build(previewPath))
            .ConfigureAwait(true);
        if (!string.Equals(_beatLabTargetTrackPath, previewPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _beatLabTargetTrack = track;
        _beatLabLivePreviewTimeSeconds = 0.0;
        RefreshBeatLabControlLayer();
        OnPropertyChanged(nameof(BeatLabTrackingStatusText));
        Serilog.Log.Information(
            "[BEAT_LAB_TARGET_TRACK_BOUND] Preview={Preview} Samples={Samples} Pose={Pose}",
            Path.GetFileName(previewPath),
            track.Samples.Count,
            track.ModelBacked);
    }

    /// <summary>
    /// Builds the target track for the next preview; force rebuilds it even for the same file.
    /// True when the preview now has a track with samples.
    /// </summary>
    public async Task<bool> PrepareBeatLabNextTargetTrackAsync(string? previewPath, bool force, CancellationToken ct)
    {
        // Forcing clears the remembered path so the same-file early return cannot fire.
        ct.ThrowIfCancellationRequested();
        if (force)
        {
            _beatLabTargetTrackPath = string.Empty;
        }

        await PrepareBeatLabTargetTrackAsync(previewPath).ConfigureAwait(true);
        // True only when this preview was not superseded by another call while building and the
        // bound track has samples.
        return string.Equals(_beatLabTargetTrackPath, previewPath, StringComparison.OrdinalIgnoreCase)
            && (_beatLabTargetTrack?.Samples.Count ?? 0) > 0;
    }

    /// <summary>
    /// Negative times become 0, and changes under 45 ms from the last stored time are ignored to
    /// avoid rebuilding markers on every tick. For example, 1.00 → 1.03 is skipped, but 1.00 → 1.05
    /// rebuilds. Because the comparison is against the stored time, slow drift accumulates until it
    /// crosses the threshold.
    /// </summary>
    public void UpdateBeatLabLiveTargetTime(double timeSeconds)
    {
        double normalizedTime = Math.Max(0.0, timeSeconds);
        if (Math.Abs(_beatLabLivePreviewTimeSeconds - normalizedTime) < 0.045)
        {
            return;
        }

        _beatLabLivePreviewTimeSeconds = normalizedTime;
        RebuildBeatLabPreviewMarkers();
        NotifyBeatLabControlLayerChanged();
    }

    /// <summary>
    /// Stores the latest video and surface sizes, then redraws the markers, since the fitted video
    /// rectangle depends on all four values.
    /// </summary>
    public void SetBeatLabMarkerViewport(
        double videoWidth,
        double videoHeight,
        double surfaceWidth,
        double surfaceHeight)
    {
        _markerVideoWidth = Math.Max(0.0, videoWidth);
        _markerVideoHeight = Math.Max(0.0, videoHeight);
        _markerSurfaceWidth = Math.Max(0.0, surfaceWidth);
        _markerSurfaceHeight = Math.Max(0.0, surfaceHeight);
        RebuildBeatLabPreviewMarkers();
        NotifyBeatLabControlLayerChanged();
    }

    /// <summary>
    /// Removes the letterbox offset and scale from a normalized surface point. For a 1080x1920
    /// video on a 1000x1000 surface, the width is 0.5625 and the offset 0.21875, so surface x 0.5
    /// maps to video x 0.5, and surface x 0.1 clamps to 0. The 0.001 floor avoids division by zero.
    /// </summary>
    public (double X, double Y) ConvertBeatLabSurfacePointToVideoPoint(double surfaceX, double surfaceY)
    {
        double x = Clamp01(surfaceX);
        double y = Clamp01(surfaceY);

        if (!TryGetUniformVideoRect(out double offsetX, out double offsetY, out double width, out double height))
        {
            return (x, y);
        }

        double videoX = (x - offsetX) / Math.Max(0.001, width);
        double videoY = (y - offsetY) / Math.Max(0.001, height);
        return (Clamp01(videoX), Clamp01(videoY));
    }

    /// <summary>
    /// Tap and DrawArea follow the body part the tap was bound to when one resolves, else the
    /// stored hero point. Other targets use the tracked point, then the fallback point for that
    /// target.
    /// </summary>
    private (double X, double Y) ResolveTargetPointAt(string target, double timeSeconds)
    {
        string normalized = NormalizeTargetId(target);
        if (normalized == "Tap" || normalized == "DrawArea")
        {
            if (TryResolveManualBoundTrackPoint(timeSeconds, out BeatLabTargetPoint manualPoint))
            {
                return (Clamp01(manualPoint.X), Clamp01(manualPoint.Y));
            }

            return (
                Clamp01(Data.BeatLabHeroTargetX),
                Clamp01(Data.BeatLabHeroTargetY));
        }

        if (TryResolveTrackPoint(normalized, timeSeconds, out BeatLabTargetPoint point))
        {
            return (Clamp01(point.X), Clamp01(point.Y));
        }

        return ResolveFallbackTargetPoint(normalized);
    }

    /// <summary>
    /// The out point defaults to the stored hero target marked ManualTap. True only when a part is
    /// bound, a track exists and that part resolves with confidence of at least 0.05.
    /// </summary>
    private bool TryResolveManualBoundTrackPoint(double timeSeconds, out BeatLabTargetPoint point)
    {
        point = new BeatLabTargetPoint
        {
            TargetId = "Tap",
            X = Clamp01(Data.BeatLabHeroTargetX),
            Y = Clamp01(Data.BeatLabHeroTargetY),
            Source = "ManualTap"
        };

        string bound = Data.BeatLabHeroTargetBoundPart;
        if (string.IsNullOrWhiteSpace(bound) || _beatLabTargetTrack is null)
        {
            return false;
        }

        BeatLabTargetPoint boundPoint = _beatLabTargetTrack.Resolve(bound, timeSeconds);
        if (boundPoint is null || boundPoint.Confidence < 0.05)
        {
            return false;
        }

        point = boundPoint;
        return true;
    }

    /// <summary>
    /// Scores each candidate part at the live preview time, skipping any with confidence below
    /// 0.05. Score is confidence·0.54 + motion·0.18 + impact·0.16 − distance·1.35. For example,
    /// confidence 0.9, motion 0.2, impact 0.1 at distance 0.1 scores 0.486+0.036+0.016−0.135 =
    /// 0.403. Ties keep the earlier candidate in list order.
    /// </summary>
    private bool TryBindManualTapToNearestBodyPart(
        double videoX,
        double videoY,
        out string targetId,
        out BeatLabTargetPoint point)
    {
        targetId = "Tap";
        point = new BeatLabTargetPoint
        {
            TargetId = "Tap",
            X = Clamp01(videoX),
            Y = Clamp01(videoY),
            Source = "ManualTap"
        };

        if (_beatLabTargetTrack is null)
        {
            return false;
        }

        string[] candidates =
        [
            "Core", "Belly", "Head", "LeftHand", "RightHand", "LeftFoot", "RightFoot",
            "Feet", "Clap", "Swipe", "Step"
        ];

        double bestScore = double.NegativeInfinity;
        foreach (string candidate in candidates)
        {
            BeatLabTargetPoint candidatePoint = _beatLabTargetTrack.Resolve(candidate, BeatLabLivePreviewTimeSeconds);
            if (candidatePoint is null || candidatePoint.Confidence < 0.05)
            {
                continue;
            }

            double dx = candidatePoint.X - videoX;
            double dy = candidatePoint.Y - videoY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            double score = candidatePoint.Confidence * 0.54
                + candidatePoint.MotionEnergy * 0.18
                + candidatePoint.Impact * 0.16
                - distance * 1.35;

            if (score > bestScore)
            {
                bestScore = score;
                targetId = NormalizeTargetId(candidate);
                point = candidatePoint;
            }
        }

        // Accepts the best candidate only above −0.11 and when it is not a fallback anchor. On
        // false, the out values may still hold the best-scoring candidate, so read them only on
        // true.
        return bestScore > -0.11
            && !string.Equals(point.Source, "Fallback", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Like ResolveTargetPointAt at the live time, but unbound manual targets use the coordinates
    /// passed in, and the result is mapped onto the surface.
    /// </summary>
    private (double X, double Y) ResolveMarkerPoint(string target, double storedX, double storedY)
    {
        string normalized = NormalizeTargetId(target);
        if (normalized == "Tap" || normalized == "DrawArea")
        {
            if (TryResolveManualBoundTrackPoint(_beatLabLivePreviewTimeSeconds, out BeatLabTargetPoint manualPoint))
            {
                return TransformBeatLabPoint(manualPoint.X, manualPoint.Y);
            }

            return TransformBeatLabPoint(Clamp01(storedX), Clamp01(storedY));
        }

        var source = ResolveTargetPointAt(normalized, _beatLabLivePreviewTimeSeconds);
        return TransformBeatLabPoint(source.X, source.Y);
    }

    /// <summary>
    /// The out point defaults to a centre-low fallback at (0.50, 0.56). A resolved point is
    /// rejected only when its confidence is 0 or below, which is looser than the 0.05 floor used
    /// for manual binding.
    /// </summary>
    private bool TryResolveTrackPoint(string target, double timeSeconds, out BeatLabTargetPoint point)
    {
        point = new BeatLabTargetPoint
        {
            TargetId = target,
            X = 0.50,
            Y = 0.56,
            Source = "Fallback"
        };

        if (_beatLabTargetTrack is null)
        {
            return false;
        }

        BeatLabTargetPoint resolved = _beatLabTargetTrack.Resolve(target, timeSeconds);
        if (resolved is null || resolved.Confidence <= 0.0)
        {
            return false;
        }

        point = resolved;
        // Debug logging is limited to the first 0.08 s and the 0.08 s after each whole second, so
        // 3.05 logs while 3.5 and 2.95 do not.
        if (timeSeconds <= 0.08 || Math.Abs(timeSeconds % 1.0) < 0.08)
        {
            Log.Debug(
                "[BEAT_LAB_MARKER_RESOLVED] Target={Target} Source={Source} Confidence={Confidence:0.000} X={X:0.000} Y={Y:0.000} Time={Time:0.000}",
                target,
                resolved.Source,
                resolved.Confidence,
                resolved.X,
                resolved.Y,
                timeSeconds);
        }

        return true;
    }

    /// <summary>
    /// Inverse of the surface-to-video conversion. In the 1080x1920-on-square example, video x 0
    /// lands at surface x 0.21875 and video x 0.5 stays at 0.5.
    /// </summary>
    private (double X, double Y) TransformBeatLabPoint(double videoX, double videoY)
    {
        double fx = Clamp01(videoX);
        double fy = Clamp01(videoY);

        if (!TryGetUniformVideoRect(out double offsetX, out double offsetY, out double width, out double height))
        {
            return (fx, fy);
        }

        double screenX = offsetX + (fx * width);
        double screenY = offsetY + (fy * height);
        return (Clamp01(screenX), Clamp01(screenY));
    }

    /// <summary>
    /// Describes where a uniformly fitted video sits inside the surface, in normalized units. A
    /// wider surface gives side bars: width = videoAspect/surfaceAspect, centred by offsetX.
    /// Otherwise bars go top and bottom, for example 1920x1080 on a square surface gives height
    /// 0.5625 and offsetY 0.21875. Returns false, with the full 0..1 rectangle, while any size is
    /// still 1 or less.
    /// </summary>
    private bool TryGetUniformVideoRect(
        out double offsetX,
        out double offsetY,
        out double width,
        out double height)
    {
        offsetX = 0.0;
        offsetY = 0.0;
        width = 1.0;
        height = 1.0;

        if (_markerVideoWidth <= 1.0 || _markerVideoHeight <= 1.0
            || _markerSurfaceWidth <= 1.0 || _markerSurfaceHeight <= 1.0)
        {
            return false;
        }

        double videoAspect = _markerVideoWidth / Math.Max(1.0, _markerVideoHeight);
        double surfaceAspect = _markerSurfaceWidth / Math.Max(1.0, _markerSurfaceHeight);

        if (surfaceAspect > videoAspect)
        {
            height = 1.0;
            width = videoAspect / surfaceAspect;
            offsetX = (1.0 - width) * 0.5;
        }
        else
        {
            width = 1.0;
            height = surfaceAspect / videoAspect;
            offsetY = (1.0 - height) * 0.5;
        }

        return true;
    }

    /// <summary>
    /// Values are formatted with the invariant culture so logged decimals always use a dot whatever
    /// the user's locale.
    /// </summary>
    private void LogBeatLabManualSurfaceMapping(double surfaceX, double surfaceY, double videoX, double videoY)
    {
        Log.Information(
            "[BEAT_LAB_TARGET_SURFACE_MAPPED] SurfaceX={SurfaceX} SurfaceY={SurfaceY} VideoX={VideoX} VideoY={VideoY}",
            surfaceX.ToString("0.000", CultureInfo.InvariantCulture),
            surfaceY.ToString("0.000", CultureInfo.InvariantCulture),
            videoX.ToString("0.000", CultureInfo.InvariantCulture),
            videoY.ToString("0.000", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The handoff mutates Data for the chosen variant and preview. The control layer is refreshed
    /// before notifying, so bound views read the new effect list.
    /// </summary>
    public BeatLabVariantEntryResult ApplyVariantBeatLabEntry(
        string variantName,
        string previewPath,
        BeatLabVariantEntryMode mode)
    {
        BeatLabVariantEntryResult entry = BeatMusicVariantAutoFxBeatLabHandoff.Apply(Data, variantName, previewPath, mode);
        RefreshBeatLabControlLayer();
        NotifyAll();
        NotifyFixDeckChanged();
        return entry;
    }

    /// <summary>
    /// The out values are filled whenever a manifest is read, even if it belongs to another
    /// variant, with negative counts floored at 0. True only when the manifest's variant matches
    /// the normalized name and it holds at least one effect.
    /// </summary>
    public bool HasVariantAutoFxManifest(string? previewPath, string variantName, out int effectCount, out string summary)
    {
        effectCount = 0;
        summary = string.Empty;
        if (!BeatMusicVariantAutoFxManifestStore.TryRead(previewPath, out BeatMusicVariantAutoFxManifest manifest))
        {
            return false;
        }

        effectCount = Math.Max(0, manifest.EffectCount);
        summary = manifest.Summary ?? string.Empty;
        return string.Equals(
                manifest.VariantName,
                BeatMusicVariantStrategy.Normalize(variantName),
                StringComparison.OrdinalIgnoreCase)
            && effectCount > 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly ObdemexCardData _card;
    public BeatMusicCardData Data { get; }
    public ObservableCollection<BeatMusicStyleOption> Styles { get; } = [];
    public ObservableCollection<BeatMusicStrengthOption> Strengths { get; } = [];
    public ObservableCollection<BeatMusicVariantOption> Variants { get; } = [];
    public ObservableCollection<BeatMusicMomentOption> MomentOptions { get; } = [];
    public ObservableCollection<BeatMusicLengthOption> LengthOptions { get; } = [];
    public ObservableCollection<BeatMusicFlowModeOption> FlowModeOptions { get; } = [];
    public ObservableCollection<BeatMusicPlanSection> Sections { get; } = [];
    public ObservableCollection<BeatMusicEffectChip> Effects { get; } = [];
    public ObservableCollection<BeatMusicFavoriteVariant> FavoritePreviewVariants { get; } = [];
    public ObservableCollection<BeatLabAppliedHeroEffectItem> BeatLabAppliedHeroEffects { get; } = [];
    public ObservableCollection<BeatLabPreviewMarkerItem> BeatLabPreviewMarkers { get; } = [];
    public ObservableCollection<BeatLabHeroEffectOption> BeatLabHeroEffects { get; } = [];
    public ObservableCollection<BeatLabHeroTargetOption> BeatLabHeroTargets { get; } = [];
    private bool _isBeatFixDeckOpen;
    private bool _isHypeOverlayVisible;
    private string _hypeHeadline = "Ready to cook the beat.";
    private string _hypeSubline = "Drop a clip and song. Obvovo keeps the video smooth.";
    private string _hypePulseText = "▁ ▃ ▅ ▇ ▅ ▃ ▁";
    private string _hypeStageText = "Idle";
    private string _hypeThumbnailSource = "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_hype_energy_stage.png";
    private string _hypeEnergyCaption = "Beat Lab is cooking.";
    private double _hypeProgress;
    private bool _previewRendering;
    private readonly object _beatPlanGate = new();
    private CancellationTokenSource? _planRebuildCts;
    private CancellationTokenSource? _mediaEvidenceCts;
    private int _planRebuildVersion;
    private bool _isVariantInspectMode;
    private bool _isVariantOverlayVisible;
    private string _inspectedVariantName = string.Empty;
    public ObservableCollection<BeatMusicVariantPreviewTileViewModel> VariantPreviewTiles { get; } = [];
    private string _variantOverlayStatusText = "Create 4 looks. Pick the one that sells the clip.";
    private bool _isBuildingVariantPreviews;

    /// <summary>
    /// Creates default Beat data when the card has none and stores it back on the card, so later
    /// edits persist on the card object. Defaults are ensured before the plan is rebuilt. The
    /// source identity is compared before it is sealed; sealing first would hide a source change
    /// made while the card was closed.
    /// </summary>
    public BeatMusicCardViewModel(ObdemexCardData card)
    {
        _card = card;
        Data = card.BeatMusic ?? (card.BeatMusic = BeatMusicCardData.CreateDefault());
        Data.EnsureDefaults();
        Data.EnsureFixDeckDefaults();
        Data.RebuildPlanForCurrentSegment();
        SchedulePlanRebuild("Preparing beat plan...", 80);
        _card.Title = string.IsNullOrWhiteSpace(_card.Title) ? "New Beat Edit" : _card.Title;
        SeedOptions();
        RefreshCollections();
        if (Data.IsBeatVisualSourceIdentityChanged())
        {
            Data.ClearBeatSourceBoundState(
                "Source changed while the card was closed. Build four fresh previews.",
                clearVisibleResults: true);
        }
        Data.SealBeatVisualSourceIdentity("ViewModelInit");
        InitializeVariantPreviewState();
        InitializeBeatLabHeroEffects();
        RefreshFavorites();
    }

    /// <summary>
    /// Silent mode is checked first because in that mode MusicAudioPath points at the generated
    /// silent file, which should not be shown as a track.
    /// </summary>
    public string MusicSummary =>
        Data.IsSilentMovementMode
            ? "Effects only"
            : !string.IsNullOrWhiteSpace(Data.MusicAudioPath)
                ? Path.GetFileName(Data.MusicAudioPath)
                : "Add 1 track";

    public string MusicCount =>
        Data.IsSilentMovementMode
            ? "No music · effects only"
            : !string.IsNullOrWhiteSpace(Data.MusicAudioPath)
                ? (Data.IsClipAudioMode ? "Clip sound" : "1 track")
                : "No track";
    public string ClipCount => $"{Data.ClipPaths.Count} clips";
    public string ImageCount => $"{Data.ImagePaths.Count} images";
    /// <summary>
    /// The negated comparison also sends NaN to "00:00", since NaN &gt; 0.1 is false.
    /// </summary>
    public string SongDurationText => !(Data.AudioDurationSeconds > 0.1) ? "00:00" : FormatTime(Data.AudioDurationSeconds);
}
