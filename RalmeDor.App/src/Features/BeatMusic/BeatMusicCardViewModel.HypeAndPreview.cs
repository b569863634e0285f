/*
 * Drives the Beat Music card's loading overlay, its bindable option and plan collections, and its
 * preview state, and runs its background plan work. The hype overlay is a small state machine:
 * StartHype shows it and sets its texts, UpdateHype moves progress and captions, and StopHype
 * fills the bar and hides it. A preview counts as current only while the fingerprint stored by
 * MarkPreviewReady equals one rebuilt from the card's present settings and media files. Plan
 * rebuilds, media scans, analysis and variant creation run on thread-pool tasks that serialize on
 * _beatPlanGate. They then post SeedOptions and NotifyAll back to the WPF dispatcher, and a newer
 * rebuild or scan cancels an older one by swapping its CancellationTokenSource.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;

namespace RalmeDor.App.Features.BeatMusic;

using RalmeDor.App.Features.BeatMusic.BeatFxPro;

public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rewrites in place every chip that IsUserHeroChip accepts and returns how many were
    /// rewritten. Each rewritten chip gets the resolved intent contract with the given render
    /// scope, "BeatAndMotion" triggering and required motion. Chips that are not hero chips keep
    /// their positions and values.
    /// </summary>
    private int ApplyBeatLabHeroScopeToExistingEffects(string renderScope)
    {
        // A null list becomes an empty one, so the method returns 0 and later readers of
        // EffectChips see a list rather than null.
        if (Data.EffectChips == null)
            Data.EffectChips = new List<BeatMusicEffectChip>();

        // Indexes are materialized into a list first, so assigning into Data.EffectChips[index]
        // inside the loop does not change a sequence that is still being enumerated.
        var heroIndexes = Data.EffectChips
            .Select((chip, index) => new { chip, index })
            .Where(x => IsUserHeroChip(x.chip))
            .Select(x => x.index)
            .ToList();

        foreach (var index in heroIndexes)
        {
            var raw = Data.EffectChips[index];
            // The resolver builds the contract using the card's hero duration mode first; the
            // with-expression then overrides only scope, trigger mode and the motion flag.
            var contract = BeatLabEffectIntentContractResolver.Resolve(raw, Data.BeatLabHeroEffectDurationMode) with
            {
                RenderScope = BeatLabEffectIntentContractResolver.NormalizeRenderScope(renderScope),
                TriggerMode = "BeatAndMotion",
                MotionRequired = true
            };

            // An existing placement id is kept; a blank one gets the first 12 characters of a
            // hyphen-free "N" Guid. The chip is also stamped with the variant and preview path
            // that are current at this moment.
            Data.EffectChips[index] = BeatLabEffectIntentContractResolver.ApplyToChip(raw, contract) with
            {
                UserPlacementId = string.IsNullOrWhiteSpace(raw.UserPlacementId)
                    ? Guid.NewGuid().ToString("N")[..12]
                    : raw.UserPlacementId,
                UserSourceVariant = Data.SelectedVariant,
                UserSourcePreviewPath = Data.LastPreviewPath
            };
        }

        // The count covers matched hero chips, so it is 0 when none qualify, even if the list
        // holds other chips.
        return heroIndexes.Count;
    }

    /// <summary>
    /// The setter is private; in this code only StartHype and StopHype change it, and it raises
    /// PropertyChanged only on an actual change.
    /// </summary>
    public bool IsHypeOverlayVisible
    {
        get => _isHypeOverlayVisible;
        private set
        {
            if (_isHypeOverlayVisible == value)
            {
                return;
            }

            _isHypeOverlayVisible = value;
            OnPropertyChanged(nameof(IsHypeOverlayVisible));
        }
    }

    public string HypeHeadline
    {
        get => _hypeHeadline;
        private set
        {
            if (string.Equals(_hypeHeadline, value, StringComparison.Ordinal))
            {
                return;
            }

            // The ordinal comparison runs on the raw value, and a null value is stored as an empty
            // string, so the getter never returns null once it has been set.
            _hypeHeadline = value ?? string.Empty;
            OnPropertyChanged(nameof(HypeHeadline));
        }
    }

    public string HypeSubline
    {
        get => _hypeSubline;
        private set
        {
            if (string.Equals(_hypeSubline, value, StringComparison.Ordinal))
            {
                return;
            }

            _hypeSubline = value ?? string.Empty;
            OnPropertyChanged(nameof(HypeSubline));
        }
    }

    public string HypePulseText
    {
        get => _hypePulseText;
        private set
        {
            if (string.Equals(_hypePulseText, value, StringComparison.Ordinal))
            {
                return;
            }

            _hypePulseText = value ?? string.Empty;
            OnPropertyChanged(nameof(HypePulseText));
        }
    }

    public string HypeStageText
    {
        get => _hypeStageText;
        private set
        {
            if (string.Equals(_hypeStageText, value, StringComparison.Ordinal))
            {
                return;
            }

            _hypeStageText = value ?? string.Empty;
            OnPropertyChanged(nameof(HypeStageText));
        }
    }

    public string HypeThumbnailSource
    {
        get => _hypeThumbnailSource;
        private set
        {
            if (string.Equals(_hypeThumbnailSource, value, StringComparison.Ordinal))
            {
                return;
            }

            // The comparison uses the untrimmed value, while the stored value is trimmed. A blank
            // value falls back to the packaged stage image, so the binding always gets an image
            // source.
            _hypeThumbnailSource = string.IsNullOrWhiteSpace(value)
                ? "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_hype_energy_stage.png"
                : value.Trim();
            OnPropertyChanged(nameof(HypeThumbnailSource));
        }
    }

    public string HypeEnergyCaption
    {
        get => _hypeEnergyCaption;
        private set
        {
            if (string.Equals(_hypeEnergyCaption, value, StringComparison.Ordinal))
            {
                return;
            }

            _hypeEnergyCaption = value ?? string.Empty;
            OnPropertyChanged(nameof(HypeEnergyCaption));
        }
    }

    public double HypeProgress
    {
        get => _hypeProgress;
        private set
        {
            // Out-of-range input is clamped into 0..1 before comparing; e.g. 1.4 stores 1.0. A
            // change under 0.001 (0.5 to 0.5004) is dropped and raises no event.
            var clamped = Math.Clamp(value, 0, 1);
            if (Math.Abs(_hypeProgress - clamped) < 0.001)
            {
                return;
            }

            _hypeProgress = clamped;
            OnPropertyChanged(nameof(HypeProgress));
        }
    }

    /// <summary>
    /// Resets every overlay text, using the defaults for blank arguments, and starts the bar at
    /// 0.08 so a sliver is visible. Visibility is set last, so bound controls already hold the new
    /// texts when the overlay appears.
    /// </summary>
    public void StartHype(string headline, string subline, string stage = "Starting")
    {
        HypeHeadline = string.IsNullOrWhiteSpace(headline) ? "Cooking your beat edit" : headline.Trim();
        HypeSubline = string.IsNullOrWhiteSpace(subline) ? "Obvovo is syncing movement, music, and effects." : subline.Trim();
        HypeStageText = string.IsNullOrWhiteSpace(stage) ? "Starting" : stage.Trim();
        HypePulseText = "▁ ▃ ▅ ▇ █ ▇ ▅ ▃ ▁";
        HypeEnergyCaption = "Loading without freezing the card.";
        HypeThumbnailSource = ResolveHypeThumbnail();
        HypeProgress = 0.08;
        IsHypeOverlayVisible = true;
    }

    /// <summary>
    /// A blank stage keeps the current stage text, and the pulse is replaced only when one is
    /// given. The caption is picked from the unclamped progress: -0.2 and 0.3 give "Finding
    /// motion.", 0.5 gives "Syncing beat energy.", and 0.72 or 1.5 gives "Charging previews.".
    /// </summary>
    public void UpdateHype(string stage, double progress, string? pulse = null)
    {
        HypeStageText = string.IsNullOrWhiteSpace(stage) ? HypeStageText : stage.Trim();
        HypeProgress = progress;

        if (!string.IsNullOrWhiteSpace(pulse))
        {
            HypePulseText = pulse.Trim();
        }

        HypeEnergyCaption = progress switch
        {
            < 0.35 => "Finding motion.",
            < 0.72 => "Syncing beat energy.",
            _ => "Charging previews."
        };
    }

    /// <summary>
    /// Returns the first image path only when no first clip exists on disk and that image file
    /// exists. An existing first clip, or a missing image, yields the default stage image, so a
    /// clip is never used as the thumbnail.
    /// </summary>
    private string ResolveHypeThumbnail()
    {
        var clip = Data.ClipPaths.Count > 0 ? Data.ClipPaths[0] : string.Empty;
        if (!string.IsNullOrWhiteSpace(clip) && File.Exists(clip))
        {
            return "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_hype_energy_stage.png";
        }

        var image = Data.ImagePaths.Count > 0 ? Data.ImagePaths[0] : string.Empty;
        return string.IsNullOrWhiteSpace(image) || !File.Exists(image)
            ? "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_hype_energy_stage.png"
            : image;
    }

    /// <summary>
    /// Progress is pushed to 1.0 before the overlay is hidden. The stage text changes only when a
    /// final stage is given, otherwise the last stage text remains.
    /// </summary>
    public void StopHype(string? finalStage = null)
    {
        if (!string.IsNullOrWhiteSpace(finalStage))
        {
            HypeStageText = finalStage.Trim();
        }

        HypeProgress = 1.0;
        IsHypeOverlayVisible = false;
    }

    /// <summary>
    /// Rebuilds every option list from Data's current selections. When called off the UI thread it
    /// re-posts itself through the dispatcher and returns, so the bound collections are only
    /// mutated on the dispatcher thread.
    /// </summary>
    private void SeedOptions()
    {
        if (NeedsUiDispatch())
        {
            DispatchToUi(SeedOptions);
            return;
        }

        // Each option is flagged by exact ordinal string equality with the stored selection, so a
        // stored value not in these lists leaves every option unselected.
        Styles.Clear();
        Styles.Add(new BeatMusicStyleOption("✦", "Clean", Data.SelectedStyle == "Clean"));
        Styles.Add(new BeatMusicStyleOption("≈", "Smooth", Data.SelectedStyle == "Smooth"));
        Styles.Add(new BeatMusicStyleOption("⚡", "Hype", Data.SelectedStyle == "Hype"));
        Styles.Add(new BeatMusicStyleOption("🔥", "Hard", Data.SelectedStyle == "Hard"));
        Styles.Add(new BeatMusicStyleOption("☾", "Dark", Data.SelectedStyle == "Dark"));

        Strengths.Clear();
        Strengths.Add(new BeatMusicStrengthOption("Calm", Data.SelectedStrength == "Calm"));
        Strengths.Add(new BeatMusicStrengthOption("Balanced", Data.SelectedStrength == "Balanced"));
        Strengths.Add(new BeatMusicStrengthOption("Strong", Data.SelectedStrength == "Strong"));

        FlowModeOptions.Clear();
        FlowModeOptions.Add(new BeatMusicFlowModeOption("Auto", "Auto choose", "Best mode for your media", Data.CreatorFlowMode == "Auto"));
        FlowModeOptions.Add(new BeatMusicFlowModeOption("Performance", "Performance clip", "Dance · sport · action", Data.CreatorFlowMode == "Performance"));
        FlowModeOptions.Add(new BeatMusicFlowModeOption("Montage", "Montage", "Clips · images · drops", Data.CreatorFlowMode == "Montage"));

        MomentOptions.Clear();
        MomentOptions.Add(new BeatMusicMomentOption("Best drop", "Use the strongest hit", Data.SelectedMusicMomentKind == "Best drop"));
        MomentOptions.Add(new BeatMusicMomentOption("Strong chorus", "Use the most stable energy", Data.SelectedMusicMomentKind == "Strong chorus"));
        MomentOptions.Add(new BeatMusicMomentOption("Fastest part", "Use dense beat action", Data.SelectedMusicMomentKind == "Fastest part"));
        MomentOptions.Add(new BeatMusicMomentOption("Start of song", "Use the opening", Data.SelectedMusicMomentKind == "Start of song"));
        MomentOptions.Add(new BeatMusicMomentOption("Custom", "Keep manual cut", Data.SelectedMusicMomentKind == "Custom"));

        LengthOptions.Clear();
        // A length is selected when it lies within 0.1 s of the target; e.g. target 15.05 selects
        // the "15s" entry, and a target of 12 selects none. The label format "0" turns 8.0 into
        // "8s".
        foreach (var seconds in new[] { 8.0, 10.0, 15.0, 20.0, 24.0, 30.0, 45.0, 60.0 })
        {
            LengthOptions.Add(new BeatMusicLengthOption($"{seconds:0}s", seconds, Math.Abs(Data.TargetShortDurationSeconds - seconds) < 0.1));
        }

        Variants.Clear();
        Variants.Add(new BeatMusicVariantOption("Variant A", "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_variant_a.png", Data.SelectedVariant == "Variant A"));
        Variants.Add(new BeatMusicVariantOption("Variant B", "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_variant_b.png", Data.SelectedVariant == "Variant B"));
        Variants.Add(new BeatMusicVariantOption("Variant C", "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_variant_c.png", Data.SelectedVariant == "Variant C"));
        Variants.Add(new BeatMusicVariantOption("Variant D", "/RalmeDor.App;component/Assets/Ui/BeatMusic/beat_variant_d.png", Data.SelectedVariant == "Variant D"));
        // Runs after the four variants are re-added, so it sees the refreshed Variants list.
        RefreshVariantPreviewTiles();
    }

    /// <summary>
    /// Mirrors Data.PlanSections and Data.EffectChips into the bound collections by clearing and
    /// re-adding the same item references. It uses the same self-dispatch guard as SeedOptions.
    /// </summary>
    private void RefreshCollections()
    {
        if (NeedsUiDispatch())
        {
            DispatchToUi(RefreshCollections);
            return;
        }

        Sections.Clear();
        foreach (var section in Data.PlanSections)
        {
            Sections.Add(section);
        }

        Effects.Clear();
        foreach (var effect in Data.EffectChips)
        {
            Effects.Add(effect);
        }
    }

    /// <summary>
    /// Stamps the card's UTC update time, re-mirrors the collections and raises change events for
    /// every derived display property. When called off-thread, all of it, the timestamp included,
    /// is deferred to the dispatcher.
    /// </summary>
    private void NotifyAll()
    {
        if (NeedsUiDispatch())
        {
            DispatchToUi(NotifyAll);
            return;
        }

        _card.UpdatedAt = DateTime.UtcNow;
        RefreshCollections();
        OnPropertyChanged(nameof(MusicSummary));
        OnPropertyChanged(nameof(MusicCount));
        OnPropertyChanged(nameof(ClipCount));
        OnPropertyChanged(nameof(ImageCount));
        OnPropertyChanged(nameof(SongDurationText));
        OnPropertyChanged(nameof(ShortLengthText));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(SegmentText));
        OnPropertyChanged(nameof(MomentText));
        OnPropertyChanged(nameof(EndOnBeatText));
        OnPropertyChanged(nameof(AnalyzedText));
        OnPropertyChanged(nameof(BpmText));
        OnPropertyChanged(nameof(StrongBeatText));
        OnPropertyChanged(nameof(DropText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(EvidenceSummaryText));
        OnPropertyChanged(nameof(FlowModeText));
        OnPropertyChanged(nameof(FlowModeReasonText));
        OnPropertyChanged(nameof(CanRender));
        NotifyPreviewStateChanged();
        NotifyVariantPreviewStateChanged();
        OnPropertyChanged(nameof(BeatFixDeckStatusText));
        OnPropertyChanged(nameof(FavoriteSummaryText));
        OnPropertyChanged(nameof(VariantPreviewActionText));
        OnPropertyChanged(nameof(VariantPreviewButtonText));
    }

    private static bool NeedsUiDispatch()
    {
        // Returns false when there is no WPF Application, such as in a plain test host, so callers
        // then run inline on whatever thread they are on.
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is not null && !dispatcher.CheckAccess();
    }

    private static void DispatchToUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // BeginInvoke queues the action asynchronously, so the caller returns before the
            // action has run.
            dispatcher.BeginInvoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Requires a music path, at least one clip or image, an effective short length over 2 seconds,
    /// and no preview render in flight.
    /// </summary>
    public bool CanPreview => !string.IsNullOrWhiteSpace(Data.MusicAudioPath) && (Data.ClipPaths.Count + Data.ImagePaths.Count) > 0 && Data.EffectiveShortDurationSeconds() > 2 && !_previewRendering;

    /// <summary>
    /// Checks the disk on every read, so deleting the preview file flips this and every property
    /// derived from it.
    /// </summary>
    public bool HasPreview => !string.IsNullOrWhiteSpace(Data.LastPreviewPath) && File.Exists(Data.LastPreviewPath);

    /// <summary>
    /// Builds an absolute Uri, so LastPreviewPath is expected to be an absolute file path whenever
    /// HasPreview is true.
    /// </summary>
    public Uri? PreviewSourceUri => HasPreview ? new Uri(Data.LastPreviewPath, UriKind.Absolute) : null;

    /// <summary>
    /// "Rebuild preview" shows only when a preview file exists and its fingerprint still matches; a
    /// running render overrides both other labels.
    /// </summary>
    public string PreviewButtonText => _previewRendering ? "Building preview..." : HasPreview && !PreviewNeedsRefresh ? "Rebuild preview" : "Build preview";

    /// <summary>
    /// Precedence: rendering first, then a missing file, then an outdated fingerprint, then the
    /// stored message, then the generic ready text.
    /// </summary>
    public string PreviewStatusText
    {
        get
        {
            if (_previewRendering)
            {
                return "Preview is rendering with the current music cut and Beat FX.";
            }

            if (!HasPreview)
            {
                return "Build a quick preview before the final render.";
            }

            if (PreviewNeedsRefresh)
            {
                return "Preview is outdated. Rebuild it before judging this variant.";
            }

            if (!string.IsNullOrWhiteSpace(Data.LastPreviewMessage))
            {
                return Data.LastPreviewMessage;
            }

            return "Preview ready.";
        }
    }

    /// <summary>
    /// Rebuilds the fingerprint on every read, which stats each media file. Touching or replacing a
    /// clip or image therefore marks the preview outdated even when no setting changed.
    /// </summary>
    public bool PreviewNeedsRefresh => !HasPreview || !string.Equals(Data.LastPreviewFingerprint, BuildPreviewFingerprint(), StringComparison.Ordinal);

    public void MarkPreviewRendering()
    {
        // This flag disables CanPreview and switches the button text until MarkPreviewReady,
        // MarkPreviewStale or MarkPreviewFailed clears it.
        _previewRendering = true;
        Data.LastPreviewMessage = "Building preview...";
        NotifyPreviewStateChanged();
    }

    /// <summary>
    /// This convenience overload records the draft revision and effect signature that are current
    /// when it is called.
    /// </summary>
    public void MarkPreviewReady(string path) => MarkPreviewReady(path, Data.BeatLabDraftRevision, Data.BuildBeatLabDraftEffectSignature());

    /// <summary>
    /// The path is stored before the fingerprint is taken, and the fingerprint is computed from
    /// settings as they are at completion. PreviewNeedsRefresh then stays false until something in
    /// the fingerprint changes.
    /// </summary>
    public void MarkPreviewReady(string path, int beatLabRevision, string beatLabSignature)
    {
        _previewRendering = false;
        Data.LastPreviewPath = path ?? string.Empty;
        Data.AcceptBeatLabPreviewTruth(beatLabRevision, beatLabSignature);
        Data.AcceptBeatLabCommittedMixTruth(beatLabRevision, beatLabSignature, path);
        Data.LastPreviewFingerprint = BuildPreviewFingerprint();
        Data.LastPreviewBuiltAtUtc = DateTime.UtcNow;
        // The message reports the file name only when the file actually exists on disk at this
        // point.
        Data.LastPreviewMessage = HasPreview
            ? "Preview ready: " + System.IO.Path.GetFileName(Data.LastPreviewPath)
            : "Preview render finished, but the file was not found.";
        NotifyPreviewStateChanged();
    }

    /// <summary>
    /// Clearing the fingerprint forces PreviewNeedsRefresh to true. The old file stays playable
    /// unless clearPath also empties its path.
    /// </summary>
    public void MarkPreviewStale(string message, bool clearPath = false)
    {
        _previewRendering = false;
        if (clearPath)
        {
            Data.LastPreviewPath = string.Empty;
        }

        Data.LastPreviewFingerprint = string.Empty;
        Data.LastPreviewMessage = string.IsNullOrWhiteSpace(message)
            ? "Beat Lab mix changed. Press Show Mix to rebuild the preview."
            : message.Trim();
        NotifyPreviewStateChanged();
    }

    /// <summary>
    /// Path and fingerprint are left untouched, so an earlier successful preview remains shown and
    /// may still count as current.
    /// </summary>
    public void MarkPreviewFailed(string message)
    {
        _previewRendering = false;
        Data.LastPreviewMessage = string.IsNullOrWhiteSpace(message) ? "Preview failed. Check the log." : message.Trim();
        NotifyPreviewStateChanged();
    }

    /// <summary>
    /// Joins with ';' a fixed tag, the media source fingerprint and the music path. Segment bounds,
    /// target length and boosts are formatted invariantly to three decimals, so 15 gives "15.000"
    /// in any locale. It also includes the selections, quality mode, draft revision, effect
    /// signature and the normalized media list. A change in any one of these parts changes the
    /// string.
    /// </summary>
    private string BuildPreviewFingerprint()
    {
        // Clips come before images and the list order is kept, so reordering media alone changes
        // the fingerprint.
        var media = string.Join("|", Data.ClipPaths.Concat(Data.ImagePaths).Select(NormalizePath));
        return string.Join(";", new[]
        {
            "BeatLabPreviewProFxParityV1",
            Data.BuildBeatMediaSourceFingerprint(),
            Data.MusicAudioPath ?? string.Empty,
            Data.MusicSegmentStartSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.MusicSegmentEndSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.TargetShortDurationSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.SelectedMusicMomentKind,
            Data.SelectedStyle,
            Data.SelectedStrength,
            Data.SelectedVariant,
            Data.UseFullHdBeatLabPreview ? "FullHdEditPreview" : "HdEditPreview",
            Data.BeatLabDraftRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Data.BuildBeatLabDraftEffectSignature(),
            Data.ImpactBoost.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.FlashAmount.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.CutDensityBoost.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            Data.HoldBoost.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            media
        });
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            var full = Path.GetFullPath(path.Trim());
            if (!File.Exists(full))
            {
                return full + "@missing";
            }

            var info = new FileInfo(full);
            return full + "@" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "#" + info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Raises the six preview-derived properties together. It has no dispatch guard of its own, so
    /// its callers decide which thread it runs on.
    /// </summary>
    private void NotifyPreviewStateChanged()
    {
        OnPropertyChanged(nameof(CanPreview));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(PreviewSourceUri));
        OnPropertyChanged(nameof(PreviewButtonText));
        OnPropertyChanged(nameof(PreviewStatusText));
        OnPropertyChanged(nameof(PreviewNeedsRefresh));
    }

    public string BeatLabPreviewQualityBadge => UseFullHdBeatLabPreview ? "FULL HD" : "HD";

    public string BeatLabPreviewQualityHint => UseFullHdBeatLabPreview ? "1080p · slower" : "720p · faster";

    public string BeatLabPreviewDurationBadge => UseFullBeatLabPreviewDuration ? "FULL CLIP" : "15 SEC";

    public string BeatLabPreviewDurationHint => UseFullBeatLabPreviewDuration ? "Longer render" : "Default preview";

    /// <summary>
    /// Writes through to Data and replaces the preview message. Because the quality mode is part of
    /// the fingerprint, toggling it marks an existing preview as outdated.
    /// </summary>
    public bool UseFullHdBeatLabPreview
    {
        get => Data.UseFullHdBeatLabPreview;
        set
        {
            if (Data.UseFullHdBeatLabPreview == value)
            {
                return;
            }

            Data.UseFullHdBeatLabPreview = value;
            Data.LastPreviewMessage = value
                ? "Full HD Beat Lab real-FX preview enabled. This can take longer."
                : "HD Beat Lab real-FX preview enabled for editing.";
            OnPropertyChanged(nameof(UseFullHdBeatLabPreview));
            OnPropertyChanged(nameof(BeatLabEditPreviewQualityText));
            OnPropertyChanged(nameof(BeatLabPreviewQualityBadge));
            OnPropertyChanged(nameof(BeatLabPreviewQualityHint));
            NotifyPreviewStateChanged();
        }
    }

    /// <summary>
    /// Writes through to Data, replaces the preview message and refreshes the duration badge, hint
    /// and preview state.
    /// </summary>
    public bool UseFullBeatLabPreviewDuration
    {
        get => Data.UseFullBeatLabPreviewDuration;
        set
        {
            if (Data.UseFullBeatLabPreviewDuration == value)
            {
                return;
            }

            Data.UseFullBeatLabPreviewDuration = value;
            Data.LastPreviewMessage = value
                ? "Full preview duration enabled. This renders the whole selected clip and can take longer."
                : "15 second Beat Lab preview enabled.";
            OnPropertyChanged(nameof(UseFullBeatLabPreviewDuration));
            OnPropertyChanged(nameof(BeatLabPreviewDurationBadge));
            OnPropertyChanged(nameof(BeatLabPreviewDurationHint));
            NotifyPreviewStateChanged();
        }
    }

    /// <summary>
    /// Debounces plan rebuilds: each call bumps the version and replaces the token source, which
    /// cancels the previous call while it is still in its delay. For example, three calls within
    /// 180 ms leave only the third to rebuild the plan.
    /// </summary>
    public void SchedulePlanRebuild(string reason, int debounceMs = 180)
    {
        var version = Interlocked.Increment(ref _planRebuildVersion);
        // The new source is installed before the old one is cancelled and disposed, and any
        // exception from Cancel or Dispose is swallowed.
        var previous = Interlocked.Exchange(ref _planRebuildCts, new CancellationTokenSource());
        try
        {
            previous?.Cancel();
            previous?.Dispose();
        }
        catch
        {
        }

        // Captures this call's source so the task and delay keep its token even after a later call
        // replaces the field.
        var cts = _planRebuildCts!;
        // The status text updates immediately, before the debounce delay starts.
        RunOnUi(() =>
        {
            Data.LastQuickFix = string.IsNullOrWhiteSpace(reason) ? "Beat plan is updating in the background." : reason.Trim();
            OnPropertyChanged(nameof(StatusText));
        });

        Task.Run(async () =>
        {
            // The delay has a 40 ms floor, so a debounceMs of 0 or less still waits 40 ms.
            await Task.Delay(Math.Max(40, debounceMs), cts.Token).ConfigureAwait(false);
            lock (_beatPlanGate)
            {
                // Checked again after taking the gate, since a newer call may have cancelled this
                // one while it waited behind another rebuild.
                cts.Token.ThrowIfCancellationRequested();
                BeatMusicComposerService.RebuildPlan(Data);
            }

            return version;
        }, cts.Token).ContinueWith(task =>
        {
            // Result is read only after cancelled and faulted tasks are excluded, because reading
            // it would throw for them. A rebuild whose version is no longer the latest is dropped
            // without updating the UI.
            if (task.IsCanceled || task.IsFaulted || task.Result != _planRebuildVersion)
            {
                return;
            }

            RunOnUi(() =>
            {
                Data.LastQuickFix = "Beat plan ready. Build the preview deck when you want.";
                SeedOptions();
                NotifyAll();
                RuntimeLog.Information("[BEAT_CARD_PLAN_REBUILD_READY] Card={CardId} Version={Version}", _card.Id, version);
            });
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Refreshes the card's media evidence in the background after new files arrive, then rebuilds
    /// the plan under the plan gate. A newer call cancels an older scan; no existing file, no scan.
    /// </summary>
    private void QueueMediaEvidenceRefresh(string[] paths, string statusText)
    {
        // Only distinct paths that exist on disk count, compared case-insensitively; with none
        // left, nothing is cancelled or scheduled.
        var files = (paths ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _mediaEvidenceCts, cts);
        try
        {
            previous?.Cancel();
            previous?.Dispose();
        }
        catch
        {
        }

        RunOnUi(() =>
        {
            Data.LastEvidenceSummary = string.IsNullOrWhiteSpace(statusText) ? "Scanning media in background..." : statusText.Trim();
            OnPropertyChanged(nameof(EvidenceSummaryText));
        });

        Task.Run(() =>
        {
            // The store scans every clip and image that has no evidence yet, so the new files are
            // picked up there.
            lock (_beatPlanGate)
            {
                cts.Token.ThrowIfCancellationRequested();
                RefreshMediaEvidenceForPlan();
                BeatMusicComposerService.RebuildPlan(Data);
            }
        }, cts.Token).ContinueWith(task =>
        {
            // Also checks the source itself, so a scan that finished but was superseded by a newer
            // call does not reseed or notify.
            if (task.IsCanceled || cts.IsCancellationRequested)
            {
                return;
            }

            if (task.IsFaulted)
            {
                // Failures are only logged; Data.LastEvidenceSummary keeps the scanning text set
                // above.
                RuntimeLog.Warning(task.Exception, "[BEAT_CARD_MEDIA_EVIDENCE_FAIL] Card={CardId}", _card.Id);
                return;
            }

            RunOnUi(() =>
            {
                SeedOptions();
                NotifyAll();
            });
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Applies the analysis, re-picks the segment, refreshes evidence and rebuilds the plan in one
    /// hold of the gate on a pool thread. ConfigureAwait(true) resumes on the caller's context for
    /// the cache invalidation and notifications.
    /// </summary>
    public async Task ApplyAnalysisRuntimeAsync(BeatMusicAnalysisResult result)
    {
        await Task.Run(() =>
        {
            lock (_beatPlanGate)
            {
                BeatMusicComposerService.ApplyAnalysis(Data, result);
                UpdateSegmentFromSelectedMoment();
                RefreshMediaEvidenceForPlan();
                BeatMusicComposerService.RebuildPlan(Data);
            }
        }).ConfigureAwait(true);

        InvalidateVariantPreviewCache("Beat analysis changed the plan. Build the four previews again.", true);
        // The length is rounded for display; e.g. 14.6 s reads "Best 15s moment selected".
        Data.LastQuickFix = $"Best {Math.Round(Data.EffectiveShortDurationSeconds())}s moment selected: {SegmentText}.";
        NotifyAll();
    }

    /// <summary>
    /// Variants are created under the gate off-thread. Options and variant preview state are then
    /// rebuilt in that order before the preview cache is invalidated and every property is
    /// notified.
    /// </summary>
    public async Task CreateVariantsRuntimeAsync()
    {
        await Task.Run(() =>
        {
            lock (_beatPlanGate)
            {
                BeatMusicComposerService.CreateVariants(Data);
            }
        }).ConfigureAwait(true);

        SeedOptions();
        InitializeVariantPreviewState();
        InvalidateVariantPreviewCache("Variants updated. Build the four previews again.", true);
        NotifyAll();
    }

    public async Task UpdateMusicDurationRuntimeAsync(string path, double fallbackDuration, CancellationToken ct = default)
    {
        var info = await BeatMusicMediaInfoCache.GetAsync(path, ct).ConfigureAwait(true);
        // A probed duration of 0.1 s or less is treated as unknown, and the fallback is floored at
        // 1 s.
        var duration = info.DurationSeconds > 0.1 ? info.DurationSeconds : Math.Max(1, fallbackDuration);
        Data.AudioDurationSeconds = duration;
        // Only the segment end moves: a 20 s target on a 12 s song gives an end of 12, while the
        // start keeps its current value.
        Data.MusicSegmentEndSeconds = Math.Min(Data.TargetShortDurationSeconds, duration);
        Data.LastQuickFix = "Track ready. Beat scan will use cached duration.";
        // Uses a shorter 80 ms debounce, while NotifyAll shows the new duration right away without
        // waiting for the rebuild.
        SchedulePlanRebuild("Track duration cached. Updating beat plan...", 80);
        NotifyAll();
    }

    /// <summary>
    /// Same dispatch rule as DispatchToUi: queue the action asynchronously when off the dispatcher
    /// thread, otherwise run it inline.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Sets the segment from the selected moment kind. The target length is floored at 8 s and then
    /// capped at the song length.
    /// </summary>
    private void UpdateSegmentFromSelectedMoment()
    {
        var target = Math.Max(8, Data.TargetShortDurationSeconds);
        var songDuration = Math.Max(0, Data.AudioDurationSeconds);
        // Without a known song length the segment becomes 0 to target, and this branch rebuilds
        // the plan and collections itself.
        if (songDuration <= 0.1)
        {
            Data.MusicSegmentStartSeconds = 0;
            Data.MusicSegmentEndSeconds = target;
            BeatMusicComposerService.RebuildPlan(Data);
            RefreshCollections();
            return;
        }

        target = Math.Min(target, songDuration);
        var anchor = PickAnchorSeconds(target);
        // The start is placed before the anchor by a fraction of the target. For example, "Best
        // drop" with a 15 s target and a first drop at 40 s gives 40 − 6.3 = 33.7. A drop at 3 s
        // gives −3.3, and that value is passed on to ApplySegment as is.
        var start = Data.SelectedMusicMomentKind switch
        {
            "Best drop" => anchor - target * 0.42,
            "Strong chorus" => anchor - target * 0.5,
            "Fastest part" => anchor - target * 0.38,
            "Start of song" => 0,
            "Custom" => Data.MusicSegmentStartSeconds,
            _ => anchor - target * 0.42
        };

        ApplySegment(start, target);
    }

    /// <summary>
    /// Takes the first marker that matches the selected kind. "Fastest part" needs more than three
    /// beats and takes the beat one third into the list, e.g. index 10 of 30. Otherwise it falls
    /// back to the first high-energy marker, then the first drop, then the smaller of half the song
    /// and the target (100 s song, 15 s target gives 15).
    /// </summary>
    private double PickAnchorSeconds(double target)
    {
        if (Data.SelectedMusicMomentKind == "Best drop" && Data.DropMarkersSeconds.Count > 0)
        {
            return Data.DropMarkersSeconds[0];
        }

        if (Data.SelectedMusicMomentKind == "Strong chorus" && Data.HighEnergyMarkersSeconds.Count > 0)
        {
            return Data.HighEnergyMarkersSeconds[0];
        }

        if (Data.SelectedMusicMomentKind == "Fastest part" && Data.BeatMarkersSeconds.Count > 3)
        {
            return Data.BeatMarkersSeconds.Skip(Math.Max(0, Data.BeatMarkersSeconds.Count / 3)).FirstOrDefault();
        }

        if (Data.SelectedMusicMomentKind == "Start of song")
        {
            return 0;
        }

        if (Data.HighEnergyMarkersSeconds.Count > 0)
        {
            return Data.HighEnergyMarkersSeconds[0];
        }

        if (Data.DropMarkersSeconds.Count > 0)
        {
            return Data.DropMarkersSeconds[0];
        }

        return Math.Min(Data.AudioDurationSeconds * 0.5, target);
    }

    /// <summary>
    /// Shifts the start by the delta while keeping the effective length, floored at 1 s. It
    /// switches the kind to "Custom", so a later UpdateSegmentFromSelectedMoment keeps this manual
    /// start.
    /// </summary>
    private void MoveSegment(double deltaSeconds)
    {
        var length = Math.Max(1, Data.EffectiveShortDurationSeconds());
        ApplySegment(Data.MusicSegmentStartSeconds + deltaSeconds, length);
        Data.SelectedMusicMomentKind = "Custom";
    }
}
