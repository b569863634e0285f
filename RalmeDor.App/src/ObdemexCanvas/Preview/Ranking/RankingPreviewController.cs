/*
 * Previews a card's ranking timeline. It builds a timeline plan from the card's slots, maps a
 * timeline time to one segment, and shows either that slot's still image or a video frame at a
 * trimmed media position. It can also play the segments one after another through an injected
 * player. A shared RankingPlayhead holds the current time: the controller writes it during seeks
 * and from a 50 ms dispatcher timer during playback, and it turns writes made elsewhere into
 * seeks, with two flags that stop its own writes from feeding back. SetPlayer must be called
 * before seeks or playback touch media, and DownloadSlotAsync resolves a slot to a local file
 * before preview.
 */
using System.Runtime.CompilerServices;
using Serilog;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Ranking;
using RalmeDor.Core.Media.Ranking.Preflight;
using RalmeDor.Core.Media.Sources;

namespace RalmeDor.App.ObdemexCanvas.Preview.Ranking
{
    public sealed class RankingPreviewController
    {
        /// <summary>
        /// Expression-bodied, so each access builds a context logger from whatever global logger is
        /// current at that moment.
        /// </summary>
        private static ILogger Log => Serilog.Log.Logger.ForContext<RankingPreviewController>();
        /// <summary>
        /// Guards IsPlaying, CurrentMode and the playback source swaps in Play, Pause, Stop and
        /// HandlePreviewError; the still-segment fields and the playback flags are also written
        /// elsewhere without it.
        /// </summary>
        private readonly object _stateGate = new(); // [RC_HARD_LOCK]
        private readonly RankingPreflightValidator _preflight = new(); // [RC_PREFLIGHT]
        /// <summary>
        /// Guards only _inFlightSlots, which holds the SlotId of every slot whose DownloadSlotAsync
        /// call has passed its duplicate check and not yet reached its finally block.
        /// </summary>
        private readonly object _downloadGate = new object();
        private readonly HashSet<Guid> _inFlightSlots = new();

        private readonly RankingPlayhead _playhead = new RankingPlayhead();

        public event Action<RankingSlot>? SlotStarted; // [RC_API]
        public event Action<RankingSlot, string>? StillFrameRequested; // [RC_API]
        public event Action<string>? StatusChanged; // [RC_API]

        public RankingPreviewController(ISourceProvider sources) // [RC_API]
        {
            _sources = sources ?? throw new ArgumentNullException(nameof(sources));

            // A write to CurrentTimeSeconds from elsewhere, such as the user dragging the
            // playhead, becomes a seek of the last previewed card.
            _playhead.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RankingPlayhead.CurrentTimeSeconds))
                {
                    // _suppressPlayheadSeek is true only while the controller writes the time
                    // itself, and _playbackDriving stays true for the whole segment loop, so
                    // neither self-writes nor any write during timeline playback start a seek.
                    if (_suppressPlayheadSeek || _playbackDriving) return; // [RC_PLAYHEAD_NO_FEEDBACK]
                    // Fire-and-forget: OnPlayheadTimeChangedAsync catches and logs every
                    // exception, so the discarded task does not fault unobserved.
                    _ = OnPlayheadTimeChangedAsync(_playhead.CurrentTimeSeconds); // [RC_API]
                }
            };
        }

        public RankingPreviewMode CurrentMode { get; private set; } // [RC_API]
        public bool IsPlaying { get; private set; } // [RC_API]
        /// <summary>
        /// Only flips state: it marks playing, installs a fresh playback source and clears
        /// _playbackDriving. It starts no timer and makes no player call, so actual segment
        /// playback comes from PlayTimelineAsync.
        /// </summary>
        public void Play() // [RC_API]
        {
            lock (_stateGate) // [RC_HARD_LOCK]
            {
                if (IsPlaying) return; // [RC_IDEMPOTENT]

                StopPlaybackTimers();

                _playbackCts = new CancellationTokenSource();
                IsPlaying = true;
                _playhead.IsPlaying = true;
                _playbackDriving = false; // [RC_PLAYBACK_DRIVING]
            }

            Log.Information("[RC_PLAYBACK_START] PlaybackDriving=False"); // [RC_LOG]
        }

        private CancellationTokenSource? _cts; // [RC_CANCELLATION]
        /// <summary>
        /// Returns (slot count, rank under the playhead) for an overlay. Example: 5 slots with the
        /// playhead at 14.5 inside the rank-3 segment gives (5, 3). A missing card or an empty slot
        /// list gives (0, 0).
        /// </summary>
        public (int Total, int CurrentRank) GetCurrentRankOverlayState() // [RC_API]
        {
            var card = _currentCard;
            if (card == null || card.RankingSlots == null || card.RankingSlots.Count == 0) // [RC_GUARD]
                return (0, 0);

            var ordered = card.OrderedSlotsAscending.ToList(); // [RC_ORDER]
            int total = ordered.Count;

            try
            {
                var plan = card.BuildRankingTimelinePlanOrThrow(); // [RC_TIMELINE]
                var t = _playhead.CurrentTimeSeconds;

                // Elegir el segmento que cubre el tiempo actual. // [RC_DISPLAY]
                var seg = plan.Segments.FirstOrDefault(s => t >= s.StartTimeSeconds && t < s.EndTimeSeconds);
                if (seg != null)
                    return (total, seg.Segment.RankNumber);
            }
            catch (Exception ex)
            {
                // A failure while building the plan is only logged at Debug, so an overlay refresh
                // falls through to the fallback instead of throwing.
                Log.Debug(ex, "[RC_SEGMENT_LOOKUP_FAIL] Total={Total}", total); // [RC_ERROR]
            }

            // Fallback: mostrar la primera rank existente.
            int fallback = ordered.FirstOrDefault()?.RankNumber ?? 0;
            return (total, fallback);
        }
        public void Pause() // [RC_API]
        {
            lock (_stateGate) // [RC_HARD_LOCK]
            {
                if (!IsPlaying) return; // [RC_IDEMPOTENT]

                // Cancelling this source ends a running segment loop: its awaits throw, its
                // cancellation catch logs, and its finally resets the timer and flags.
                CancelPlaybackCts(); // [RC_CANCELLATION]

                IsPlaying = false;
                _playhead.IsPlaying = false;

                StopPlaybackTimers();
            }

            Log.Information("[RC_PLAYBACK_PAUSE]"); // [RC_LOG]
        }

        public RankingPlayhead Playhead => _playhead; // [RC_PLAYHEAD]

        /// <summary>
        /// Set only through SetPlayer. Without it, seeks log and return, the segment loop throws,
        /// and DownloadSlotAsync skips first-frame preparation.
        /// </summary>
        private IRankingSlotPlayer? _player; // [RC_API]
        private readonly ISourceProvider _sources; // [RC_SOURCES]
        /// <summary>
        /// Token source for the segment loop. Play and PlayTimelineSegmentsAsync replace it, and
        /// CancelPlaybackCts cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _playbackCts; // [RC_PLAYBACK]
        private Task? _playbackTask; // [RC_PLAYBACK]
        private System.Windows.Threading.DispatcherTimer? _playbackPositionTimer; // [RC_PLAYBACK]
        /// <summary>
        /// True only inside PlayTimelineSegmentsAsync. The playhead handler checks it so that
        /// timer-driven time updates never trigger seeks.
        /// </summary>
        private bool _playbackDriving; // [RC_DRIVING_FLAG]

        public void SetPlayer(IRankingSlotPlayer player) // [RC_API]
        {
            _player = player ?? throw new ArgumentNullException(nameof(player));
        }

        /// <summary>
        /// Resolves a slot's source to a local file, points the slot at that file, and binds a
        /// missing trim end to the probed duration. It then prepares the first frame and moves the
        /// slot through Downloading to Ready, Cancelled or Failed, rethrowing any failure.
        /// </summary>
        public async Task DownloadSlotAsync(RankingSlot slot, CancellationToken ct = default)
        {
            if (slot == null) throw new ArgumentNullException(nameof(slot));
            // This is set before the duplicate check, so a second concurrent call for the same
            // slot also writes Downloading before it returns without doing anything.
            slot.State = RankingSlot.RankingSlotState.Downloading;
            lock (_downloadGate)
            {
                // The duplicate returns before the try block, so its finally does not remove the
                // id that belongs to the first, still running call.
                if (_inFlightSlots.Contains(slot.SlotId)) return;
                _inFlightSlots.Add(slot.SlotId);
            }
            StatusChanged?.Invoke($"Downloading slot #{slot.RankNumber}...");
            try
            {
                // 1) Descargar/resolver a path local real.
                var resolved = await _sources.ResolveAsync(slot.Source, ct).ConfigureAwait(false);
                // Both a null result and a blank path count as "not downloaded" and end in the
                // Failed branch below.
                if (resolved == null || string.IsNullOrWhiteSpace(resolved.LocalPath))
                {
                    throw new InvalidOperationException("Preview blocked: source not downloaded. Click 'Download' first.");
                }

                if (string.IsNullOrWhiteSpace(resolved.LocalPath))
                    throw new InvalidOperationException("[RC_DOWNLOAD_FAILED] Resolved source has empty LocalPath."); // [RC_SAFETY]

                // Later ResolveAsync calls in seek and playback receive the local-file reference,
                // and still-image seeks and playback read SourcePathOrUrl directly.
                slot.Source = SourceRef.FromLocalFile(resolved.LocalPath); // [RC_SOURCES]
                slot.SourcePathOrUrl = resolved.LocalPath; // [RC_SOURCES]

                // 2) Bind trim a duración real solo si el slot no tenía fin definido.
                if (slot.TrimEndSeconds <= 0 && resolved.MediaInfo is not null && resolved.MediaInfo.DurationSeconds > 0)
                {
                    slot.TrimStartSeconds = Math.Max(0, slot.TrimStartSeconds);
                    slot.TrimEndSeconds = resolved.MediaInfo.DurationSeconds;

                    Log.Information(
                        "[RANKING_PREVIEW] Trim bound from probe. Rank={Rank} Start={Start} End={End} Dur={Dur}",
                        slot.RankNumber, slot.TrimStartSeconds, slot.TrimEndSeconds, resolved.MediaInfo.DurationSeconds);
                }

                // 3) Preparar frame inicial en el player.
                if (_player != null)
                {
                    // An exception here skips the Ready state below and lands in the Failed
                    // branch.
                    await _player.PrepareFirstFrameAsync(slot, ct).ConfigureAwait(false);
                }

                // 4) Log final.
                // Status: slot listo (sin reproducir)
                StatusChanged?.Invoke($"Slot #{slot.RankNumber} ready.");
                if (resolved != null && slot != null)
                {
                    Log.Information(
                        "[RANKING_PREVIEW] Download ready. Rank={Rank} StableId={StableId} LocalPath={LocalPath}",
                        slot.RankNumber,
                        resolved.StableId,
                        resolved.LocalPath);
                }
                slot.State = RankingSlot.RankingSlotState.Ready;
            }
            catch (OperationCanceledException)
            {
                StatusChanged?.Invoke("Download cancelled.");
                Log.Information("[RANKING_PREVIEW] Download cancelled. Rank={Rank}", slot.RankNumber);
                slot.State = RankingSlot.RankingSlotState.Cancelled;
                // Cancellation marks the slot Cancelled and rethrows. Other errors mark the
                // slot Failed and also rethrow.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RANKING_PREVIEW][DOWNLOAD_ERROR] Rank={Rank}", slot.RankNumber);
                slot.State = RankingSlot.RankingSlotState.Failed;
                StatusChanged?.Invoke("Download error.");
                throw;
            }
            finally
            {
                // This runs after success, cancellation and error alike, so the same slot can be
                // downloaded again.
                lock (_downloadGate)
                {
                    _inFlightSlots.Remove(slot.SlotId);
                }
            }
        }

        /// <summary>
        /// Fed only by the playhead handler. It seeks the card recorded by the last seek, cut or
        /// timeline playback, and does nothing before any of these.
        /// </summary>
        private async Task OnPlayheadTimeChangedAsync(double t) // [RC_PLAYHEAD_SEEK]
        {
            var card = _currentCard;
            if (card == null) return;

            try
            {
                await SeekTimelineAsync(card, t);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RC_PLAYHEAD_SEEK_FAIL] t={T:0.###}", t); // [RC_ERROR]
            }
        }

        /// <summary>
        /// Maps a timeline time to one segment and shows it. A still segment raises
        /// StillFrameRequested with the slot's path. A video segment is resolved and its frame is
        /// prepared at trim start plus the offset into the segment. The playhead is then written
        /// without feeding back into another seek.
        /// </summary>
        public async Task SeekTimelineAsync(ObdemexCardData card, double timelineSeconds, CancellationToken ct = default) // [RC_SEEK]
        {
            if (card == null) throw new ArgumentNullException(nameof(card)); // [RC_VALIDATE]

            // The card is recorded before the player check, so later playhead writes target this
            // card even if this seek returns early.
            _currentCard = card;
            _playbackDriving = false; // [RC_SEEK_SAFE]

            // CTS canónica de seek/scrub (cancela la anterior del mismo tipo).
            try { _seekCts?.Cancel(); } catch (Exception ex) { Log.Debug(ex, "[RC_SEEK_CTS_CANCEL_FAIL]"); } // [RC_SEEK]
            try { _seekCts?.Dispose(); } catch (Exception ex) { Log.Debug(ex, "[RC_SEEK_CTS_DISPOSE_FAIL]"); } // [RC_SEEK]
            _seekCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ct = _seekCts.Token;

            if (_player == null)
            {
                Log.Warning("[RC_SEEK_NO_PLAYER] Seek ignored because no player is set. Card={CardId}", card.Id);
                return;
            }

            var plan = card.BuildRankingTimelinePlanOrThrow(); // [RC_TIMELINE]
            // The plan is rebuilt on every seek, and its total becomes the playhead's duration.
            _playhead.DurationSeconds = plan.TotalDurationSeconds;

            double total = plan.TotalDurationSeconds;
            // The 0.0001 floor keeps the clamp range non-empty when the plan's total is zero.
            double safeTotal = Math.Max(0.0001d, total);
            // Example with a total of 30: a request of 42 becomes 30, and a request of -3 becomes
            // 0.
            double t = Math.Max(0d, Math.Min(timelineSeconds, safeTotal));

            // Buscar segmento cuyo rango incluya t (utilizando [start, end)).
            RankingTimelineSegment? seg = null;
            foreach (var s in plan.Segments)
            {
                if (t >= s.StartTimeSeconds && t < s.EndTimeSeconds) { seg = s; break; }
            }

            // Si t esta justo al final, permitir reutilizar el ultimo segmento.
            if (seg is null && plan.Segments.Count > 0)
                seg = plan.Segments[^1];

            // Ajuste fino solo en el caso especial de exactitud al final.
            // Se permite reemplazo de t solo si coincide exactamente con el
            // tiempo final total del plan y existe un segmento válido.
            if (Math.Abs(t - safeTotal) < 1e-6 && plan.Segments.Count > 0)
            {
                var lastSeg = plan.Segments[^1];
                t = Math.Max(lastSeg.StartTimeSeconds, Math.Max(lastSeg.EndTimeSeconds - 0.0001d, lastSeg.StartTimeSeconds));
            }

            // Only reached when the plan has no segments.
            if (seg is null) return;

            ct.ThrowIfCancellationRequested(); // [RC_CANCEL_SAFE]

            // The first slot with the segment's rank wins if several slots share that rank.
            var slot = card.RankingSlots.FirstOrDefault(s => s.RankNumber == seg.Segment.RankNumber);
            if (slot is null)
                throw new InvalidOperationException($"[RC_SEEK_FAILED] No slot found for rank {seg.Segment.RankNumber}.");
            // Si el segmento es Still, no se prepara un frame de video.
            if (seg.Segment.MediaKind == RankingMediaKind.Image) // [RC_STILL_SEEK]
            {
                // Ruta absoluta de la imagen actual.
                var stillPath = slot.SourcePathOrUrl;
                if (string.IsNullOrWhiteSpace(stillPath))
                    throw new InvalidOperationException("[RC_SEEK_FAILED] Still source path is empty.");

                _currentStillSegment = seg; // [RC_STILL_SEEK]
                // A running position timer measures elapsed time from the segment's start time and
                // this instant, not from t.
                _currentStillSegmentStartedUtc = DateTime.UtcNow; // [RC_STILL_SEEK]
                _currentStillSegmentDurationSeconds = seg.DurationSeconds; // [RC_STILL_SEEK]

                // Informar al host de la imagen.
                StillFrameRequested?.Invoke(slot, stillPath); // [RC_STILL_SEEK]
                _suppressPlayheadSeek = true; // [RC_STILL_SEEK]
                try { _playhead.CurrentTimeSeconds = t; } finally { _suppressPlayheadSeek = false; } // [RC_STILL_SEEK]
                Log.Information("[RC_SEEK_OK_STILL] Card={CardId} TimelineT={T:0.###} Rank={Rank} Path={Path}",
                    card.Id, t, slot.RankNumber, stillPath); // [RC_LOG]
                return; // [RC_STILL_SEEK]
            }

            var resolved = await _sources.ResolveAsync(slot.Source, ct);
            if (resolved is null || string.IsNullOrWhiteSpace(resolved.LocalPath))
                throw new InvalidOperationException("[RC_SEEK_FAILED] Resolved source has empty LocalPath.");

            ct.ThrowIfCancellationRequested(); // [RC_CANCEL_SAFE]

            // Example: a segment starting at 10 on the timeline with trim start 2 and t = 13 gives
            // media position 5.
            var deltaInSegment = t - seg.StartTimeSeconds;
            var mediaPos = Math.Max(0d, seg.Segment.TrimStartSeconds + deltaInSegment);

            // Marcar que el próximo seek viene del pipeline y no representa un segmento Still activo.
            _currentStillSegment = null; // [RC_STILL_SEEK]
            _currentStillSegmentDurationSeconds = 0d; // [RC_STILL_SEEK]

            ct.ThrowIfCancellationRequested(); // [RC_CANCEL_SAFE]
            await _player!.PrepareFrameAtAsync(resolved.LocalPath, mediaPos, ct);

            Log.Information("[RC_SEEK_OK] Card={CardId} TimelineT={T:0.###} Rank={Rank} MediaPos={Pos:0.###}",
                card.Id, t, slot.RankNumber, mediaPos);

            _suppressPlayheadSeek = true; // [RC_PLAYHEAD_NO_FEEDBACK]
            try { _playhead.CurrentTimeSeconds = t; }
            finally { _suppressPlayheadSeek = false; }
        }

        private RankingTimelineSegment? _currentStillSegment; // [RC_STILL] segmento still actualmente mostrado
        private DateTime _currentStillSegmentStartedUtc;     // [RC_STILL] para avance del playhead durante stills
        private double _currentStillSegmentDurationSeconds;  // [RC_STILL]

        /// <summary>
        /// Runs preflight, seeks to 0 and then awaits the whole segment loop, so the returned task
        /// completes when playback ends or is cancelled, not when it starts. Failures are reported
        /// through StatusChanged and the log instead of being thrown; only preflight cancellation
        /// escapes.
        /// </summary>
        public async Task PlayTimelineAsync(ObdemexCardData card) // [RC_PLAYBACK]
        {
            if (card == null) throw new ArgumentNullException(nameof(card));

            // Reentrada: detener cualquier reproducción en curso.
            Stop();

            // Asegurar que el player no salte segmentos: detenemos su propio playback y usamos modo "manual".
            try
            {
                _player?.Stop();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[RC_PLAYER_STOP_FAIL]");
            }

            lock (_stateGate)
            {
                CurrentMode = RankingPreviewMode.Sequence;
            }

            StatusChanged?.Invoke("Preparing timeline preview...");

            // 1) Preflight obligatorio: todo debe estar descargado + medido.
            try
            {
                StatusChanged?.Invoke("Preflight...");
                // Preflight ignores cancellation, so neither Stop nor Pause can interrupt this
                // step.
                var preflight = await _preflight.PreflightAsync(card, _sources, CancellationToken.None).ConfigureAwait(false);
                if (!preflight.IsSuccess)
                {
                    var err = preflight.Error?.ToString() ?? "Unknown";
                    StatusChanged?.Invoke("Preflight failed: " + err);
                    Log.Warning("[RANKING_PREVIEW] Timeline preflight failed. Error={Error}", err);
                    // Stop then also raises "Preview stopped." after the failure status.
                    Stop();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other preflight errors clear IsPlaying and the mode through HandlePreviewError;
                // unlike the timeline branch below, this branch does not call Stop.
                HandlePreviewError(ex, "Preflight");
                return;
            }

            // 2) Plan de timeline: construido sobre slots ya preparados y medidos.
            try
            {
                var plan = card.BuildRankingTimelinePlanOrThrow();

                _currentCard = card;
                _playhead.DurationSeconds = plan.TotalDurationSeconds;
                // Shows the first segment's frame or still before the loop starts.
                await SeekTimelineAsync(card, 0d, CancellationToken.None).ConfigureAwait(false);

                // The loop handles its own cancellation, so a Pause or Stop during playback lets
                // this await complete normally.
                await PlayTimelineSegmentsAsync(plan, card, CancellationToken.None).ConfigureAwait(false);

                // Raised after the loop has returned.
                StatusChanged?.Invoke("Playing timeline preview...");
                Log.Information("[RANKING_PREVIEW] Timeline playback started. Duration={Dur:0.###}", plan.TotalDurationSeconds);
            }
            catch (Exception ex)
            {
                // Catches errors from building the plan, the initial seek and the loop, such as a
                // missing slot or an empty path.
                HandlePreviewError(ex, "Timeline");
                Stop();
                return;
            }
        }

        /// <summary>
        /// The gate is held through every step, including the player stop, so StatusChanged
        /// handlers run with the lock held on this thread.
        /// </summary>
        public void Stop() // [RC_PLAYBACK]
        {
            lock (_stateGate)
            {
                try { _cts?.Cancel(); } catch (Exception ex) { Log.Debug(ex, "[RC_CTS_CANCEL_FAIL]"); }
                _cts = null;

                try { _cutCts?.Cancel(); } catch (Exception ex) { Log.Debug(ex, "[RC_CUT_CTS_CANCEL_FAIL]"); }
                _cutCts = null;

                CancelPlaybackCts(); // [RC_CANCELLATION]
                StopPlaybackTimers();

                IsPlaying = false;
                CurrentMode = RankingPreviewMode.None;

                _playbackDriving = false; // [RC_DRIVING_OFF]
                _currentStillSegment = null; // [RC_STILL]
                _currentStillSegmentDurationSeconds = 0d; // [RC_STILL]

                _playhead.IsPlaying = false;
                // The handler flags are already cleared here, so if the playhead raises
                // PropertyChanged for this write, a seek to 0 of the current card starts.
                _playhead.CurrentTimeSeconds = 0;

                // Parada "dura" por si el backend está con downloads/decode en paralelo.
                try
                {
                    _player?.Stop();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[RC_STOP_PLAYER_FAIL]");
                }
                StatusChanged?.Invoke("Preview stopped.");
            }
        }

        /// <summary>
        /// Cancel and Dispose are each wrapped separately, so an exception from a cancellation
        /// callback does not skip disposal or the reset to null.
        /// </summary>
        private void CancelPlaybackCts() // [RC_CANCELLATION]
        {
            try { _playbackCts?.Cancel(); } catch (Exception ex) { Log.Debug(ex, "[RC_PLAYBACKCTS_CANCEL_FAIL]"); }
            try { _playbackCts?.Dispose(); } catch (Exception ex) { Log.Debug(ex, "[RC_PLAYBACKCTS_DISPOSE_FAIL]"); }
            _playbackCts = null;
        }

        /// <summary>
        /// Stopping halts further Tick calls, and clearing the field lets the next loop create its
        /// own timer.
        /// </summary>
        private void StopPlaybackTimers() // [RC_PLAYBACK]
        {
            try { _playbackPositionTimer?.Stop(); } catch (Exception ex) { Log.Debug(ex, "[RC_PLAYBACK_TIMER_STOP_FAIL]"); }
            _playbackPositionTimer = null;
        }

        // Preview de corte (no para render): aplica recorte directo a los slots del plan.

        private CancellationTokenSource? _cutCts; // [RC_CUT_CTS]
        private CancellationTokenSource? _seekCts; // [RC_SEEK_CTS]
        private ObdemexCardData? _currentCard; // [RC_CURRENT_CARD] última card no nula que se ha previsualizado
        private bool _suppressPlayheadSeek; // [RC_PLAYHEAD_NO_FEEDBACK]

        /// <summary>
        /// Normalizes the cut range and applies RankingTimelinePlan.ApplyDeterministicCut to the
        /// card on a pool thread, using the plan built before the cut.
        /// </summary>
        public async Task ApplyCutAsync(ObdemexCardData card, double cutStartSeconds, double cutEndSeconds, CancellationToken ct = default) // [RC_PREVIEW_CUT]
        {
            if (card == null) throw new ArgumentNullException(nameof(card)); // [RC_VALIDATE]

            try
            {
                // Cancelling the previous cut's source only matters for a cut still queued on
                // Task.Run; one already running is not interrupted.
                _cutCts?.Cancel();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[RC_CUTCTS_CANCEL_FAIL]");
            }
            _cutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ct = _cutCts.Token;

            // Example: start 8 and end 5 give t0 = 5 and t1 = 8, and negative values clamp to 0.
            var t0 = Math.Max(0d, Math.Min(cutStartSeconds, cutEndSeconds));
            var t1 = Math.Max(0d, Math.Max(cutStartSeconds, cutEndSeconds));
            if (t1 - t0 < 0.0001d)
            {
                Log.Information("[RC_CUT_NOOP] Range too small. t0={T0:F3} t1={T1:F3}", t0, t1); // [RC_NOOP]
                return;
            }

            // If the plan cannot be built, this throws before _currentCard is updated.
            var plan = card.BuildRankingTimelinePlanOrThrow(); // [RC_PLAN]
            _currentCard = card; // [RC_CURRENT_CARD]
            _playbackDriving = false; // [RC_NEW]

            // The token only prevents the work from starting; once started, the cut runs to
            // completion.
            await Task
                .Run(() => RankingTimelinePlan.ApplyDeterministicCut(card, plan, t0, t1), ct)
                .ConfigureAwait(false);

            Log.Information("[RC_CUT_OK] Card={CardId} t0={T0:F3} t1={T1:F3}", card.Id, t0, t1);
        }

        /// <summary>
        /// Walks plan.Segments in order. Stills are held for their duration, and video segments are
        /// resolved and played through the player. A timer keeps mirroring the current position
        /// onto the playhead. Cancellation ends the loop quietly, and other errors propagate after
        /// the finally block resets state.
        /// </summary>
        private async Task PlayTimelineSegmentsAsync(RankingTimelinePlan plan, ObdemexCardData card, CancellationToken ct)
        {
            if (_player == null)
                throw new InvalidOperationException("[RC_PLAYBACK_NO_PLAYER] No player assigned.");

            CancelPlaybackCts(); // [RC_PLAY_RESTART]

            _playbackCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            ct = _playbackCts.Token;

            // From here until the finally block, the playhead handler ignores every time change.
            _playbackDriving = true; // [RC_DRIVING]
            IsPlaying = true;
            _playhead.IsPlaying = true;

            // Timer de reloj (sin reiniciar el reproductor).
            _playbackPositionTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(50),
            };
            _playbackPositionTimer.Tick += (_, _) =>
            {
                try
                {
                    // Se actualiza el playhead en función de la posición actual del reproductor.
                    // Si se está reproduciendo una imagen (still), se avanza en función del tiempo transcurrido
                    // desde que comenzó el segmento actual; de lo contrario se deriva del reproductor.
                    double timeline;
                    // Still example: segment start 20, duration 4, 6 s elapsed gives 20 + min(4,
                    // 6) = 24. Video example: timeline start 12, trim start 3, player at 5.5 gives
                    // 12 + 2.5 = 14.5. The result is then clamped to [0, duration].
                    if (_currentStillSegment is not null)
                    {
                        var elapsed = (DateTime.UtcNow - _currentStillSegmentStartedUtc).TotalSeconds;
                        timeline = _currentStillSegment.StartTimeSeconds + Math.Max(0d, Math.Min(_currentStillSegmentDurationSeconds, elapsed));
                    }
                    else
                    {
                        var mediaPos = _player!.GetPositionSeconds();
                        var segmentStart = _currentSegmentStart;
                        timeline = _currentSegmentTimelineStart + (mediaPos - segmentStart);
                    }

                    var duration = _playhead.DurationSeconds;
                    // This is set to keep the no-feedback rule even without the driving flag, and
                    // the finally block clears it whether or not the write threw.
                    _suppressPlayheadSeek = true;
                    _playhead.CurrentTimeSeconds = Math.Max(0d, Math.Min(duration, timeline));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[RC_PLAYBACK_TICK_FAIL]");
                }
                finally
                {
                    _suppressPlayheadSeek = false;
                }
            };
            _playbackPositionTimer.Start();

            try
            {
                foreach (var seg in plan.Segments)
                {
                    ct.ThrowIfCancellationRequested();

                    var slot = card.RankingSlots.FirstOrDefault(s => s.RankNumber == seg.Segment.RankNumber);
                    if (slot == null)
                        throw new InvalidOperationException($"[RC_PLAYBACK_SLOT_MISSING] Rank={seg.Segment.RankNumber}");

                    // Raised for every segment, still or video, before its media is shown.
                    SlotStarted?.Invoke(slot);

                    // Still: no hay playback, solo mostramos una imagen estática durante la duración del segmento.
                    if (seg.Segment.MediaKind == RankingMediaKind.Image)
                    {
                        _currentStillSegment = seg; // [RC_STILL]
                        _currentStillSegmentStartedUtc = DateTime.UtcNow; // [RC_STILL]
                        _currentStillSegmentDurationSeconds = seg.DurationSeconds; // [RC_STILL]

                        var stillPath = slot.SourcePathOrUrl;
                        if (string.IsNullOrWhiteSpace(stillPath))
                            throw new InvalidOperationException("[RC_PLAYBACK_STILL_FAIL] Empty still path.");

                        StillFrameRequested?.Invoke(slot, stillPath);
                        Log.Information("[RC_SEG_PLAY_STILL] Rank={Rank} Duration={Dur:0.###} Path={Path}",
                            slot.RankNumber, seg.DurationSeconds, stillPath); // [RC_STILL]

                        // Mantener la imagen durante la duración del segmento.
                        var delay = TimeSpan.FromMilliseconds(30);
                        var started = DateTime.UtcNow;
                        while ((DateTime.UtcNow - started).TotalSeconds < seg.DurationSeconds)
                        {
                            ct.ThrowIfCancellationRequested();
                            await Task.Delay(delay, ct).ConfigureAwait(false);
                        }

                        continue;
                    }

                    _currentStillSegment = null; // [RC_STILL]
                    _currentStillSegmentDurationSeconds = 0d; // [RC_STILL]

                    var resolved = await _sources.ResolveAsync(slot.Source, ct).ConfigureAwait(false);
                    if (resolved == null || string.IsNullOrWhiteSpace(resolved.LocalPath))
                        throw new InvalidOperationException("[RC_PLAYBACK_RESOLVE_FAIL] Empty local path.");

                    // These are set before PlaySegmentAsync so ticks during the segment map player
                    // positions onto this segment's timeline range.
                    _currentSegmentStart = seg.Segment.TrimStartSeconds; // [RC_PLAYBACK]
                    _currentSegmentTimelineStart = seg.StartTimeSeconds; // [RC_PLAYBACK]

                    Log.Information("[RC_SEG_PLAY] Rank={Rank} Start={Start:0.###} End={End:0.###}",
                        slot.RankNumber, seg.Segment.TrimStartSeconds, seg.Segment.TrimEndSeconds);

                    // Reproducción real en el reproductor sin reiniciarlo.
                    await _player!.PlaySegmentAsync(resolved.LocalPath, seg.Segment.TrimStartSeconds, seg.Segment.TrimEndSeconds, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is swallowed here, so PlayTimelineAsync continues as if playback
                // ended normally.
                Log.Information("[RC_PLAYBACK_CANCELLED]");
            }
            finally
            {
                // This runs on completion, cancellation and error, leaving no still state, timer
                // or playback source behind.
                _currentStillSegment = null; // [RC_NEW]
                _currentStillSegmentDurationSeconds = 0d;

                _playbackDriving = false;
                StopPlaybackTimers();
                CancelPlaybackCts();
                IsPlaying = false;
                _playhead.IsPlaying = false;
            }
        }

        /// <summary>
        /// Logs the error, reports it, and clears IsPlaying and the mode under the lock; the
        /// playhead, timers and player are left untouched.
        /// </summary>
        private void HandlePreviewError(Exception ex, string context)
        {
            Log.Error(ex, "[RANKING_PREVIEW][ERROR] {Context}", context);
            StatusChanged?.Invoke("Preview error.");
            lock (_stateGate)
            {
                IsPlaying = false;
                CurrentMode = RankingPreviewMode.None;
            }
        }

        /// <summary>
        /// The order comes from RankingOrder.OrderSlotsCanonical, not from OrderedSlotsAscending.
        /// </summary>
        private static List<RankingSlot> GetPlaybackOrderAscending(ObdemexCardData card) // [RC_ORDER_CANONICAL]
        {
            return RankingOrder.OrderSlotsCanonical(card.RankingSlots);
        }

        /// <summary>
        /// Order-sensitive hash over SlotId and RankNumber using the 17/31 multiply-add pattern,
        /// where unchecked lets overflow wrap. Swapping two slots generally changes the result.
        /// </summary>
        private static int ComputeOrderHash(IEnumerable<RankingSlot> slots)
        {
            unchecked
            {
                int hash = 17;
                foreach (var s in slots)
                {
                    hash = hash * 31 + s.SlotId.GetHashCode();
                    hash = hash * 31 + s.RankNumber.GetHashCode();
                }
                return hash;
            }
        }

        /// <summary>
        /// Returns a completed task when no player is set. With a player, it throws
        /// NotSupportedException synchronously, since the method is not async.
        /// </summary>
        private Task PlaySegmentInternalAsync(RankingSlot slot, CancellationToken token) // [RC_INTERNAL]
        {
            // Si no hay player asignado, se registra y se retorna inmediatamente.
            if (_player == null)
            {
                Log.Warning("[RANKING_PREVIEW] No player assigned. Falling back to noop. Rank={Rank}", slot.RankNumber);
                return Task.CompletedTask;
            }

            // Este path ya no se usa para playback por timeline; lo dejamos como bloqueo duro.
            throw new NotSupportedException("[RC_DRIFT] Direct slot playback is disabled. Use timeline preview APIs.");
        }
        /// <summary>
        /// Trim start and timeline start of the video segment now playing; the position timer reads
        /// both to map player time onto the timeline.
        /// </summary>
        private double _currentSegmentStart; // [RC_PLAYBACK]
        private double _currentSegmentTimelineStart; // [RC_PLAYBACK]

    }
}
