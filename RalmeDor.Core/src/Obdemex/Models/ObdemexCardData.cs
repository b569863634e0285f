using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.Lyric;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Media.Ranking;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;

namespace RalmeDor.Core.Obdemex.Models
{
    /// <summary>
    /// Represents a logical Obdemex card – contains metadata, script lines, and per-slide rendering data.
    /// </summary>
    public class ObdemexCardData
    {
        public RankingCardData Ranking { get; set; }

        // ✅ [PHASE2_NEW] Temp directory for video frame extraction
        public string TempFrameDirectory { get; set; }

        // Recursion protection flags
        public bool __RenderLockActive { get; set; }
        public bool __SkipRender { get; set; }

        // ✅ [OBDEMEX_NEW_HOOK_TEXT]
        public string HookText { get; set; }

        /// <summary>
        /// A card is empty only when it has no media path and no slides. Slides must not be null
        /// here.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(MediaPath) && Slides.Count == 0;
        public ObdemexCardKind Kind { get; set; }
        public RankingHeader RankingHeader { get; set; }
        public System.Collections.Generic.List<Core.Obdemex.Models.Ranking.RankingSlot> RankingSlots { get; set; }

        // ✅ [OBDEMEX_VIDEO_STORY]
        public VideoStoryCardData VideoStory { get; set; }

        // ✅ [OBDEMEX_PHASE2_FIX] Beat Music metadata
        public BeatMusicCardData BeatMusic { get; set; }

        public void PrintTitle()
        {
            Serilog.Log.Information("[CARD_PRINT] {Title}", Title);
        }

        public int CardIndex { get; set; }

        /// <summary>Visual effect type for this card (used during render).</summary>
        public CardEffectType SelectedEffect { get; set; }

        /// <summary>
        /// Ranking-aware helper: return the rank slots ordered ascending (highest rank first).
        /// </summary>
        public IEnumerable<RankingSlot> OrderedSlotsAscending =>
            RankingOrder.OrderSlotsCanonical(RankingSlots);

        /// <summary>
        /// Ranking-aware helper: return the rank slots ordered descending (fallback when parse/sorting needs).
        /// </summary>
        public IEnumerable<RankingSlot> OrderedSlotsDescending => (RankingSlots ?? Enumerable.Empty<RankingSlot>()).OrderByDescending(s => s.RankNumber);

        /// <summary>
        /// Calculate total duration based on active slots if ranking cards are active.
        /// </summary>
        public double TotalDurationSeconds_Ranking =>
            (RankingSlots ?? Enumerable.Empty<RankingSlot>()).Sum(slot =>
            {
                if (slot == null) return 0.0;
                var dStill = RankingHeader?.DefaultStillDurationSeconds ?? 2.6;
                var dVideoFallback = RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3.0;
                return slot.GetEffectiveDuration(dStill, dVideoFallback);
            });

        /// <summary>[RC_BUILD_SEG] Converts the creator slots mapped precisely into deterministic Ranking Segments.</summary>
        public IReadOnlyList<RankingSegment> BuildRankingSegmentsOrThrow()
        {
            if (Kind != ObdemexCardKind.Ranking)
                throw new InvalidOperationException("BuildRankingSegmentsOrThrow called on non-ranking card.");

            // Validation runs first, so its messages come before the per-slot exceptions below.
            if (!ValidateRanking(out var reason))
                throw new InvalidOperationException($"[RC_VALIDATE] {reason}");

            var segments = new List<RankingSegment>();

            var ordered = OrderedSlotsAscending;
            foreach (var slot in ordered)
            {
                if (slot == null) continue;
                
                // The media kind is refreshed from the source before it is read. Otherwise a
                // changed source could keep its old kind.
                slot.RefreshMediaKindFromSource();
                
                if (string.IsNullOrWhiteSpace(slot.Source.Value))
                    throw new SourceErrorException(SourceErrorCode.InvalidRef, $"Missing local file source. Rank={slot.RankNumber}.", slot.Source.StableId);

                if (slot.TrimStartSeconds < 0)
                    throw new InvalidOperationException($"[RC_TRIM_INVALID] Rank={slot.RankNumber} Start < 0");

                var kind = slot.MediaKind;
                
                if (kind == RalmeDor.Core.Obdemex.Models.Ranking.RankingMediaKind.Image)
                {
                    // Image segments always start at 0 and last for the slot's effective duration.
                    var dStill = RankingHeader?.DefaultStillDurationSeconds ?? 2.6;
                    var dVideoFallback = RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3.0;
                    
                    double duration = slot.GetEffectiveDuration(dStill, dVideoFallback);
                    
                    segments.Add(new RankingSegment(
                        rankNumber: slot.RankNumber,
                        sourcePath: slot.Source.Value,
                        trimStartSeconds: 0,
                        trimEndSeconds: duration,
                        mediaKind: RankingMediaKind.Image
                    ));
                }
                else
                {
                    // A TrimEnd of 0 means no end trim was set. Any other end value must be after
                    // the start.
                    if (slot.TrimEndSeconds != 0 && slot.TrimEndSeconds <= slot.TrimStartSeconds)
                        throw new InvalidOperationException($"[RC_TRIM_INVALID] Rank={slot.RankNumber} End <= Start");
                        
                    double inPoint = slot.TrimStartSeconds;
                    // With no end trim, the clip uses the header's fallback duration, at least
                    // 0.20 s. For example, a start of 5.0 with no header gives an out point of
                    // 8.0.
                    double outPoint = slot.TrimEndSeconds == 0 ? inPoint + Math.Max(0.20, RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3.0) : slot.TrimEndSeconds;
                    
                    segments.Add(new RankingSegment(
                        rankNumber: slot.RankNumber,
                        sourcePath: slot.Source.Value,
                        trimStartSeconds: inPoint,
                        trimEndSeconds: outPoint,
                        mediaKind: RankingMediaKind.Video
                    ));
                }
            }

            // Validation requires at least one slot. Null slots are skipped, though, so this still
            // throws when every slot is null.
            if (segments.Count < 1)
                throw new InvalidOperationException("[RC_SEGMENTS_TOO_FEW] Need >= 1 segment.");

            Serilog.Log.Information(
                "[RC_SEGMENTS_BUILT] Card={CardId} Segments={Count}",
                this.Id, segments.Count
            );

            Serilog.Log.Information(
                "[RC_SEGMENT_ORDER] Card={CardId} Order={Order} (Ascending by RankNumber)",
                this.Id, string.Join<int>(",", segments.Select(x => x.RankNumber))
            );

            return segments;
        }

        /// <summary>[RC_TIMELINE] Produces the exact timeline layout starting for segments, building the audio plan.</summary>
        public RankingTimelinePlan BuildRankingTimelinePlanOrThrow()
        {
            if (Kind != ObdemexCardKind.Ranking)
                throw new InvalidOperationException("BuildRankingTimelinePlanOrThrow called on non-ranking card.");

            var segments = BuildRankingSegmentsOrThrow();

            var timelineSegments = new List<RankingTimelineSegment>();
            // Segments are laid end to end with no gaps. For example, durations 3.0 and 2.6 give
            // [0, 3.0] and [3.0, 5.6].
            double pointer = 0;

            foreach (var rcSeg in segments)
            {
                var start = pointer;
                var end = pointer + rcSeg.DurationSeconds;

                timelineSegments.Add(new RankingTimelineSegment(rcSeg, start, end));
                pointer = end;
            }

            Serilog.Log.Information(
                "[RC_TIMELINE_BUILT] Card={CardId} Segments={Count} Duration={Duration}",
                this.Id, timelineSegments.Count, pointer
            );

            return new RankingTimelinePlan(this.Id, timelineSegments);
        }

        /// <summary>
        /// Non-ranking cards always pass. Null slots are skipped, and the first failing slot sets
        /// the error and stops the check.
        /// </summary>
        public bool ValidateRanking(out string error)
        {
            error = string.Empty;
            if (Kind != ObdemexCardKind.Ranking) return true;

            if (RankingSlots == null || RankingSlots.Count < 1)
            {
                error = "RankingCard must have at least one slot.";
                return false;
            }

            foreach (var slot in RankingSlots)
            {
                if (slot == null) continue;
                if (string.IsNullOrWhiteSpace(slot.Source.Value))
                {
                    error = $"Slot {slot.RankNumber}: Missing source path or URL.";
                    return false;
                }
                
                // This changes the slot's media kind as a side effect of validation.
                slot.RefreshMediaKindFromSource();
                var kind = slot.MediaKind;

                if (kind == RankingMediaKind.Image)
                {
                    var dStill = RankingHeader?.DefaultStillDurationSeconds ?? 2.6;
                    var dVideoFallback = RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3.0;
                    if (slot.GetEffectiveDuration(dStill, dVideoFallback) <= 0)
                    {
                        error = $"Slot {slot.RankNumber}: Image duration must be greater than zero.";
                        return false;
                    }
                }
                else
                {
                    if (slot.TrimEndSeconds != 0 && slot.TrimEndSeconds <= slot.TrimStartSeconds)
                    {
                        error = $"Slot {slot.RankNumber}: TrimEnd must be greater than TrimStart.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// These are static events, so handlers get every card's changes and use the Guid to tell
        /// the cards apart.
        /// </summary>
        public static event Action<Guid, int, string, string> OnSlideAdded;
        public static event Action<Guid, int> OnSlideRemoved;

        public string OutputPath { get; set; }
        /// <summary>
        /// Gets or sets the index of the currently active slide.
        /// </summary>
        public int CurrentSlideIndex { get; set; } = 0;

        /// <summary>
        /// Returns the combined duration of all slides on this card in seconds.
        /// </summary>
        public double TotalDurationSeconds
        {
            // Only active slides count. Inactive ones add nothing, and a card with no slides
            // totals 0.
            get
            {
                double total = 0;
                foreach (var slide in Slides)
                {
                    if (slide.IsActive)
                        total += slide.DurationSeconds;
                }
                return total;
            }
        }

        /// <summary>
        /// Alias for <see cref="TotalDurationSeconds"/> used by timeline layout code.
        /// </summary>
        public double DurationSeconds => TotalDurationSeconds;

        /// <summary>Main image path (optional).</summary>
        public string ImagePath { get; set; }

        /// <summary>Media path (image, video or mp3) used by automatic numbered cards.</summary>
        public string MediaPath { get; set; }

        /// <summary>Audio track path (optional).</summary>
        public string AudioPath { get; set; }

        /// <summary>Unique identifier — auto-generated if not set.</summary>
        public Guid Id { get; private set; } = Guid.NewGuid();

        /// <summary>Unique key for persistence and renderer track matching.</summary>
        public string UniqueKey { get; private set; } = $"CARD-{Guid.NewGuid():N}";

        /// <summary>Card title (optional).</summary>
        public string Title { get; set; } = string.Empty;

        public bool IsSelected { get; set; } = false;
        /// <summary>
        /// The default is false. Both flags are plain state set by callers.
        /// </summary>
        public bool IsActive { get; set; } = false;

        // ✅ [PHASE2_NEW] Phase for state tracking
        [JsonIgnore]
        public ObdemexCardPhase Phase { get; set; }

        // ✅ [PHASE2_NEW] Render lifecycle marker
        [JsonIgnore]
        public bool IsRendering { get; private set; } = false;

        // ✅ [PHASE2_NEW] Rendering helpers
        public void BeginRendering()
        {
            IsRendering = true;
            Phase = ObdemexCardPhase.Rendering;
        }

        public void CompleteRendering()
        {
            // Marks progress as full and the phase as Done. Unlike CompleteRender, it leaves the
            // job id and stage as they were.
            IsRendering = false;
            RenderProgress = 1.0;
            Phase = ObdemexCardPhase.Done;
        }

        /// <summary>✅ [PHASE2_NEW] Current rendering progress (0.0–1.0).</summary>
        [JsonIgnore]
        public double RenderProgress { get; private set; } = 0.0;

        // ✅ [RENDER_JOB_LOCK_UPGRADE]
        [JsonIgnore]
        public string RenderStage { get; private set; }

        // ✅ [RENDER_JOB_LOCK_UPGRADE]
        [JsonIgnore]
        public Guid? ActiveRenderJobId { get; private set; }

        /// <summary>Issues list (warnings, errors, conflicts) to display in the editor or preview.</summary>
        public ObservableCollection<RenderIssue> Issues { get; } = new();

        /// <summary>Image paths (if the card has multiple static frames).</summary>
        public List<string> ImagePaths { get; set; } = new();

        /// <summary>Creation and modification timestamps.</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        [JsonIgnore]
        public DateTime? LastEditedAt { get; set; } = null;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        public double FocusWeight { get; set; }
        /// <summary>Song lyrics shown on the card.</summary>
        public ObservableCollection<LyricLine> Lyrics { get; set; } = new();

        /// <summary>Raw text narration (main card text).</summary>
        public string Text { get; set; } = string.Empty;

        // Descriere extinsa, taguri, playlist pentru export automat JSON
        public string Description { get; set; }
        public string Tags { get; set; }
        public string Playlist { get; set; }

        /// <summary>Original folder of the source files (for automatic detection of missing media).</summary>
        public string SourceFolder { get; set; }

        public string SourceScriptPath { get; set; }

        /// <summary>Path to source video used for render (local file path).</summary>
        [JsonIgnore]
        public string VideoPath { get; set; }

        // Store last applied visual effect begin (post-render)
        public string VisualEffect { get; set; }

        public void SetCurrentSlide(int index)
        {
            if (Slides == null || Slides.Count == 0)
            {
                Serilog.Log.Warning("[CARD_SLIDE_SET_FAIL] No slides available | Card={CardId}", this.Id);
                return;
            }

            if (index < 0 || index >= Slides.Count)
            {
                Serilog.Log.Warning("[CARD_SLIDE_INDEX_OUT_OF_RANGE] Card={CardId} Index={Index}", this.Id, index);
                return;
            }

            CurrentSlideIndex = index;
            Serilog.Log.Debug("[CARD_SLIDE_SET] Card={CardId} SlideIndex={Index}", this.Id, index);
        }

        /// <summary>
        /// Starts a render phase for this card.
        /// </summary>
        public void BeginRender(Guid jobId = default)
        {
            // BeginRender does not set Phase, so it and BeginRendering track different state.
            try
            {
                ActiveRenderJobId = jobId;
                IsRendering = true;
                RenderProgress = 0;
                RenderStage = "Starting";

                Serilog.Log.Information("[RENDER_BEGIN] Card={CardId} Job={JobId} ResetProgress=true", this.Id, jobId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[RENDER_BEGIN_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Updates progress in a safe and clamped manner.
        /// </summary>
        public void UpdateRenderProgress(double progress, string stage = null)
        {
            try
            {
                // NaN becomes 0, and other values are clamped to [0, 1]. For example, 1.4 becomes
                // 1 and -0.2 becomes 0.
                double p = double.IsNaN(progress) ? 0 : progress;
                if (p < 0) p = 0;
                if (p > 1) p = 1;

                RenderProgress = p;

                // A blank stage keeps the previous stage.
                if (!string.IsNullOrWhiteSpace(stage))
                    RenderStage = stage;

                Serilog.Log.Verbose(
                    "[RENDER_PROGRESS] Card={CardId} Job={JobId} Stage={Stage} Progress={Progress}",
                    this.Id, ActiveRenderJobId?.ToString() ?? "<none>", RenderStage ?? "<none>", RenderProgress
                );
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[RENDER_PROGRESS_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Completes the render phase for this card.
        /// </summary>
        public void CompleteRender(bool success)
        {
            try
            {
                // A failed render resets progress to 0 instead of keeping the partial value.
                if (success)
                {
                    RenderProgress = 1.0;
                    RenderStage = "Completed";
                }
                else
                {
                    RenderProgress = 0;
                    RenderStage = "Failed";
                }

                IsRendering = false;
                ActiveRenderJobId = null;

                Serilog.Log.Information("[RENDER_COMPLETE] Card={CardId} Success={Success} Progress={Progress}", this.Id, success, RenderProgress);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[RENDER_COMPLETE_FAIL] Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Adds a new slide to this card.
        /// </summary>
        public void AddSlide(ObdemexSlide newSlide)
        {
            if (newSlide == null)
            {
                Serilog.Log.Warning("[CARD_SLIDE_ADD_FAIL] Null slide provided | Card={CardId}", this.Id);
                return;
            }

            // The slide goes into Slides first. ImagePaths then gets at most one path, preferring
            // the image path over the video path.
            Slides.Add(newSlide);

            // ✅ Sincronizare automată cu ImagePaths
            if (!string.IsNullOrWhiteSpace(newSlide.ImagePath))
            {
                ImagePaths.Add(newSlide.ImagePath);
            }
            else if (!string.IsNullOrWhiteSpace(newSlide.VideoPath))
            {
                ImagePaths.Add(newSlide.VideoPath);
            }

            // 🔔 Notificare pentru UI sau script parser
            int newIndex = Slides.Count - 1;
            try
            {
                // The media shown prefers the video path, while ImagePaths prefers the image path.
                // An empty-string path is passed on as it is, not as "-".
                string media = newSlide.VideoPath ?? newSlide.ImagePath ?? "-";
                // Handler exceptions are caught and logged, so the slide stays added even when a
                // subscriber throws.
                OnSlideAdded?.Invoke(this.Id, newIndex, media, newSlide.Text);
                Serilog.Log.Debug("[CARD_SLIDE_ADD] Card={CardId} SlideIndex={Index} Media={Media} TextLen={Len}", this.Id, newIndex, media, newSlide.Text?.Length ?? 0);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[CARD_SLIDE_ADD_HOOK_FAIL] Failed to invoke OnSlideAdded for Card={CardId}", this.Id);
            }
        }

        /// <summary>
        /// Removes a slide from this card.
        /// </summary>
        public void RemoveSlide(int index)
        {
            if (Slides == null || index < 0 || index >= Slides.Count)
            {
                Serilog.Log.Warning("[CARD_SLIDE_REMOVE_FAIL] Invalid index {Index} for Card={CardId}", index, this.Id);
                return;
            }
            var slideToRemove = Slides[index];

            // Remove the slide
            Slides.RemoveAt(index);

            // ✅ Sincronizează ImagePaths - șterge calea corespunzătoare
            string pathToRemove = slideToRemove?.ImagePath ?? slideToRemove?.VideoPath;
            if (!string.IsNullOrWhiteSpace(pathToRemove))
            {
                ImagePaths.Remove(pathToRemove);
            }

            // 🔔 Trigger event for synchronization with UI or parser
            try
            {
                // The index passed is the removed slide's old position. Slides after it have
                // already shifted down.
                OnSlideRemoved?.Invoke(this.Id, index);
                Serilog.Log.Debug("[CARD_SLIDE_REMOVE] Card={CardId} SlideIndex={Index}", this.Id, index);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[CARD_SLIDE_REMOVE_HOOK_FAIL] Failed to invoke OnSlideRemoved for Card={CardId}", this.Id);
            }
        }


        /// <summary>Persisted script lines for this card (string lines like "[IMG]...", "[TEXT]...").</summary>
        public List<string> ScriptLines { get; set; } = new();

        /// <summary>Extra information or AI metadata (JSON as key-value).</summary>
        public Dictionary<string, string> Metadata { get; set; } = new();

        /// <summary>List of slides associated with this card.</summary>
        public List<ObdemexSlide> Slides { get; set; } = new();

        /// <summary>Defines if this card contains ranking Top X type logic.</summary>
        public bool HasRankingOverlay { get; set; } = true;

        /// <summary>Defines if this card shows a title on screen.</summary>
        public bool HasTitle { get; set; } = true;

        /// <summary>Defines if the card is editable by the user (true for automatic ranking).</summary>
        public bool IsEditable { get; set; } = true;

        /// <summary>Initializes a new instance of the ObdemexCardData class using the supplied identifier or generates a new one if none is provided.</summary>
        public ObdemexCardData(Guid? id = null)
        {
            // A null id makes a new Guid. This replaces the one set by the property initializer.
            Id = id ?? Guid.NewGuid();

            // ✅ [OBDEMEX_CRITICAL_FIX] Ensure Slides list exists before accessing it.
            if (Slides == null) Slides = new List<ObdemexSlide>();

            // If a placeholder slide exists, remove only if it contains no meaningful content
            if (Slides.Count == 1)
            {
                var only = Slides[0];
                if (string.IsNullOrWhiteSpace(only.ImagePath) && string.IsNullOrWhiteSpace(only.VideoPath) && string.IsNullOrWhiteSpace(only.Text))
                {
                    Slides.Clear();
                    Serilog.Log.Debug("[CARDDATA_CLEANUP] Removed placeholder slide for Card={CardId}", this.Id);
                }
            }
        }

        /// <summary>Position and size on canvas (WPF units).</summary>
        public Point Position { get; set; } = new Point(0, 0);
        /// <summary>
        /// The default size differs from OriginalSize: 240x320 against 160x90.
        /// </summary>
        public Size Size { get; set; } = new Size(240, 320);

        /// <summary>Original values for reset in editor.</summary>
        public Point OriginalPosition { get; set; } = new Point(0, 0);
        public Size OriginalSize { get; set; } = new Size(160, 90);
    }
}
