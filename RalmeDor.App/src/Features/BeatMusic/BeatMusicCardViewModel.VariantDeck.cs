/*
 * Keeps a beat-music card's variant deck in step with its source media and its four preview looks.
 * Clip and image imports clean the dropped paths, decide whether one new file replaces the current
 * set, and compare the visual-source fingerprint before and after; only a real change runs
 * ResetBeatCardForSourceChange, which cancels pending work, clears source-bound state and the
 * card's overlay cache, and rebuilds the tiles. The Mark* methods, cache loading and invalidation
 * move each tile between waiting, rendering, ready, failed and timed-out, then refresh the overlay
 * status text and raise notifications. Selecting a ready tile commits its variant into Data for
 * the final render. ApplySegment separately fits the music segment inside the audio length,
 * optionally snapping its end to a beat.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using RalmeDor.App.Services;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic
{
    public sealed partial class BeatMusicCardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fits a segment of length target into the audio, then rebuilds the plan and refreshes
        /// collections in both branches. Example: duration 30, start 25, target 10 gives start
        /// clamped to 20 and end 30.
        /// </summary>
        private void ApplySegment(double start, double target)
        {
            // A negative duration counts as zero, so an unknown length falls through to the else
            // branch.
            var duration = Math.Max(0, Data.AudioDurationSeconds);
            // Lengths of 0.1 seconds or less are treated as unknown: the start is only floored at
            // zero and the end is start + target with no cap.
            if (duration > 0.1)
            {
                // Capping target first keeps duration - target at zero or above, so every later
                // Math.Clamp has a minimum no larger than its maximum.
                target = Math.Min(target, duration);
                start = Math.Clamp(start, 0, Math.Max(0, duration - target));
                var end = start + target;

                if (Data.EndOnBeat && Data.BeatMarkersSeconds.Count > 0)
                {
                    // Picks the marker nearest the planned end; OrderBy is stable, so on a tie the
                    // earlier marker in the list wins. Example: end 20 with markers 18.5 and 20.7
                    // picks 20.7, which is 0.7 away.
                    var snapped = Data.BeatMarkersSeconds.OrderBy(t => Math.Abs(t - end)).First();
                    // The snap is taken only within 1.6 seconds of the planned end and past half
                    // the target length; with target 10 a marker at or before 5 seconds is
                    // ignored.
                    if (Math.Abs(snapped - end) <= 1.6 && snapped > target * 0.5)
                    {
                        // Clamping the end to at least target leaves room for a full-length
                        // segment before it, so the start recomputed below is never pulled under
                        // zero.
                        end = Math.Clamp(
                            snapped,
                            target,
                            duration);
                        start = Math.Clamp(
                            end - target,
                            0,
                            Math.Max(0, duration - target));
                    }
                }

                Data.MusicSegmentStartSeconds = start;
                // The end is rebuilt from start + target, which matches the snapped end after the
                // start is derived from it, and is capped at the audio length.
                Data.MusicSegmentEndSeconds = Math.Min(duration, start + target);
            }
            else
            {
                Data.MusicSegmentStartSeconds = Math.Max(0, start);
                Data.MusicSegmentEndSeconds = Data.MusicSegmentStartSeconds + target;
            }
            BeatMusicComposerService.RebuildPlan(Data);
            RefreshCollections();
        }

        /// <summary>
        /// Returns true only when the visual-source fingerprint changes; the fingerprint is read
        /// before any list is touched so the replace-and-add step can be compared as a whole.
        /// </summary>
        private bool PrepareForClipImport(string[] paths)
        {
            var clean = CleanExistingPaths(paths);
            var replaceSingleClip = ShouldReplaceClipSet(clean);
            var before = Data.BuildBeatVisualSourceFingerprint();

            if (replaceSingleClip)
            {
                Data.ClipPaths.Clear();
                Data.ImagePaths.Clear();
            }

            // Paths already in the list by SamePath are skipped, so dropping clips that are
            // already there leaves the lists as they were.
            AddUnique(Data.ClipPaths, clean);

            var after = Data.BuildBeatVisualSourceFingerprint();
            // An unchanged fingerprint under ordinal comparison skips the reset, so built previews
            // and Beat Lab state survive a no-op import.
            if (string.Equals(before, after, StringComparison.Ordinal))
            {
                return false;
            }

            // The reason string only feeds the identity log lines written by the reset.
            ResetBeatCardForSourceChange(after, replaceSingleClip ? "SingleNewClipReplacedPreviousSource" : "ClipSetChanged");
            return true;
        }

        /// <summary>
        /// Same flow as the clip import, but a single-image replacement clears clips too, so one
        /// image can replace a clip-based source.
        /// </summary>
        private bool PrepareForImageImport(string[] paths)
        {
            var clean = CleanExistingPaths(paths);
            var replaceSingleImage = ShouldReplaceImageSet(clean);
            var before = Data.BuildBeatVisualSourceFingerprint();

            if (replaceSingleImage)
            {
                Data.ClipPaths.Clear();
                Data.ImagePaths.Clear();
            }

            AddUnique(Data.ImagePaths, clean);

            var after = Data.BuildBeatVisualSourceFingerprint();
            if (string.Equals(before, after, StringComparison.Ordinal))
            {
                return false;
            }

            ResetBeatCardForSourceChange(after, replaceSingleImage ? "SingleNewImageReplacedPreviousSource" : "ImageSetChanged");
            return true;
        }

        /// <summary>
        /// Cancellation comes first so work started for the old source is cancelled and its version
        /// counter is stale before the state it depends on is cleared.
        /// </summary>
        private void ResetBeatCardForSourceChange(string newFingerprint, string reason)
        {
            CancelBeatSourceWork();

            // The count of removed user effects is kept only for the identity log below.
            var removedUserFx = Data.RemoveBeatLabUserEffects();
            // Audio is kept (removeAudio: false); the message is what the card shows after the
            // reset.
            Data.ClearBeatSourceBoundState("Source changed. Build four fresh previews.", removeAudio: false);
            Data.BeatVisualSourceFingerprint = newFingerprint;
            Data.BeatVisualSourceSummary = Data.BuildBeatVisualSourceSummary();
            Data.BeatVisualSourceCapturedAtUtc = DateTime.UtcNow;
            Data.IsAnalyzed = false;
            Data.VariantsCreated = false;
            // Marker lists are cleared because they were derived from the old source; ApplySegment
            // would otherwise snap to beats that no longer apply.
            Data.BeatMarkersSeconds.Clear();
            Data.DropMarkersSeconds.Clear();
            Data.HighEnergyMarkersSeconds.Clear();
            Data.LastPreparedHandoffSummary = string.Empty;
            Data.LastQuickFix = "Source changed. Old preview, audio, Beat Lab and FX cache were cleared.";

            // Remove the current card's overlay cache so stale switcher tiles cannot
            // point at an older source while this card waits for Compose.
            BeatMusicVariantPreviewCacheManager.DeleteCardCache(_card.Id);
            // Tiles are rebuilt from Data.VariantPlans after the clear, then the Beat Lab control
            // layer is refreshed against the new state.
            InitializeVariantPreviewState();
            RefreshBeatLabControlLayer();

            SourceIdentityLog.Information(
                "[BEAT_SOURCE_IDENTITY_CHANGED] Card={CardId} Fingerprint={Fingerprint} Reason={Reason} UserFxCleared={UserFxCleared} Summary={Summary}",
                _card.Id,
                newFingerprint,
                reason,
                removedUserFx,
                Data.BeatVisualSourceSummary);
            SourceIdentityLog.Information(
                "[BEAT_SOURCE_CACHE_CLEARED] Card={CardId} Overlay=true DeckV2=true BeatLab=true AudioDecision=true Reason={Reason}",
                _card.Id,
                reason);
        }

        /// <summary>
        /// Bumps the rebuild version atomically and swaps both token sources to null before
        /// cancelling, so later readers of the fields see no active job.
        /// </summary>
        private void CancelBeatSourceWork()
        {
            Interlocked.Increment(ref _planRebuildVersion);
            var oldPlanCts = Interlocked.Exchange(ref _planRebuildCts, null);
            var oldMediaEvidenceCts = Interlocked.Exchange(ref _mediaEvidenceCts, null);

            // Errors from Cancel or Dispose are ignored so the source reset always continues.
            try { oldPlanCts?.Cancel(); oldPlanCts?.Dispose(); } catch { }
            try { oldMediaEvidenceCts?.Cancel(); oldMediaEvidenceCts?.Dispose(); } catch { }
        }

        /// <summary>
        /// Replacement happens only for exactly one new clip that is not already listed, on a card
        /// that has clips and already holds work tied to them: variants, a preview, a locked
        /// carrier, a selected preview, clip-audio mode or user effects. Otherwise the clip is
        /// appended. Example: two clips plus a built preview, one new clip dropped, gives replace.
        /// </summary>
        private bool ShouldReplaceClipSet(string[] clean)
        {
            if (clean.Length != 1 || Data.ClipPaths.Count == 0)
            {
                return false;
            }

            if (Data.ClipPaths.Any(x => SamePath(x, clean[0])))
            {
                return false;
            }

            return Data.VariantsCreated
                || !string.IsNullOrWhiteSpace(Data.LastPreviewPath)
                || !string.IsNullOrWhiteSpace(Data.BeatLabLockedCarrierPath)
                || !string.IsNullOrWhiteSpace(Data.BeatLabSelectedVariantPreviewPath)
                || Data.IsClipAudioMode
                || HasBeatLabUserEffects();
        }

        private bool ShouldReplaceImageSet(string[] clean)
        {
            // Clips and images are counted together, so a single image dropped on a clip-only card
            // can still trigger replacement.
            if (clean.Length != 1 || Data.ClipPaths.Count + Data.ImagePaths.Count == 0)
            {
                return false;
            }

            // Only existing images are checked for a duplicate; a clip with the same path does not
            // block replacement.
            if (Data.ImagePaths.Any(x => SamePath(x, clean[0])))
            {
                return false;
            }

            // Fewer signals count here than for clips: variants, a last preview, or user effects.
            return Data.VariantsCreated
                || !string.IsNullOrWhiteSpace(Data.LastPreviewPath)
                || HasBeatLabUserEffects();
        }

        /// <summary>
        /// A null chip list counts as empty; a chip is the user's if owned, locked, placed by the
        /// user, or matched as "Beat Lab Hero" in any letter case.
        /// </summary>
        private bool HasBeatLabUserEffects()
        {
            return (Data.EffectChips ?? new List<BeatMusicEffectChip>()).Any(x =>
                x.IsUserOwned ||
                x.UserLocked ||
                !string.IsNullOrWhiteSpace(x.UserPlacementId) ||
                string.Equals(x.MatchedBeatKind, "Beat Lab Hero", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null input gives an empty array; blanks are dropped, names trimmed, missing files
        /// removed, and duplicates removed by text ignoring case while first-seen order is kept.
        /// Relative and absolute forms of one file both pass here; AddUnique catches them later.
        /// </summary>
        private static string[] CleanExistingPaths(string[] paths)
        {
            return (paths ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Because each accepted path is added immediately, later entries of the same batch are
        /// also checked against it, so duplicates inside paths are skipped too.
        /// </summary>
        private static void AddUnique(List<string> target, string[] paths)
        {
            foreach (var path in paths)
            {
                if (!target.Any(x => SamePath(x, path)))
                {
                    target.Add(path);
                }
            }
        }

        /// <summary>
        /// Compares full paths ignoring case; blank values never match, not even each other.
        /// Relative paths resolve against the current directory.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    Path.GetFullPath(left.Trim()),
                    Path.GetFullPath(right.Trim()),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // GetFullPath throws on malformed paths, so the fallback compares the trimmed text
                // ignoring case.
                return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public void ApplyVariantDeckAction(string action)
        {
            if (string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            // Maps alternate labels onto the canonical action names; anything else passes through
            // trimmed. Example: "Keep scene" becomes "New effects", meaning the scene is held and
            // effects reroll.
            var normalized = action.Trim() switch
            {
                "New 4" => "Make 4 new",
                "Reroll all" => "Make 4 new",
                "Keep scene" => "New effects",
                "Reroll effects" => "New effects",
                "Keep effects" => "New scene",
                "Reroll scene" => "New scene",
                "Reroll rhythm" => "New rhythm",
                _ => action.Trim()
            };

            ApplyFixDeckAction(normalized);
            // The status text is chosen from the normalized name; "Make 4 new" and every unmapped
            // action share the shuffle message.
            VariantOverlayStatusText = normalized switch
            {
                "New effects" => "Same moment. Fresh FX combinations and colors.",
                "New scene" => "New moment choice. Keeping the current FX direction.",
                "New rhythm" => "Same clip. New beat timing and accent placement.",
                _ => "Shuffling all 4 looks."
            };
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// The name must match exactly (ordinal, no trimming) a tile that is ready with its file on
        /// disk; otherwise a hint is shown and false returned.
        /// </summary>
        public bool SaveVariantPreviewAsFavorite(string variantName)
        {
            var tile = VariantPreviewTiles.FirstOrDefault(x =>
                string.Equals(x.Name, variantName, StringComparison.Ordinal) && x.IsReady && File.Exists(x.PreviewPath));
            if (tile == null)
            {
                Data.LastQuickFix = "Pick a ready look before saving a favorite.";
                NotifyVariantPreviewStateChanged();
                NotifyFixDeckChanged();
                return false;
            }

            // The save call takes no argument, so the chosen tile is marked selected on the tiles
            // first.
            foreach (var candidate in VariantPreviewTiles)
            {
                candidate.IsSelected = candidate.Name == tile.Name;
            }

            SaveSelectedPreviewAsFavorite();
            NotifyVariantPreviewStateChanged();
            return true;
        }

        /// <summary>
        /// Private setters raise change notifications only when the value actually changes.
        /// </summary>
        public bool IsVariantInspectMode
        {
            get => _isVariantInspectMode;
            private set
            {
                if (_isVariantInspectMode == value) return;
                _isVariantInspectMode = value;
                OnPropertyChanged(nameof(IsVariantInspectMode));
            }
        }

        public string InspectedVariantName
        {
            get => _inspectedVariantName;
            // Null is stored as empty, and the derived title is notified with the name since the
            // UI binds to both.
            private set
            {
                if (string.Equals(_inspectedVariantName, value, StringComparison.Ordinal)) return;
                _inspectedVariantName = value ?? string.Empty;
                OnPropertyChanged(nameof(InspectedVariantName));
                OnPropertyChanged(nameof(InspectedVariantTitle));
            }
        }

        public string InspectedVariantTitle => string.IsNullOrWhiteSpace(InspectedVariantName)
            ? "Inspect version"
            : "Inspect " + InspectedVariantName;

        /// <summary>
        /// The name is normalized through BeatMusicVariantStrategy, and names with no matching tile
        /// are ignored so inspect mode never targets a missing look.
        /// </summary>
        public void EnterVariantInspectMode(string variantName)
        {
            var normalized = BeatMusicVariantStrategy.Normalize(variantName ?? string.Empty);
            if (VariantPreviewTiles.All(x => !string.Equals(x.Name, normalized, StringComparison.Ordinal)))
            {
                return;
            }

            InspectedVariantName = normalized;
            IsVariantInspectMode = true;
            VariantOverlayStatusText = "Inspecting " + normalized + ". Press ESC or Show all 4 to return.";
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// Does nothing when already out of inspect mode; otherwise the progress text is recomputed
        /// because entering replaced it with the inspect hint.
        /// </summary>
        public void ExitVariantInspectMode()
        {
            if (!IsVariantInspectMode && string.IsNullOrWhiteSpace(InspectedVariantName))
            {
                return;
            }

            IsVariantInspectMode = false;
            InspectedVariantName = string.Empty;
            RefreshVariantOverlayProgressText();
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// Resets the tile to the not-built defaults first, so a missing or unreadable manifest
        /// never leaves values from an earlier preview.
        /// </summary>
        private void RefreshVariantTileAutoFxInfo(BeatMusicVariantPreviewTileViewModel tile)
        {
            if (tile == null) return;

            tile.AutoFxCount = 0;
            tile.AutoFxSummary = "Auto FX not built yet.";
            tile.ProductBadge = "VERIFYING FX";
            tile.ProductSummary = string.Empty;
            tile.EffectFamilySummary = string.Empty;

            if (BeatMusicVariantAutoFxManifestStore.TryRead(tile.PreviewPath, out var manifest))
            {
                // Each field prefers the manifest's own value and falls back to its ProductProof
                // copy; negative counts are floored at zero.
                tile.AutoFxCount = Math.Max(0, manifest.EffectCount);
                tile.ProductBadge = string.IsNullOrWhiteSpace(manifest.ProductBadge)
                    ? manifest.ProductProof.ProductBadge
                    : manifest.ProductBadge;
                tile.ProductSummary = string.IsNullOrWhiteSpace(manifest.ProductSummary)
                    ? manifest.ProductProof.ProductSummary
                    : manifest.ProductSummary;
                tile.EffectFamilySummary = string.IsNullOrWhiteSpace(manifest.EffectFamilySummary)
                    ? manifest.ProductProof.EffectFamilySummary
                    : manifest.EffectFamilySummary;
                // Summary order: product summary, then manifest summary, then "Auto FX ready.".
                tile.AutoFxSummary = !string.IsNullOrWhiteSpace(tile.ProductSummary)
                    ? tile.ProductSummary
                    : (string.IsNullOrWhiteSpace(manifest.Summary) ? "Auto FX ready." : manifest.Summary);
            }
        }

        /// <summary>
        /// Building needs a previewable card and no build already running.
        /// </summary>
        public bool CanBuildVariantPreviews => CanPreview && !IsBuildingVariantPreviews;

        public void MarkVariantPreviewBuildFinished()
        {
            MarkVariantPreviewBuildComplete();
        }

        /// <summary>
        /// With no name this starts the whole build; with a name it marks that tile (trimmed) as
        /// rendering, not cached.
        /// </summary>
        public void MarkVariantPreviewStarted(string? variantName = null)
        {
            if (string.IsNullOrWhiteSpace(variantName))
            {
                MarkVariantPreviewBuildStarted();
                return;
            }

            MarkVariantPreviewRendering(variantName.Trim(), cached: false);
        }

        public string BuildVariantPreviewFingerprint(string? variantName = null)
        {
            // Blank names fall back to "Variant A", the first default tile.
            var normalized = string.IsNullOrWhiteSpace(variantName)
                ? "Variant A"
                : variantName.Trim();
            return BuildVariantFingerprint(normalized);
        }

        public BeatMusicVariantPreviewTileViewModel? FindVariantPreviewTile(string variantName)
        {
            if (string.IsNullOrWhiteSpace(variantName))
            {
                return null;
            }

            // The name is trimmed but not normalized, so it must match a tile name exactly.
            return VariantPreviewTiles.FirstOrDefault(x => string.Equals(x.Name, variantName.Trim(), StringComparison.Ordinal));
        }

        public bool SelectVariantPreview(string variantName)
        {
            var tile = FindVariantPreviewTile(variantName);
            // Only ready tiles with a preview path can be selected by name.
            if (tile == null || !tile.IsReady || string.IsNullOrWhiteSpace(tile.PreviewPath))
            {
                return false;
            }

            SelectVariantFromPreview(tile.Name, tile.PreviewPath);
            return true;
        }

        public bool SelectVariantPreview(string variantName, string previewPath)
        {
            if (string.IsNullOrWhiteSpace(variantName) || string.IsNullOrWhiteSpace(previewPath))
            {
                return false;
            }

            // Unlike the other overloads, this one does not require a matching or ready tile.
            SelectVariantFromPreview(variantName.Trim(), previewPath.Trim());
            return true;
        }

        public bool SelectVariantPreview(BeatMusicVariantPreviewTileViewModel tile)
        {
            if (tile == null || !tile.IsReady || string.IsNullOrWhiteSpace(tile.PreviewPath))
            {
                return false;
            }

            SelectVariantFromPreview(tile.Name, tile.PreviewPath);
            return true;
        }

        public bool IsVariantOverlayVisible
        {
            get => _isVariantOverlayVisible;
            private set
            {
                if (_isVariantOverlayVisible == value) return;
                _isVariantOverlayVisible = value;
                OnPropertyChanged(nameof(IsVariantOverlayVisible));
            }
        }

        public bool IsBuildingVariantPreviews
        {
            get => _isBuildingVariantPreviews;
            private set
            {
                if (_isBuildingVariantPreviews == value) return;
                _isBuildingVariantPreviews = value;
                OnPropertyChanged(nameof(IsBuildingVariantPreviews));
            }
        }

        public string VariantOverlayStatusText
        {
            get => _variantOverlayStatusText;
            private set
            {
                if (string.Equals(_variantOverlayStatusText, value, StringComparison.Ordinal)) return;
                _variantOverlayStatusText = value ?? string.Empty;
                OnPropertyChanged(nameof(VariantOverlayStatusText));
            }
        }

        /// <summary>
        /// Checks the file on disk on every read, so a ready flag whose file was deleted does not
        /// count.
        /// </summary>
        public int ReadyVariantPreviewCount => VariantPreviewTiles.Count(x => x.IsReady && !string.IsNullOrWhiteSpace(x.PreviewPath) && File.Exists(x.PreviewPath));

        /// <summary>
        /// Complete means at least four tiles and at least four of them ready with files present.
        /// </summary>
        public bool HasCompleteVariantPreviewCache => VariantPreviewTiles.Count >= 4 && ReadyVariantPreviewCount >= 4;

        public string VariantPreviewButtonText
        {
            get
            {
                // Checks run in this order: building, complete cache, partial cache, nothing yet.
                if (IsBuildingVariantPreviews) return "⚡ Building 4 looks...";
                if (HasCompleteVariantPreviewCache) return "⚡ Show 4 looks";
                if (ReadyVariantPreviewCount > 0) return "⚡ Refresh 4 looks";
                return "⚡ Create 4 looks";
            }
        }

        /// <summary>
        /// DefaultIfEmpty yields one null when there are no plans, which the loop skips; if no tile
        /// results, the four default looks are added. Cached previews are then loaded onto the new
        /// tiles.
        /// </summary>
        public void InitializeVariantPreviewState()
        {
            BeatMusicVariantPreviewCacheManager.EnsureHooked();
            VariantPreviewTiles.Clear();
            foreach (var planVariant in Data.VariantPlans.DefaultIfEmpty())
            {
                if (planVariant == null) continue;
                var strategy = BeatMusicVariantStrategy.Resolve(planVariant.Name);
                // The tile uses the strategy's resolved name and recipe, with an accent derived
                // from the recipe.
                VariantPreviewTiles.Add(new BeatMusicVariantPreviewTileViewModel(strategy.VariantName, strategy.Recipe, BuildVariantAccent(strategy.Recipe)));
            }
            if (VariantPreviewTiles.Count == 0)
            {
                VariantPreviewTiles.Add(new BeatMusicVariantPreviewTileViewModel("Variant A", "Hype", "HIT"));
                VariantPreviewTiles.Add(new BeatMusicVariantPreviewTileViewModel("Variant B", "Glow", "CLEAN"));
                VariantPreviewTiles.Add(new BeatMusicVariantPreviewTileViewModel("Variant C", "Bounce", "MOVE"));
                VariantPreviewTiles.Add(new BeatMusicVariantPreviewTileViewModel("Variant D", "Night", "DARK"));
            }

            LoadCachedVariantPreviews();
        }

        /// <summary>
        /// Uses the first tile's fingerprint, or "Variant A" when there are no tiles; longer
        /// fingerprints are cut to their first 8 characters, shorter ones are returned whole.
        /// </summary>
        public string BuildSharedVariantFingerprint()
        {
            var fingerprint = VariantPreviewTiles.Count > 0
                ? BeatMusicVariantPreviewCacheManager.BuildFingerprint(Data, VariantPreviewTiles[0].Name)
                : BeatMusicVariantPreviewCacheManager.BuildFingerprint(Data, "Variant A");
            return fingerprint.Length > 8 ? fingerprint.Substring(0, 8) : fingerprint;
        }

        public string BuildVariantFingerprint(string variantName)
        {
            return BeatMusicVariantPreviewCacheManager.BuildFingerprint(Data, variantName);
        }

        public void ShowVariantOverlay()
        {
            IsVariantOverlayVisible = true;

            // Opening the overlay while the render worker is active must not wipe
            // the previews that are already baking. Tiles that are already rendering keep that
            // state. Cached tiles stay ready. No duplicate worker is started here.
            if (!IsBuildingVariantPreviews)
            {
                LoadCachedVariantPreviews();
            }

            // Shows live progress while building, a pick hint when all four are cached, and a
            // general hint otherwise.
            VariantOverlayStatusText = IsBuildingVariantPreviews
                ? $"{ReadyVariantPreviewCount}/4 looks ready · deck keeps working"
                : HasCompleteVariantPreviewCache
                    ? "Cached looks loaded. Pick the strongest vibe."
                    : "Pick a look, shuffle the FX, or open the editor.";

            NotifyVariantPreviewStateChanged();
        }


        /// <summary>
        /// Only hides the overlay; tile state and any running build are left as they are.
        /// </summary>
        public void HideVariantOverlay()
        {
            IsVariantOverlayVisible = false;
        }

        /// <summary>
        /// Cached previews are reloaded first so tiles with existing files stay ready; every other
        /// tile is marked rendering with its waiting copy.
        /// </summary>
        public void MarkVariantPreviewBuildStarted()
        {
            LoadCachedVariantPreviews();
            IsBuildingVariantPreviews = true;
            VariantOverlayStatusText = "Building 4 distinct looks...";

            foreach (var tile in VariantPreviewTiles)
            {
                if (tile.IsReady && File.Exists(tile.PreviewPath))
                {
                    var strategy = BeatMusicVariantStrategy.Resolve(tile.Name);
                    tile.StatusText = strategy.ReadyCopy;
                    continue;
                }

                tile.IsRendering = true;
                tile.IsReady = false;
                tile.IsPlaying = false;
                var wait = BeatMusicVariantStrategy.Resolve(tile.Name);
                tile.StatusText = wait.WaitingCopy;
            }

            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// With cached true the tile becomes ready rather than rendering; the name must match
        /// exactly.
        /// </summary>
        public void MarkVariantPreviewRendering(string variantName, bool cached)
        {
            var tile = VariantPreviewTiles.FirstOrDefault(x => x.Name == variantName);
            if (tile == null)
            {
                return;
            }

            var strategy = BeatMusicVariantStrategy.Resolve(tile.Name);
            tile.IsRendering = !cached;
            tile.IsReady = cached;
            tile.StatusText = cached ? strategy.ReadyCopy : $"Rendering {strategy.CreatorLabel}";
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// The path is set before the manifest is read, because the auto-FX info is looked up by
        /// preview path.
        /// </summary>
        public void MarkVariantPreviewReady(string variantName, string previewPath, bool cached)
        {
            var tile = VariantPreviewTiles.FirstOrDefault(x => x.Name == variantName);
            if (tile == null)
            {
                return;
            }

            tile.PreviewPath = previewPath;
            RefreshVariantTileAutoFxInfo(tile);
            tile.IsRendering = false;
            tile.IsReady = true;
            var strategy = BeatMusicVariantStrategy.Resolve(tile.Name);
            tile.StatusText = strategy.ReadyCopy;
            RefreshVariantOverlayProgressText();
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// A failed tile is neither ready nor rendering, so the progress text counts it as waiting.
        /// </summary>
        public void MarkVariantPreviewFailed(string variantName, string message)
        {
            var tile = VariantPreviewTiles.FirstOrDefault(x => x.Name == variantName);
            if (tile == null)
            {
                return;
            }

            tile.IsRendering = false;
            tile.IsReady = false;
            tile.IsPlaying = false;
            // A blank message shows "Failed"; others are trimmed.
            tile.StatusText = string.IsNullOrWhiteSpace(message) ? "Failed" : message.Trim();
            RefreshVariantOverlayProgressText();
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// Leaves the tile in the same state as a failure, only with a softer default message.
        /// </summary>
        public void MarkVariantPreviewTimedOut(string variantName, string message)
        {
            var tile = VariantPreviewTiles.FirstOrDefault(x => x.Name == variantName);
            if (tile == null)
            {
                return;
            }

            tile.IsRendering = false;
            tile.IsReady = false;
            tile.IsPlaying = false;
            tile.StatusText = string.IsNullOrWhiteSpace(message) ? "Still finishing in background" : message.Trim();
            RefreshVariantOverlayProgressText();
            NotifyVariantPreviewStateChanged();
        }

        public void MarkVariantPreviewBuildComplete()
        {
            IsBuildingVariantPreviews = false;
            // buildComplete: true makes the progress text use its final wording even if no tile
            // ever became ready.
            RefreshVariantOverlayProgressText(buildComplete: true);
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// The name is normalized before the reroll planner writes that variant into Data, so tile
        /// matching and the stored recipe use the same form.
        /// </summary>
        public void SelectVariantFromPreview(string variantName, string previewPath)
        {
            var normalizedVariantName = BeatMusicVariantStrategy.Normalize(variantName);

            BeatMusicVariantRerollPlanner.ApplyToData(Data, normalizedVariantName);
            Data.VariantsCreated = true;
            Data.LastPreviewPath = previewPath ?? string.Empty;
            Data.LastPreviewFingerprint = BuildPreviewFingerprint();
            Data.LastPreparedHandoffSummary = "Selected look is committed for final render.";

            // Once the user selects a look, its recipe is locked and the mix
            // carrier is armed so the final render uses the selected variant.
            BeatLabVariantSourceRecipeStore.LockSelectedVariantRecipe(Data, normalizedVariantName, previewPath);
            BeatLabSelectedMixCarrierLock.Arm(Data, normalizedVariantName);

            // A blank normalized name gets a generic message.
            Data.LastPreviewMessage = string.IsNullOrWhiteSpace(normalizedVariantName)
                ? "Look selected."
                : normalizedVariantName + " is now loaded into Live Preview.";

            foreach (var tile in VariantPreviewTiles)
            {
                tile.IsSelected = tile.Name == normalizedVariantName;
            }

            // Options are reseeded and every binding notified because the committed variant
            // changes much of Data.
            SeedOptions();
            NotifyAll();
        }

        /// <summary>
        /// Resets every tile, including clearing IsRendering, which is why ShowVariantOverlay skips
        /// this call while a build runs. Selection follows Data.SelectedVariant.
        /// </summary>
        public void LoadCachedVariantPreviews()
        {
            foreach (var tile in VariantPreviewTiles)
            {
                tile.IsSelected = tile.Name == Data.SelectedVariant;
                tile.IsPlaying = false;
                tile.IsRendering = false;
                tile.IsReady = false;
                tile.PreviewPath = string.Empty;
                tile.AutoFxCount = 0;
                tile.AutoFxSummary = "Auto FX not built yet.";
                tile.ProductBadge = "VERIFYING FX";
                tile.ProductSummary = string.Empty;
                tile.EffectFamilySummary = string.Empty;
                tile.StatusText = "Waiting";

                var fingerprint = BuildVariantFingerprint(tile.Name);
                // First tries an exact fingerprint hit that also has a usable auto-FX manifest; if
                // that fails, a reusable preview for the same card and variant is searched and
                // overwrites cachedPath.
                if ((BeatMusicVariantPreviewCacheManager.TryGetCachedPreview(_card.Id, fingerprint, tile.Name, out var cachedPath)
                        && BeatMusicVariantAutoFxManifestStore.HasUsableManifest(cachedPath, tile.Name))
                    || BeatMusicVariantPreviewCacheManager.TryFindReusablePreview(_card.Id, tile.Name, Data, out cachedPath))
                {
                    tile.PreviewPath = cachedPath;
                    RefreshVariantTileAutoFxInfo(tile);
                    var strategy = BeatMusicVariantStrategy.Resolve(tile.Name);
                    tile.IsReady = true;
                    tile.StatusText = strategy.ReadyCopy;
                }
            }

            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// Clears the committed preview in Data and resets every tile to waiting; cache files are
        /// deleted only when deleteFiles is true, and no cache lookup follows.
        /// </summary>
        public void InvalidateVariantPreviewCache(string reason, bool deleteFiles)
        {
            Data.LastPreviewPath = string.Empty;
            Data.LastPreviewFingerprint = string.Empty;
            Data.LastPreviewMessage = string.IsNullOrWhiteSpace(reason) ? "Preview invalidated." : reason.Trim();
            
            if (deleteFiles)
            {
                BeatMusicVariantPreviewCacheManager.InvalidateOverlayCache(_card.Id);
            }

            foreach (var tile in VariantPreviewTiles)
            {
                tile.PreviewPath = string.Empty;
                tile.AutoFxCount = 0;
                tile.AutoFxSummary = "Auto FX not built yet.";
                tile.ProductBadge = "VERIFYING FX";
                tile.ProductSummary = string.Empty;
                tile.EffectFamilySummary = string.Empty;
                tile.IsReady = false;
                tile.IsRendering = false;
                tile.IsPlaying = false;
                tile.StatusText = "Waiting";
                // Selection is kept from Data.SelectedVariant so the chosen look stays highlighted
                // after invalidation.
                tile.IsSelected = tile.Name == Data.SelectedVariant;
            }

            VariantOverlayStatusText = "Create 4 looks. Pick the one with the strongest vibe.";
            NotifyPreviewStateChanged();
            NotifyVariantPreviewStateChanged();
        }

        /// <summary>
        /// Ready is counted with a file check, rendering and missing by flags only. Example:
        /// building with 2 ready and 1 rendering gives "2/4 looks ready · 1 building · ESC keeps
        /// progress".
        /// </summary>
        private void RefreshVariantOverlayProgressText(bool buildComplete = false)
        {
            var readyCount = ReadyVariantPreviewCount;
            var renderingCount = VariantPreviewTiles.Count(x => x.IsRendering);
            var missingCount = VariantPreviewTiles.Count(x => !x.IsReady && !x.IsRendering);

            // Four or more ready always wins, even while a build is still running.
            if (readyCount >= 4)
            {
                VariantOverlayStatusText = "All 4 looks are ready. Pick the strongest vibe.";
                return;
            }

            if (!buildComplete && IsBuildingVariantPreviews)
            {
                VariantOverlayStatusText = renderingCount > 0
                    ? $"{readyCount}/4 looks ready · {renderingCount} building · ESC keeps progress"
                    : $"{readyCount}/4 looks ready · deck keeps working";
                return;
            }

            if (readyCount > 0)
            {
                VariantOverlayStatusText = missingCount > 0
                    ? $"{readyCount}/4 looks ready · {missingCount} waiting"
                    : $"{readyCount}/4 looks ready. Pick a winner or reroll.";
                return;
            }

            // With nothing ready, a finished build suggests a shuffle while an unfinished one
            // reports progress.
            VariantOverlayStatusText = buildComplete
                ? "No playable looks yet. Try Shuffle all."
                : "Building looks. ESC keeps progress.";
        }

        /// <summary>
        /// Recipe names match case-sensitively; any recipe not listed gets "VIBE".
        /// </summary>
        private static string BuildVariantAccent(string recipe)
        {
            return recipe switch
            {
                "Clean" => "CLEAN",
                "Glow" => "CLEAN",
                "Bounce" => "MOVE",
                "Night" => "DARK",
                "Smooth" => "FLOW",
                "Hype" => "HIT",
                "Hard" => "HIT",
                "Dark" => "DARK",
                _ => "VIBE"
            };
        }
    }
}
