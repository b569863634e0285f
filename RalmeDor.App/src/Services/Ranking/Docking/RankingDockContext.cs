/*
 * Holds the single shared active ranking card for the Ranking Dock and applies UI edits to it in
 * place. A card becomes active in one of two ways: a direct AttachCard call, or EngineEventBus
 * reporting stage focus on a ranking card found in GlobalCardStorage. It is cleared when the bus
 * reports that card removed. Each edit method first passes GuardActive or GuardEditable, then
 * mutates the card and calls NotifyCardStateChanged so listeners get CardStateChanged and, unless
 * suppressed, PreviewRefreshRequested. RequestRender makes sure GlobalCardStorage can resolve the
 * active card before raising a render request on the bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.Services.Ranking.Docking;

/// <summary>
/// RankingDockContext guard for active card must treat null as "no active card".
/// Rationale: guards must not attempt any ranking mutations without an active card.
/// </summary>
public sealed class RankingDockContext : IRankingDockContext
{
    /// <summary>
    /// Reentry counter for AttachCard: 0 when idle and 1 while a call runs; any higher value is
    /// undone at once by the call that caused it.
    /// </summary>
    private int _attachCardReentry = 0;

    private static readonly ILogger Log = Serilog.Log.ForContext<RankingDockContext>();

    /// <summary>
    /// Exposes the process-singleton context for Ranking Dock wiring.
    /// Rationale: MainContentRegistry and sidebar control must share the same context instance.
    /// </summary>
    public static RankingDockContext Instance { get; } = new RankingDockContext();

    /// <summary>
    /// Private, so Instance is the only object and the two static bus subscriptions are made once
    /// per process.
    /// </summary>
    private RankingDockContext()
    {
        EngineEventBus.StageFocusChanged += OnStageFocusChanged;
        EngineEventBus.CardRemoved += OnCardRemoved;
    }

    /// <summary>
    /// Assigned together with ActiveCard on every path here; both are null until a ranking card is
    /// attached or focused, and again after that card is removed.
    /// </summary>
    public Guid? ActiveCardId { get; private set; }
    public ObdemexCardData? ActiveCard { get; private set; }

    /// <summary>
    /// Whenever several of these events are raised together, they fire in this declared order,
    /// synchronously on the calling thread.
    /// </summary>
    public event EventHandler? ActiveCardChanged;
    public event EventHandler? CardStateChanged;

    /// <summary>
    /// Asks the Ranking Dock to refresh live preview after a UI mutation.
    /// Rationale: title rendering and cover cards read RankingHeader directly from the shared card,
    /// so the viewer surface must be invalidated even when no dedicated render event is raised.
    /// </summary>
    public event EventHandler? PreviewRefreshRequested;

    /// <summary>
    /// Makes a ranking card active, registers it in GlobalCardStorage, ensures its header and
    /// raises all three events. Null, non-ranking and already-active cards only produce a log entry
    /// and no event.
    /// </summary>
    public void AttachCard(ObdemexCardData? card)
    {
        // Increment returns 1 only for the outermost call. A nested call (for example an
        // ActiveCardChanged handler attaching again) or a concurrent one undoes its own increment
        // and returns without attaching.
        if (Interlocked.Increment(ref _attachCardReentry) != 1)
        {
            Interlocked.Decrement(ref _attachCardReentry);
            return;
        }
        // Every return inside this block still runs the finally below, which releases the counter.
        try
        {
            if (card == null)
            {
                Log.Warning("[RANKING_DOCK_CTX_ATTACH] Ignored – card is null.");
                return;
            }

            // Kind is checked before anything changes, so a non-ranking card leaves the current
            // active card as it was.
            if (card.Kind != ObdemexCardKind.Ranking)
            {
                Log.Debug(
                    "[RANKING_DOCK_CTX_ATTACH] Ignored – not a ranking card. CardId={CardId} Kind={Kind}",
                    card.Id,
                    card.Kind);
                return;
            }

            // Identity decides, not Id: a different object carrying the same Id replaces the
            // active card and raises all events.
            if (ReferenceEquals(ActiveCard, card))
            {
                Log.Debug("[RANKING_DOCK_CTX_ATTACH] NoChange – card already active. CardId={CardId}", card.Id);
                return;
            }

            var prev = ActiveCardId;
            ActiveCard = card;
            ActiveCardId = card.Id;

            // Ensure the card is registered in GlobalCardStorage
            // Why: Start Render resolves cards via GlobalCardStorage; overlays pushed directly
            // via AttachCard() must not fail due to missing storage registration.
            try
            {
                // Runs after the active fields change; if it throws, only an error is logged and
                // attaching continues, so the card can be active yet absent from storage until
                // RequestRender registers it.
                GlobalCardStorage.Register(card);
                Log.Debug("[RANKING_DOCK_CTX_ATTACH] Ensured GlobalCardStorage registration. CardId={CardId}", card.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RANKING_DOCK_CTX_ATTACH_FAIL] Failed to register card in GlobalCardStorage. CardId={CardId}", card.Id);
            }

            // Must follow the ActiveCard assignment, because EnsureRankingHeader works on the
            // active card and would otherwise touch the previous one or refuse.
            if (!EnsureRankingHeader())
            {
                Log.Warning("[RANKING_DOCK_CTX_ATTACH] RankingHeader missing and could not be initialized. CardId={CardId}", card.Id);
            }

            Log.Information(
                "[RANKING_DOCK_CTX_ATTACH] Active card changed PrevCardId={PrevCardId} NewCardId={CardId}",
                prev,
                card.Id);

            // Handlers run inside the reentry guard, so any AttachCard they call is dropped; if
            // one throws, the outer catch logs it and the later events in this sequence are not
            // raised.
            ActiveCardChanged?.Invoke(this, EventArgs.Empty);
            CardStateChanged?.Invoke(this, EventArgs.Empty);
            PreviewRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_DOCK_CTX_ATTACH_FAIL] Unexpected error while attaching card. CardId={CardId}",
                card!.Id);
        }
        finally
        {
            // Paired with the increment on every path, including ignored and failing ones, so the
            // next call can enter.
            Interlocked.Decrement(ref _attachCardReentry);
        }
    }

    /// <summary>
    /// Bus handler that looks the focused Id up in GlobalCardStorage and makes it active if it is a
    /// ranking card. Unlike AttachCard it has no reentry or same-card check, so refocusing the
    /// current card raises all three events again, and it registers nothing.
    /// </summary>
    private void OnStageFocusChanged(Guid cardId)
    {
        try
        {
            var card = GlobalCardStorage.Get(cardId);
            // A focused Id missing from storage leaves the current active card in place.
            if (card == null)
            {
                Log.Warning(
                    "[RANKING_DOCK_CTX_FOCUS] Card not found. CardId={CardId}",
                    cardId);
                return;
            }

            // Focusing a non-ranking card also keeps the previous ranking card active instead of
            // clearing it.
            if (card.Kind != ObdemexCardKind.Ranking)
            {
                Log.Debug(
                    "[RANKING_DOCK_CTX_FOCUS] Ignored non-ranking card. CardId={CardId} Kind={Kind}",
                    cardId,
                    card.Kind);
                return;
            }

            ActiveCardId = card.Id;
            ActiveCard = card;
            // Result ignored; with ActiveCard just set, this only creates a missing header.
            EnsureRankingHeader();

            Log.Information(
                "[RANKING_DOCK_CTX_FOCUS] Active ranking card set. CardId={CardId}",
                ActiveCardId);

            ActiveCardChanged?.Invoke(this, EventArgs.Empty);
            CardStateChanged?.Invoke(this, EventArgs.Empty);
            PreviewRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Exceptions from the lookup or from event handlers stop here and do not propagate
            // back into the bus dispatch.
            Log.Error(
                ex,
                "[RANKING_DOCK_CTX_FOCUS_FAIL] Fix: verify GlobalCardStorage and StageFocusChanged dispatch.");
        }
    }

    /// <summary>
    /// Clears the active card only when the removed Id matches it; removing any other card raises
    /// nothing.
    /// </summary>
    private void OnCardRemoved(Guid cardId)
    {
        try
        {
            if (ActiveCardId == cardId)
            {
                ActiveCardId = null;
                ActiveCard = null;

                Log.Information(
                    "[RANKING_DOCK_CTX_CLEAR] Active card removed. CardId={CardId}",
                    cardId);

                ActiveCardChanged?.Invoke(this, EventArgs.Empty);
                CardStateChanged?.Invoke(this, EventArgs.Empty);
                PreviewRefreshRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_DOCK_CTX_CLEAR_FAIL] Fix: ensure CardRemoved handlers are safe.");
        }
    }

    /* =========================
       NOTIFY HELPERS
       ========================= */
    private void NotifyCardStateChanged(string reason, bool requestPreviewRefresh = true)
    {
        // Shared tail of every mutator: raises CardStateChanged and, unless requestPreviewRefresh
        // is false, PreviewRefreshRequested; the reason only reaches the debug log. A throwing
        // CardStateChanged handler is logged here and also prevents the preview event.
        try
        {
            if (!GuardActive())
            {
                return;
            }

            Log.Debug("[RANKING_CTX_STATE_CHANGED] Reason={Reason} CardId={CardId}", reason, ActiveCard!.Id);
            CardStateChanged?.Invoke(this, EventArgs.Empty);
            if (requestPreviewRefresh)
            {
                PreviewRefreshRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[RANKING_CTX_STATE_CHANGED_FAIL] Fix: ensure state changed listeners are safe.");
        }
    }

    /// <summary>
    /// Returns false only when no card is active; otherwise it creates a missing RankingHeader on
    /// the active card and returns true, so callers may then dereference RankingHeader.
    /// </summary>
    private bool EnsureRankingHeader()
    {
        if (!GuardActive())
            return false;

        if (ActiveCard!.RankingHeader == null)
        {
            ActiveCard.RankingHeader = new RankingHeader();
            Log.Debug(
                "[RANKING_CTX_INIT] RankingHeader created lazily. CardId={CardId}",
                ActiveCard.Id);
        }

        return true;
    }

    /* =========================
       TITLE
       ========================= */
    public void SetTitleText(string text)
    {
        // Like every mutator below except SetIsEditable, this needs an active card with IsEditable
        // true; otherwise it only logs.
        if (!GuardEditable())
        {
            Log.Debug(
                "[RANKING_TITLE_SET] Skipped – GuardEditable=false CardId={CardId}",
                ActiveCard?.Id);
            return;
        }

        if (!EnsureRankingHeader())
        {
            Log.Warning(
                "[RANKING_TITLE_SET] Aborted – RankingHeader missing CardId={CardId}",
                ActiveCard?.Id);
            return;
        }

        var header = ActiveCard!.RankingHeader;

        // Normalize newlines for deterministic caching/rendering parity
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n");

        // Skip no-op writes
        var oldText = header.Line1Text ?? string.Empty;
        // Ordinal comparison after folding only CRLF to LF: "A\r\nB" is stored as "A\nB" (length
        // 3) and equals an existing "A\nB", so nothing fires; a lone CR is kept. A null stored
        // title counts as empty, so setting empty over null is a no-op.
        if (string.Equals(oldText, normalized, StringComparison.Ordinal))
        {
            Log.Debug(
                "[RANKING_TITLE_SET] NoChange – text identical Len={Len} InlineStyling={Inline} CardId={CardId}",
                normalized.Length,
                header.HasInlineTitleStyling,
                ActiveCard.Id);
            return;
        }

        var oldLen = oldText.Length;
        var newLen = normalized.Length;
        var inline = header.HasInlineTitleStyling;

        header.Line1Text = normalized;

        Log.Information(
            "[RANKING_TITLE_SET] Updated OldLen={OldLen} NewLen={NewLen} InlineStyling={Inline} CardId={CardId}",
            oldLen,
            newLen,
            inline,
            ActiveCard.Id);

        NotifyCardStateChanged("title.text");
    }

    /// <summary>
    /// Rejects NaN and infinities, then only logs the size rounded to two places; nothing is
    /// written to the card and no event is raised.
    /// </summary>
    public void SetTitleFontSize(double size)
    {
        if (!GuardEditable())
        {
            Log.Debug(
                "[RANKING_TITLE_SIZE_SET] Skipped – GuardEditable=false CardId={CardId}",
                ActiveCard?.Id);
            return;
        }

        if (double.IsNaN(size) || double.IsInfinity(size))
        {
            Log.Warning("[RANKING_TITLE_SIZE_SET] Ignored – invalid size Value={Value} CardId={CardId}", size, ActiveCard?.Id);
            return;
        }

        // PNG title is rendered as a single freeform layer in Ranking mode.
        // Trigger re-render only (no title line coupling).
        Log.Information(
            "[RANKING_TITLE_SIZE_SET] Trigger PNG re-render Size={Size} CardId={CardId}",
            System.Math.Round(size, 2),
            ActiveCard?.Id);
    }

    /// <summary>
    /// Stores a '#'-prefixed string of length 7 or 9, substituting #FFFFFF for blank input or any
    /// other length.
    /// </summary>
    public void SetTitleColor(string hexColor)
    {
        if (!GuardEditable())
        {
            Log.Debug(
                "[RANKING_TITLE_COLOR_SET] Skipped – GuardEditable=false CardId={CardId}",
                ActiveCard?.Id);
            return;
        }

        if (!EnsureRankingHeader())
        {
            Log.Warning(
                "[RANKING_TITLE_COLOR_SET] Aborted – RankingHeader missing CardId={CardId}",
                ActiveCard?.Id);
            return;
        }

        var header = ActiveCard!.RankingHeader;

        // Examples: " ff0000 " becomes "#ff0000" and is stored; "fff" becomes "#fff" (length 4)
        // and falls back to "#FFFFFF".
        var normalized = (hexColor ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "#FFFFFF";
        }

        // Allow optional alpha at UI layer; store as-is but ensure it begins with '#'
        if (normalized.Length > 0 && normalized[0] != '#')
        {
            normalized = "#" + normalized;
        }

        // Defensive: if length is not 7 or 9, fall back to the default and log a warning (don’t block UI)
        if (normalized.Length != 7 && normalized.Length != 9)
        {
            Log.Warning(
                "[RANKING_TITLE_COLOR_SET] Invalid hex length. Input={Input} UsingDefault=#FFFFFF CardId={CardId}",
                normalized,
                ActiveCard.Id);
            normalized = "#FFFFFF";
        }

        var old = header.TitleColorHex ?? string.Empty;
        // Case-insensitive, so writing "#ffffff" over a stored "#FFFFFF" is a no-op and the stored
        // casing stays.
        if (string.Equals(old, normalized, StringComparison.OrdinalIgnoreCase))
        {
            Log.Debug(
                "[RANKING_TITLE_COLOR_SET] NoChange – Color already set. Color={Color} CardId={CardId}",
                normalized,
                ActiveCard.Id);
            return;
        }

        header.TitleColorHex = normalized;

        Log.Information(
            "[RANKING_TITLE_COLOR_SET] Updated Color={Color} CardId={CardId}",
            normalized,
            ActiveCard.Id);

        NotifyCardStateChanged("title.color");
    }

    /* =========================
       SLOTS
       ========================= */
    public void AddSlot()
    {
        if (!GuardEditable())
            return;

        // A null slot list is created on demand, so the first slot starts at rank 1.
        if (ActiveCard!.RankingSlots == null)
            ActiveCard.RankingSlots = new List<RankingSlot>();

        // Determine next rank number
        var nextRank = 1;
        // nextRank ends one above the highest existing rank, ignoring null entries: ranks 1, 2, 5
        // give 6.
        foreach (var s in ActiveCard.RankingSlots)
        {
            if (s != null && s.RankNumber >= nextRank)
                nextRank = s.RankNumber + 1;
        }

        var slot = new RankingSlot
        {
            RankNumber = nextRank,
            SlotId = Guid.NewGuid(),
            State = RankingSlot.RankingSlotState.Empty
        };

        slot.AttachToCard(ActiveCard.Id);

        ActiveCard.RankingSlots.Add(slot);
        // Reindexing then closes gaps across all slots, so in that example the new slot ends as
        // rank 4 and the others as 1, 2, 3. The log below still prints nextRank from before
        // reindexing.
        ReindexSlots();

        Log.Information(
            "[RANKING_SLOT_ADD] Card={CardId} NewRank={Rank} TotalSlots={Count}",
            ActiveCard.Id,
            nextRank,
            ActiveCard.RankingSlots.Count);

        NotifyCardStateChanged("slots.add");
    }

    public void RemoveSlot(Guid slotId)
    {
        if (!GuardEditable())
            return;

        if (ActiveCard!.RankingSlots == null)
            return;

        var before = ActiveCard.RankingSlots.Count;
        // Removes every entry with that SlotId, so duplicates all go; an unknown Id is logged and
        // raises nothing.
        var removed = ActiveCard.RankingSlots.RemoveAll(s => s != null && s.SlotId == slotId);
        if (removed == 0)
        {
            Log.Warning(
                "[RANKING_SLOT_REMOVE_NOOP] Card={CardId} SlotId={SlotId}",
                ActiveCard.Id,
                slotId);
            return;
        }

        // Renumbers the survivors from 1: ranks 1, 2, 3 minus rank 2 become 1, 2.
        ReindexSlots();

        Log.Information(
            "[RANKING_SLOT_REMOVE] Card={CardId} SlotId={SlotId} Before={Before} After={After}",
            ActiveCard.Id,
            slotId,
            before,
            ActiveCard.RankingSlots.Count);

        NotifyCardStateChanged("slots.remove");
    }

    public void MoveSlot(Guid slotId, int newRank)
    {
        if (!GuardEditable())
            return;

        // Unlike the other slot methods, this one throws on a missing list, a rank below 1 or an
        // unknown SlotId; a non-editable card still returns silently.
        if (ActiveCard!.RankingSlots == null)
            throw new InvalidOperationException("[RANKING_CTX_SLOTS_NULL] RankingSlots is null.");

        if (newRank < 1)
            throw new ArgumentOutOfRangeException(nameof(newRank), "[RANKING_CTX_RANK_INVALID] newRank must be >= 1.");

        var slot = ActiveCard.RankingSlots.Find(s => s != null && s.SlotId == slotId);
        if (slot == null)
            throw new InvalidOperationException($"[RANKING_CTX_SLOT_NOT_FOUND] SlotId={slotId}");

        var oldRank = slot.RankNumber;
        if (oldRank == newRank)
            return;

        // Shifts the slots between the two ranks by one to make room. Moving rank 2 to 4 turns
        // ranks 3 and 4 into 2 and 3; moving rank 4 to 2 turns 2 and 3 into 3 and 4. newRank is
        // not capped: with three slots, moving rank 1 to 10 gives ranks 1, 2 and 10, and no
        // reindex follows.
        foreach (var s in ActiveCard.RankingSlots)
        {
            if (s == null || s.SlotId == slotId)
                continue;

            if (newRank > oldRank)
            {
                if (s.RankNumber > oldRank && s.RankNumber <= newRank)
                    s.RankNumber--;
            }
            else
            {
                if (s.RankNumber >= newRank && s.RankNumber < oldRank)
                    s.RankNumber++;
            }
        }

        slot.RankNumber = newRank;
        // Reorders the list itself by rank, then SlotId, with nulls last; ReindexSlots only
        // renumbers and never changes list order.
        ActiveCard.RankingSlots.Sort((a, b) =>
        {
            if (a == null && b == null) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            var cmp = a.RankNumber.CompareTo(b.RankNumber);
            return cmp != 0 ? cmp : a.SlotId.CompareTo(b.SlotId);
        });

        Log.Information(
            "[RANKING_SLOT_MOVE] Card={CardId} SlotId={SlotId} OldRank={OldRank} NewRank={NewRank}",
            ActiveCard.Id,
            slotId,
            oldRank,
            newRank);

        NotifyCardStateChanged("slots.move");
    }

    /// <summary>
    /// Renumbers non-null slots 1..n, ordered by current rank and then SlotId, working on a sorted
    /// copy. Callers have already passed GuardEditable, so ActiveCard is set.
    /// </summary>
    private void ReindexSlots()
    {
        if (ActiveCard!.RankingSlots == null)
            return;

        var ordered = ActiveCard.RankingSlots
            .Where(s => s != null)
            .OrderBy(s => s.RankNumber)
            .ThenBy(s => s.SlotId)
            .ToList();

        var rank = 1;
        foreach (var s in ordered)
        {
            s.RankNumber = rank++;
        }
    }

    /* =========================
       PREVIEW
       ========================= */

    public void PlayPreview()
    {
        // With an active card this only logs a warning; it changes no state and raises no event.
        if (!GuardActive())
            return;

        Log.Warning(
            "[RANKING_PREVIEW_PLAY_UNSUPPORTED] No preview event exists in EngineEventBus yet. Card={CardId}",
            ActiveCardId);
    }

    /// <summary>
    /// Same as PlayPreview: a warning log only.
    /// </summary>
    public void PausePreview()
    {
        if (!GuardActive())
            return;

        Log.Warning(
            "[RANKING_PREVIEW_PAUSE_UNSUPPORTED] No preview event exists in EngineEventBus yet. Card={CardId}",
            ActiveCardId);
    }

    /* =========================
       MISC CAPABILITIES
       ========================= */

    public void RequestRender()
    {
        // Raises RenderRequested for the active card after making sure GlobalCardStorage can
        // resolve it. Returns without raising if preparation throws or the active card no longer
        // matches.
        if (!GuardActive())
            return;

        Guid cardId;

        // A failure here is logged and does not stop the request.
        try
        {
            // Ensure RenderEngine connector exists before publishing RenderRequested
            // This is defensive only: no RenderEngine API invocation.
            _ = AppRenderEngineConnector.Instance;

            Log.Debug(
                "[RANKING_RENDER_CONNECTOR_READY] AppRenderEngineConnector ensured before RenderRequested. Card={CardId}",
                ActiveCardId);
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_RENDER_CONNECTOR_INIT_FAIL] Dock requested render but connector init failed. Fix: check AppRenderEngineConnector ctor + RenderEngineBootstrap.");
        }

        // Execute
        // GuardActive only checks ActiveCard, so this relies on ActiveCardId being set together
        // with it, which every assignment here does.
        cardId = ActiveCardId!.Value;

        // ========================================================
        // START RENDER CARD RESOLUTION HARDENING (CRITICAL)
        // Problem:
        //   EngineEventBus.RaiseRenderRequested(cardId) is consumed by
        //   AppRenderEngineConnector, which resolves the card via
        //   GlobalCardStorage.Get(cardId).
        //   If this card exists ONLY in the Ranking Dock (ActiveCard)
        //   and not in GlobalCardStorage, render cannot be applied.
        //
        // Fixability:
        //   - If ActiveCard is non-null AND ActiveCard.Id == cardId,
        //     we can safely register the dock card into GlobalCardStorage.
        //   - This does NOT modify RenderEngine logic; it only ensures
        //     valid canonical resolution by shared storage.
        //
        // Safety:
        //   - No throw (render path must remain non-fatal).
        //   - No-op when already registered.
        // ========================================================
        try
        {
            // Detect whether card exists in canonical storage
            if (GlobalCardStorage.Get(cardId) == null)
            {
                // Only attempt registration when dock context still matches
                if (ActiveCard != null && ActiveCard.Id == cardId)
                {
                    // Only reached when storage has no entry for this Id; an existing entry, even
                    // a different object with the same Id, is left as it is.
                    GlobalCardStorage.Register(ActiveCard);

                    Log.Information(
                        "[RANKING_RENDER_PREP] Registered ActiveCard into GlobalCardStorage before render. CardId={CardId}",
                        cardId);
                }
                else
                {
                    // Context drift: UI selection changed or dock cleared mid-request
                    Log.Warning(
                        "[RANKING_RENDER_PREP_IGNORED] ActiveCard missing or mismatched. CardId={CardId} ActiveCardId={ActiveCardId}",
                        cardId,
                        ActiveCard?.Id);

                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: log and skip the render request when preparation fails
            Log.Error(
                ex,
                "[RANKING_RENDER_PREP_FAIL] Failed to ensure GlobalCardStorage registration. CardId={CardId}",
                cardId);
            return;
        }

        // Reached only when the card was already in storage or has just been registered.
        EngineEventBus.RaiseRenderRequested(cardId);

        Log.Information(
            "[RANKING_RENDER_REQUEST] Card={CardId}",
            cardId);
    }

    public void SetHasRankingOverlay(bool value)
    {
        if (!GuardEditable())
            return;

        // Equal values return before the try, so re-setting the current value raises no event.
        if (ActiveCard!.HasRankingOverlay == value)
            return;

        try
        {
            ActiveCard.HasRankingOverlay = value;

            Log.Information(
                "[RANKING_CAP_SET] HasRankingOverlay={Value} CardId={CardId}",
                value,
                ActiveCard.Id);

            NotifyCardStateChanged("cap.hasRankingOverlay");
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_CAP_SET_FAIL] HasRankingOverlay update failed. Operation ignored.");
        }
    }

    public void SetHasTitle(bool value)
    {
        if (!GuardEditable())
            return;

        // Same no-op rule and notification path as SetHasRankingOverlay, with reason
        // title.hasTitle.
        if (ActiveCard!.HasTitle == value)
            return;

        try
        {
            ActiveCard.HasTitle = value;

            Log.Information(
                "[RANKING_TITLE_VIS_SET] HasTitle={Value} CardId={CardId}",
                value,
                ActiveCard.Id);

            NotifyCardStateChanged("title.hasTitle");
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_TITLE_VIS_SET_FAIL] HasTitle update failed. Operation ignored.");
        }
    }

    /// <summary>
    /// Uses GuardActive rather than GuardEditable, so a card with IsEditable false can still be set
    /// back to true. There is no equality check, so every call raises CardStateChanged, while
    /// PreviewRefreshRequested is suppressed.
    /// </summary>
    public void SetIsEditable(bool value)
    {
        if (!GuardActive())
            return;

        try
        {
            ActiveCard!.IsEditable = value;

            Log.Information(
                "[RANKING_CAP_SET] IsEditable={Value} CardId={CardId}",
                value,
                ActiveCard.Id);

            NotifyCardStateChanged("cap.isEditable", requestPreviewRefresh: false);
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "[RANKING_CAP_SET_FAIL] IsEditable update failed. Operation ignored.");
        }
    }

    /// <summary>
    /// Checks only ActiveCard; after a true result callers use ActiveCard! without further null
    /// checks.
    /// </summary>
    private bool GuardActive()
    {
        if (ActiveCard == null)
        {
            Log.Debug("[RANKING_CTX_GUARD] No active card – operation ignored.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs GuardActive first, so false covers both no active card and IsEditable false, each
    /// logged at debug level.
    /// </summary>
    private bool GuardEditable()
    {
        if (!GuardActive())
            return false;

        if (!ActiveCard!.IsEditable)
        {
            Log.Debug(
                "[RANKING_CTX_GUARD] Card not editable – operation ignored. CardId={CardId}",
                ActiveCard.Id);
            return false;
        }

        return true;
    }
}
