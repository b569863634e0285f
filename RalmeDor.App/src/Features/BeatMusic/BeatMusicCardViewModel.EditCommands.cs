/*
 * Handles the beat-music card's editing commands: importing music, clips and images, applying beat
 * analysis, changing the segment, length, style, strength and flow mode, building variants,
 * running the Fix Deck and Remix Deck, and keeping favorites. Most commands follow the same order:
 * change `Data`, normalize the flow mode where the inputs changed, schedule a plan rebuild or
 * invalidate the preview cache, write a status line to `Data.LastQuickFix`, reseed options, then
 * raise notifications. The display properties are computed from `Data` on every read, so the UI
 * only updates when `NotifyAll`, `NotifyFixDeckChanged` or `NotifyBeatFixDeckFocusChanged` raises
 * their names.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Services;
using RalmeDor.App.Features.BeatMusic.Brain;

namespace RalmeDor.App.Features.BeatMusic;

public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shows the effective short duration rather than the raw target length, and `DurationText`
    /// reuses it. For example, 27.4 seconds displays as "00:27".
    /// </summary>
    public string ShortLengthText => FormatTime(Data.EffectiveShortDurationSeconds());
    public string DurationText => ShortLengthText;
    /// <summary>
    /// Renders the chosen music window as two formatted times, e.g. start 12 and end 27 give "00:12
    /// → 00:27".
    /// </summary>
    public string SegmentText => FormatTime(Data.MusicSegmentStartSeconds) + " → " + FormatTime(Data.MusicSegmentEndSeconds);
    public string MomentText => Data.SelectedMusicMomentKind;
    public string EndOnBeatText => Data.EndOnBeat ? "End on beat: On" : "End on beat: Off";
    public string AnalyzedText => Data.IsAnalyzed ? "Analyzed" : "Ready";
    public string BpmText => Data.DetectedBpm.ToString();
    public string StrongBeatText => Data.StrongBeatCount.ToString();
    public string DropText => Data.DropCount.ToString();
    public string StatusText => Data.LastQuickFix;
    public string EvidenceSummaryText => Data.LastEvidenceSummary;
    public string FlowModeText => "Mode: " + Data.ResolvedFlowMode;
    public string FlowModeReasonText => Data.FlowModeReason;
    /// <summary>
    /// Rendering needs all five conditions at once: a music path, at least one clip or image, a
    /// finished analysis, created variants, and an effective length above 2 seconds. Three images
    /// with no clips still meet the media condition.
    /// </summary>
    public bool CanRender => !string.IsNullOrWhiteSpace(Data.MusicAudioPath) && (Data.ClipPaths.Count + Data.ImagePaths.Count > 0) && Data.IsAnalyzed && Data.VariantsCreated && Data.EffectiveShortDurationSeconds() > 2.0;

    public void SetMusic(string path, double durationSeconds)
    {
        // A blank path is ignored and leaves the current song and all its state untouched.
        if (string.IsNullOrWhiteSpace(path)) return;
        Data.MusicAudioPath = path;
        Data.MarkExplicitMusicAudio();
        // The duration never drops below 1 second, so the segment end computed below can't be zero
        // or negative.
        Data.AudioDurationSeconds = Math.Max(1, durationSeconds);
        // Normalization runs after the new path and duration are stored, so the flow mode is
        // resolved against the new song.
        BeatMusicFlowModeService.NormalizeForCurrentInputs(Data);
        // Analysis, variants and all marker lists belong to the old song, so they are reset.
        // `CanRender` stays false until analysis and variant creation run again.
        Data.IsAnalyzed = false;
        Data.VariantsCreated = false;
        Data.BeatMarkersSeconds.Clear();
        Data.DropMarkersSeconds.Clear();
        Data.HighEnergyMarkersSeconds.Clear();
        Data.MusicSegmentStartSeconds = 0;
        // The default window starts at 0 and lasts the target length, capped by the song length. A
        // 30 s target on a 240 s song gives 0→30; on an 18.5 s song it gives 0→18.5.
        Data.MusicSegmentEndSeconds = Math.Min(Data.TargetShortDurationSeconds, Data.AudioDurationSeconds);
        Data.LastPreparedHandoffSummary = string.Empty;
        Data.LastQuickFix = "Music added. Obvovo will pick a short segment, not the whole song.";
        SchedulePlanRebuild("Music added. Updating beat plan...", 80);
        InvalidateVariantPreviewCache("Source changed. Build the four previews again.", true);
        QueueMediaEvidenceRefresh(new[] { path }, "Scanning music in background...");
        NotifyAll();
    }

    public void AddClips(string[] paths)
    {
        // The returned flag says whether earlier source state was wiped, and only chooses which
        // status message is shown below.
        var clearedOldSourceState = PrepareForClipImport(paths);
        // Clip identity changed, so Beat Music must re-ask Flow whether these clips have audible beat work.
        Data.ResetBeatAudioDecisionForNewClips(BeatMusicClipAudioService.BuildClipDecisionFingerprint(Data.ClipPaths));
        BeatMusicFlowModeService.NormalizeForCurrentInputs(Data);
        SchedulePlanRebuild("Clips added. Updating beat plan...", 80);
        InvalidateVariantPreviewCache("Clip source changed. Build the four previews again.", true);
        // Sealing happens only after normalization, plan scheduling and cache invalidation have
        // run for the new clip set.
        Data.SealBeatVisualSourceIdentity("ClipImportCommitted");
        Data.LastQuickFix = clearedOldSourceState
            ? $"{Data.ClipPaths.Count} clip(s) ready. Old Beat Lab source state was cleared."
            : $"{Data.ClipPaths.Count} clips ready. {Data.ResolvedFlowMode} mode active.";
        // Only the paths passed in are queued for scanning, not clips that were already imported.
        QueueMediaEvidenceRefresh(paths, "Scanning clips in background...");
        NotifyAll();
    }


    public void AddImages(string[] paths)
    {
        // Mirrors `AddClips` without the beat-audio decision reset, since that decision is keyed
        // to clips only.
        var clearedOldSourceState = PrepareForImageImport(paths);
        BeatMusicFlowModeService.NormalizeForCurrentInputs(Data);
        SchedulePlanRebuild("Images added. Updating beat plan...", 80);
        InvalidateVariantPreviewCache("Image source changed. Build the four previews again.", true);
        Data.SealBeatVisualSourceIdentity("ImageImportCommitted");
        Data.LastQuickFix = clearedOldSourceState
            ? $"{Data.ImagePaths.Count} image(s) ready. Old Beat Lab source state was cleared."
            : $"{Data.ImagePaths.Count} images ready. {Data.ResolvedFlowMode} mode active.";
        QueueMediaEvidenceRefresh(paths, "Scanning images in background...");
        NotifyAll();
    }
    /// <summary>
    /// Refreshes evidence synchronously without forcing a rescan. Any exception is caught so
    /// analysis can continue, and only the exception type is recorded, e.g. "Media evidence
    /// fallback: IOException".
    /// </summary>
    private void RefreshMediaEvidenceForPlan()
    {
        try
        {
            BeatMusicMediaEvidenceStore.Refresh(Data, forceScan: false);
        }
        catch (Exception ex)
        {
            Data.LastEvidenceSummary = "Media evidence fallback: " + ex.GetType().Name;
        }
    }

    public void ApplyAnalysis(BeatMusicAnalysisResult result)
    {
        // The order matters: the result is applied, the segment is recomputed from the selected
        // moment, evidence is refreshed, and only then is the plan rebuilt so it can use that
        // evidence.
        BeatMusicComposerService.ApplyAnalysis(Data, result);
        UpdateSegmentFromSelectedMoment();
        RefreshMediaEvidenceForPlan();
        // Evidence BPM is better on full songs. Rebuild once after real media evidence is known.
        BeatMusicComposerService.RebuildPlan(Data);
        InvalidateVariantPreviewCache("Beat analysis changed the plan. Build the four previews again.", true);
        // `Math.Round` rounds midpoints to even, so a 14.5 s effective length reads "Best 14s".
        Data.LastQuickFix = $"Best {Math.Round(Data.EffectiveShortDurationSeconds())}s moment selected: {SegmentText}.";
        NotifyAll();
    }

    public void SelectMoment(string moment)
    {
        // A blank moment is ignored. Unlike import and style changes, this command does not
        // schedule a plan rebuild.
        if (string.IsNullOrWhiteSpace(moment)) return;
        Data.SelectedMusicMomentKind = moment;
        UpdateSegmentFromSelectedMoment();
        Data.LastQuickFix = moment + " selected: " + SegmentText + ".";
        Data.LastPreparedHandoffSummary = "Beat plan changed. Render package and visual proof will be rebuilt on next render.";
        InvalidateVariantPreviewCache("Song moment changed. Build the four previews again.", true);
        SeedOptions();
        NotifyAll();
    }

    public void SelectLength(double seconds)
    {
        // The length is clamped to 8–60 seconds before the segment is recomputed, so 5 becomes 8
        // and 90 becomes 60.
        Data.TargetShortDurationSeconds = Math.Clamp(seconds, 8, 60);
        UpdateSegmentFromSelectedMoment();
        Data.LastQuickFix = $"Short length set to {Math.Round(Data.TargetShortDurationSeconds)}s.";
        InvalidateVariantPreviewCache("Short length changed. Build the four previews again.", true);
        SeedOptions();
        NotifyAll();
    }

    public void ToggleEndOnBeat()
    {
        // Flipping the flag alone doesn't move the cut, so the segment is recomputed right after.
        Data.EndOnBeat = !Data.EndOnBeat;
        UpdateSegmentFromSelectedMoment();
        Data.LastQuickFix = Data.EndOnBeat ? "The music cut now ends on a beat." : "End-on-beat disabled.";
        InvalidateVariantPreviewCache("Beat ending changed. Build the four previews again.", true);
        NotifyAll();
    }

    public void SelectStyle(string style)
    {
        if (string.IsNullOrWhiteSpace(style)) return;
        Data.SelectedStyle = style;
        Data.LastQuickFix = style + " edit intent selected.";
        // Style and strength changes schedule the rebuild with 120 where imports and mode changes
        // pass 80.
        SchedulePlanRebuild("Style changed. Updating beat plan...", 120);
        InvalidateVariantPreviewCache("Style changed. Build the four previews again.", true);
        SeedOptions();
        NotifyAll();
    }

    public void SelectStrength(string strength)
    {
        if (string.IsNullOrWhiteSpace(strength)) return;
        Data.SelectedStrength = strength;
        Data.LastQuickFix = "Strength set to " + strength + ".";
        SchedulePlanRebuild("Strength changed. Updating beat plan...", 120);
        InvalidateVariantPreviewCache("Strength changed. Build the four previews again.", true);
        SeedOptions();
        NotifyAll();
    }

    /// <summary>
    /// A blank name is ignored. Applying a name marks variants as created even if `CreateVariants`
    /// never ran, which can make `CanRender` true.
    /// </summary>
    public void SelectVariant(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;

        BeatMusicVariantRerollPlanner.ApplyToData(Data, name);
        Data.VariantsCreated = true;
        // The carrier lock is armed for the chosen name. The handoff summary is only replaced when
        // the FX overlay lock is not active.
        BeatLabSelectedMixCarrierLock.Arm(Data, name);
        if (!Data.BeatLabFxOverlayLockActive)
        {
            Data.LastPreparedHandoffSummary = "Selected Beat Lab variant will be rebuilt for final render.";
        }
        Data.LastQuickFix = Data.SelectedVariant + " selected.";
        // This only loads previews Obvovo already made.
        LoadCachedVariantPreviews();
        SeedOptions();
        NotifyAll();
    }

    public void ApplyQuickFix(string fix)
    {
        // Only these two exact strings move the segment, by 2 seconds either way. Every other
        // string, including unknown ones, goes to the composer.
        switch (fix)
        {
            case "Start earlier":
                MoveSegment(-2);
                Data.LastQuickFix = "Music segment moved earlier: " + SegmentText + ".";
                break;
            case "Start later":
                MoveSegment(2);
                Data.LastQuickFix = "Music segment moved later: " + SegmentText + ".";
                break;
            default:
                BeatMusicComposerService.ApplyQuickFix(Data, fix);
                break;
        }
        Data.LastPreparedHandoffSummary = "Beat plan changed. Render package and visual proof will be rebuilt on next render.";
        // Passes false as the second argument, where every other command in this file passes true.
        InvalidateVariantPreviewCache("Quick fix changed the plan. Build the four previews again.", false);
        SeedOptions();
        NotifyAll();
    }

    public void SelectFlowMode(string mode)
    {
        // The requested mode is stored first. Normalization may resolve to a different mode from
        // the current inputs.
        Data.SetCreatorFlowMode(mode);
        BeatMusicFlowModeService.NormalizeForCurrentInputs(Data);
        SchedulePlanRebuild("Edit mode changed. Updating beat plan...", 80);
        InvalidateVariantPreviewCache("Edit mode changed. Build the four previews again.", true);
        // The message reads the resolved mode, so any resolved value other than "Performance"
        // shows the Montage text.
        Data.LastQuickFix = Data.ResolvedFlowMode == "Performance"
            ? "Performance Clip Mode active: video stays smooth, beats add accents."
            : "Montage Mode active: media can cut and jump on drops.";
        SeedOptions();
        NotifyAll();
    }

    public void CreateVariants()
    {
        // A variant name is only chosen when none is set: "Clean" maps to A, "Smooth" to B, "Dark"
        // to D, and any other style to C.
        if (string.IsNullOrWhiteSpace(Data.SelectedVariant))
        {
            Data.SelectedVariant = Data.SelectedStyle switch
            {
                "Clean" => "Variant A",
                "Smooth" => "Variant B",
                "Dark" => "Variant D",
                _ => "Variant C"
            };
        }

        // Clears a lock armed by `SelectVariant` so it can't pin the variants about to be
        // regenerated.
        Data.ClearBeatLabCarrierLock();
        // Clips and images are scanned together. The music file is not included.
        QueueMediaEvidenceRefresh(Data.ClipPaths.Concat(Data.ImagePaths).ToArray(), "Scanning media in background...");
        BeatMusicComposerService.CreateVariants(Data);
        // Applied after generation so the selected variant's settings land on the fresh variant
        // set.
        BeatMusicVariantRerollPlanner.ApplyToData(Data, Data.SelectedVariant);
        SeedOptions();
        // Preview state is initialized before the cache is invalidated, so the invalidation acts
        // on the new tile set.
        InitializeVariantPreviewState();
        InvalidateVariantPreviewCache("Variants updated. Build the four previews again.", true);
        NotifyAll();
    }

    /// <summary>
    /// When no name is passed, `CallerMemberName` supplies the calling member's name. Every caller
    /// in this file passes an explicit `nameof`.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static string FormatTime(double seconds)
    {
        // Negative input is clamped to zero. Minutes use truncated total minutes and seconds are
        // truncated, so 75.9 gives "01:15" and 3725 gives "62:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return $"{(int)span.TotalMinutes:00}:{span.Seconds:00}";
    }

    public string BeatFixDeckStatusText => BuildFixDeckStatus();
    public string FavoriteSummaryText => Data.FavoriteVariants.Count == 0 ? "No favorites yet" : $"{Data.FavoriteVariants.Count} favorite(s) saved";

    public string VariantPreviewActionText
    {
        get
        {
            // Reading this text loads cached previews as a side effect. Four ready tiles with
            // existing files give "Show". Otherwise generation 0 or below gives "Build", and any
            // later generation gives "Build fresh".
            if (IsBuildingVariantPreviews) return "⚡ Building previews…";
            LoadCachedVariantPreviews();
            if (VariantPreviewTiles.Count(x => x.IsReady && File.Exists(x.PreviewPath)) >= 4) return "⚡ Show 4 previews";
            return Data.VariationGeneration <= 0 ? "⚡ Build 4 previews" : "⚡ Build fresh previews";
        }
    }

    public void SaveSelectedPreviewAsFavorite()
    {
        Data.EnsureFixDeckDefaults();
        // A favorite needs a tile that is selected, ready, and whose preview file still exists on
        // disk.
        var selected = VariantPreviewTiles.FirstOrDefault(x => x.IsSelected && x.IsReady && File.Exists(x.PreviewPath));
        if (selected is null)
        {
            Data.LastQuickFix = "Select a ready preview before saving a favorite.";
            NotifyFixDeckChanged();
            return;
        }

        // The "N" format gives 32 hex digits without hyphens, and the range keeps the first 10 as
        // the id.
        var id = Guid.NewGuid().ToString("N")[..10];
        // Generation, the three reroll seeds and the intent are stored so `TryRestoreFavorite` can
        // bring this version back. The sort time is UTC, while the label uses local time.
        Data.FavoriteVariants.Add(new BeatMusicFavoriteVariant(
            id,
            selected.Name,
            selected.PreviewPath,
            DateTime.UtcNow,
            Data.VariationGeneration,
            Data.SceneRerollSeed,
            Data.EffectRerollSeed,
            Data.RhythmRerollSeed,
            Data.VariationIntent,
            $"{selected.Name} · {DateTime.Now:HH:mm}"));
        Data.SelectedFavoriteId = id;
        BeatMusicFeedbackMemory.RecordFavorite(Data, selected.PreviewPath, selected.Name + " favorite");
        Data.LastQuickFix = "Favorite saved. It will not be overwritten by rerolls.";
        RefreshFavorites();
        NotifyFixDeckChanged();
    }


    public void ApplyFixDeckAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action)) return;
        Data.EnsureFixDeckDefaults();
        // The user's hero effect is captured before the fix action and variant regeneration can
        // overwrite it, and restored straight after.
        var heroBeforeReroll = BeatMusicUserHeroEffectGuard.Capture(Data);
        BeatMusicFeedbackMemory.RecordFixRequest(Data, action);
        BeatMusicVariantRerollPlanner.ApplyFixAction(Data, action);
        BeatMusicComposerService.CreateVariants(Data);
        BeatMusicUserHeroEffectGuard.Restore(Data, heroBeforeReroll, "FixDeckAction");
        // Unlike the remix deck, this invalidates the preview cache, so every card is rebuilt.
        InvalidateVariantPreviewCache(BuildInvalidationText(action), true);
        Data.LastQuickFix = BuildActionStatus(action);
        SeedOptions();
        RefreshFavorites();
        RefreshBeatLabControlLayer();
        NotifyAll();
        NotifyFixDeckChanged();
    }


    /// <summary>
    /// Runs the same reroll sequence as `ApplyFixDeckAction` but skips cache invalidation. Only one
    /// card is marked as mixing.
    /// </summary>
    public void ApplyRemixDeckAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action)) return;
        Data.EnsureFixDeckDefaults();
        var heroBeforeReroll = BeatMusicUserHeroEffectGuard.Capture(Data);
        BeatMusicFeedbackMemory.RecordFixRequest(Data, action);
        BeatMusicVariantRerollPlanner.ApplyFixAction(Data, action);
        BeatMusicComposerService.CreateVariants(Data);
        BeatMusicUserHeroEffectGuard.Restore(Data, heroBeforeReroll, "RemixDeckAction");

        // Do NOT wipe all preview cards here. The selected clip is already on screen,
        // and rebuilding every card was the source of the freeze and the sad blank layout.
        // We update clip recipes immediately, then let Beat Lab background-rebuild one clip.
        RefreshBeatLabControlLayer();
        Data.LastQuickFix = BuildActionStatus(action);

        // Falls back to an exact name match on the selected variant when no tile is flagged
        // selected. If neither matches, no card changes state.
        var selectedCard = VariantPreviewTiles.FirstOrDefault(x => x.IsSelected) ??
                           VariantPreviewTiles.FirstOrDefault(x => x.Name == Data.SelectedVariant);
        if (selectedCard != null)
        {
            selectedCard.IsReady = false;
            selectedCard.IsRendering = true;
            selectedCard.StatusText = "Mixing...";
        }

        SeedOptions();
        RefreshFavorites();
        NotifyAll();
        NotifyFixDeckChanged();
    }

    public bool TryRestoreFavorite(string favoriteId, out string previewPath)
    {
        previewPath = string.Empty;
        Data.EnsureFixDeckDefaults();
        // The id must match exactly and case-sensitively. A missing favorite, a blank path, or a
        // deleted preview file all return false with an empty path.
        var favorite = Data.FavoriteVariants.FirstOrDefault(x => string.Equals(x.FavoriteId, favoriteId, StringComparison.Ordinal));
        if (favorite is null || string.IsNullOrWhiteSpace(favorite.PreviewPath) || !File.Exists(favorite.PreviewPath))
        {
            Data.LastQuickFix = "Favorite preview is missing. Build new previews.";
            NotifyFixDeckChanged();
            return false;
        }

        Data.SelectedVariant = favorite.VariantName;
        Data.SelectedFavoriteId = favorite.FavoriteId;
        // Copies the generation, seeds and intent back so later rerolls and the final render start
        // from the saved version.
        Data.VariationGeneration = favorite.VariationGeneration;
        Data.SceneRerollSeed = favorite.SceneRerollSeed;
        Data.EffectRerollSeed = favorite.EffectRerollSeed;
        Data.RhythmRerollSeed = favorite.RhythmRerollSeed;
        Data.VariationIntent = favorite.VariationIntent;
        Data.LastPreviewPath = favorite.PreviewPath;
        Data.LastPreviewMessage = "Favorite loaded: " + favorite.Label;
        previewPath = favorite.PreviewPath;

        // Tile selection is matched by exact name, so only tiles named like the favorite's variant
        // become selected.
        foreach (var tile in VariantPreviewTiles)
        {
            tile.IsSelected = tile.Name == favorite.VariantName;
        }

        Data.LastQuickFix = "Favorite loaded. Final render will use this version unless you pick another.";
        SeedOptions();
        RefreshFavorites();
        RefreshBeatLabControlLayer();
        NotifyAll();
        NotifyFixDeckChanged();
        return true;
    }

    public void RefreshFavorites()
    {
        FavoritePreviewVariants.Clear();
        // Rebuilds the visible list from scratch with the eight most recently saved favorites,
        // newest first.
        foreach (var favorite in Data.FavoriteVariants.OrderByDescending(x => x.SavedAtUtc).Take(8))
        {
            FavoritePreviewVariants.Add(favorite);
        }
    }

    private void NotifyFixDeckChanged()
    {
        OnPropertyChanged(nameof(BeatFixDeckStatusText));
        OnPropertyChanged(nameof(FavoriteSummaryText));
        // Raising this makes bindings re-read `VariantPreviewActionText`, which loads cached
        // previews again.
        OnPropertyChanged(nameof(VariantPreviewActionText));
        OnPropertyChanged(nameof(VariantPreviewButtonText));
        OnPropertyChanged(nameof(FavoritePreviewVariants));
        OnPropertyChanged(nameof(StatusText));
    }

    private string BuildFixDeckStatus()
    {
        Data.EnsureFixDeckDefaults();
        // Any positive generation shows the generation and intent. Generation 0 or below shows the
        // starter hint.
        if (Data.VariationGeneration > 0)
        {
            return $"Generation {Data.VariationGeneration}: {Data.VariationIntent}. Favorites stay protected.";
        }

        return "Pick a preview, then use one-tap fixes: new scene, new effects, new rhythm, or save favorite.";
    }

    private static string BuildInvalidationText(string action)
    {
        // Actions not listed here, such as "More punch", get the generic text, even though
        // `BuildActionStatus` gives them their own status.
        return action switch
        {
            "New scene" => "New scene requested. Building four fresh scene choices.",
            "New effects" => "New effects requested. Keeping the scene and rerolling the look.",
            "New rhythm" => "New rhythm requested. Recutting beat timing.",
            "Better drop" => "Better drop requested. Searching stronger hit moments.",
            _ => "Four genuinely new variations requested."
        };
    }

    private static string BuildActionStatus(string action)
    {
        // Unknown actions fall back to the fresh-seed message.
        return action switch
        {
            "New scene" => "Scene reroll ready. Effects stay close, moments change.",
            "New effects" => "Effect reroll ready. Scene stays close, look changes.",
            "New rhythm" => "Rhythm reroll ready. Timing and hit spacing change.",
            "Better drop" => "Better drop search ready. Stronger action moments preferred.",
            "More action" => "More action requested. Obvovo is hunting a stronger motion moment.",
            "Less loop" => "Less loop requested. Source timing and rhythm are being moved.",
            "More punch" => "More punch requested. Impact and hit weight are pushed up.",
            "Cleaner" => "Cleaner mix requested. Flash goes down and hold goes smoother.",
            "Less flash" => "Less flash requested. Bright hits are reduced.",
            _ => "Fresh variation seed ready. Scenes, effects, and rhythm change."
        };
    }

    public bool IsBeatFixDeckOpen
    {
        get => _isBeatFixDeckOpen;
        // The private setter ignores unchanged values. A real change also raises the dependent
        // open-state text.
        private set
        {
            if (_isBeatFixDeckOpen == value) return;
            _isBeatFixDeckOpen = value;
            OnPropertyChanged(nameof(IsBeatFixDeckOpen));
            OnPropertyChanged(nameof(BeatFixDeckOpenText));
        }
    }

    public string BeatFixDeckOpenText => IsBeatFixDeckOpen ? "Fix Deck is open" : "Open the fast Fix Deck";

    public string BeatFixDeckSelectedVersionText
    {
        get
        {
            // Prefers a selected, ready tile with an existing file and shows its recipe. Otherwise
            // it shows the stored variant name, then a prompt.
            var selected = VariantPreviewTiles.FirstOrDefault(x => x.IsSelected && x.IsReady && File.Exists(x.PreviewPath));
            if (selected is not null) return "Editing " + selected.Name + " · " + selected.Recipe;
            if (!string.IsNullOrWhiteSpace(Data.SelectedVariant)) return "Editing " + Data.SelectedVariant;
            return "Pick a preview first";
        }
    }

    public string BeatFixDeckSubtitleText => "No timeline. No Scene Director. Just quick creator fixes for the selected music edit.";

    public bool HasSelectedBeatFixPreview
    {
        get
        {
            // This getter runs the full lookup below, which can write `LastPreviewPath` and
            // `SelectedVariant` into `Data`.
            return TryGetSelectedBeatFixPreviewPath(out _);
        }
    }

    /// <summary>
    /// Tries three sources in order: the selected ready tile with an existing file, then the stored
    /// last preview path if the file exists, then a ready preview state whose name matches the
    /// selected variant ignoring case. Only the first and third sources store the found path back.
    /// </summary>
    public bool TryGetSelectedBeatFixPreviewPath(out string previewPath)
    {
        Data.EnsureFixDeckDefaults();
        var selected = VariantPreviewTiles.FirstOrDefault(x => x.IsSelected && x.IsReady && File.Exists(x.PreviewPath));
        if (selected is not null)
        {
            previewPath = selected.PreviewPath;
            Data.LastPreviewPath = selected.PreviewPath;
            // Picking from a tile also syncs the selected variant to that tile's name.
            Data.SelectedVariant = selected.Name;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(Data.LastPreviewPath) && File.Exists(Data.LastPreviewPath))
        {
            previewPath = Data.LastPreviewPath;
            return true;
        }

        var render = Data.VariantPreviewStates.FirstOrDefault(x => string.Equals(x.Name, Data.SelectedVariant, StringComparison.OrdinalIgnoreCase)
                                                                   && x.IsReady
                                                                   && !string.IsNullOrWhiteSpace(x.PreviewPath)
                                                                   && File.Exists(x.PreviewPath));
        if (render is not null)
        {
            previewPath = render.PreviewPath;
            Data.LastPreviewPath = render.PreviewPath;
            return true;
        }

        // The out value is always set, to empty when nothing is found.
        previewPath = string.Empty;
        return false;
    }

    public void OpenBeatFixDeck()
    {
        Data.EnsureFixDeckDefaults();
        // Opening goes through the property setter, and the focus notification below also raises
        // the selection and preview properties.
        IsBeatFixDeckOpen = true;
        Data.LastQuickFix = "Beat Fix Deck open. Use one-tap fixes; no timeline needed.";
        NotifyBeatFixDeckFocusChanged();
    }

    public void CloseBeatFixDeck()
    {
        IsBeatFixDeckOpen = false;
        NotifyBeatFixDeckFocusChanged();
    }

    public void MarkBeatFixDeckTargetLoaded(string previewPath)
    {
        Data.EnsureFixDeckDefaults();
        // A blank path keeps the earlier last-preview path. The status line changes either way.
        if (!string.IsNullOrWhiteSpace(previewPath)) Data.LastPreviewPath = previewPath;
        Data.LastQuickFix = "Selected preview loaded into Beat Fix Deck.";
        NotifyBeatFixDeckFocusChanged();
    }

    private void NotifyBeatFixDeckFocusChanged()
    {
        OnPropertyChanged(nameof(IsBeatFixDeckOpen));
        OnPropertyChanged(nameof(BeatFixDeckOpenText));
        OnPropertyChanged(nameof(BeatFixDeckSelectedVersionText));
        OnPropertyChanged(nameof(BeatFixDeckSubtitleText));
        // Bindings re-reading this run the preview lookup, which may update `Data`.
        OnPropertyChanged(nameof(HasSelectedBeatFixPreview));
        OnPropertyChanged(nameof(BeatFixDeckStatusText));
        OnPropertyChanged(nameof(StatusText));
    }

    public string BeatLabAppliedEffectsSummary => BeatLabFxStackHeaderText;
    public string BeatLabAppliedEffectsEmptyText => BeatLabAppliedHeroEffects.Count == 0
        ? "Drop FX on the mix body to start."
        : string.Empty;

    /// <summary>
    /// Zero applied effects give "No FX in draft", one gives a fixed singular text, and two or more
    /// reuse the stack header text.
    /// </summary>
    public string BeatLabDraftMixSummary => BeatLabAppliedHeroEffects.Count == 0
        ? "No FX in draft"
        : BeatLabAppliedHeroEffects.Count == 1
            ? "1 FX ready for Show Mix"
            : BeatLabFxStackHeaderText + " ready for Show Mix";
}
