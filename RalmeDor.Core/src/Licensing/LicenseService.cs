/*
 * Decides, for each request, whether the app may run a feature or touch a card, using one of three
 * sources checked in order: a verified license token, a per-machine local trial record, or
 * neither. Every public check first calls EvaluateStatus, which refreshes CurrentStatus and
 * RemainingTime from the clock, so callers never act on stale state. The trial record is loaded or
 * created once and then cached. It also stores the single card bound during grace, whichever
 * source put the app into grace. Initialize should run first; before it, no stored token has been
 * loaded and checks rely on the trial alone.
 */
using Serilog;

namespace RalmeDor.Core.Licensing;

/// <summary>
/// The local trial anchor saved through the store. EnsureLocalTrialState sets every field itself
/// when it builds a fresh record, so the defaults here are not what a new trial uses.
/// </summary>
public sealed class LicenseLocalTrialState
{
    public int Version { get; set; } = 1;
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Empty means no machine is bound yet. EnsureLocalTrialState fills it, and
    /// EvaluateLocalTrialStatus treats a non-empty mismatch as an expired trial.
    /// </summary>
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; } = DateTime.UnixEpoch;
    public DateTime EndsAtUtc { get; set; } = DateTime.UnixEpoch;
    public DateTime GraceEndsAtUtc { get; set; } = DateTime.UnixEpoch;
    /// <summary>
    /// The card that the grace window is locked to. It stays null until the first card passes a
    /// grace check, and no code in this class resets it afterwards.
    /// </summary>
    public Guid? GraceCardId { get; set; }
    public string? GraceAreaTag { get; set; }
}

/// <summary>
/// Central licensing facade.
///
/// Commercial control model:
/// - First launch creates a fixed local 24h trial anchor.
/// - Future starts continue the same local trial anchor.
/// - After trial ends, a fixed 5m grace window follows.
/// - The grace remaining time binds to only one card id, then expires.
/// - A valid license token replaces the local anchor and can create new cards until expiry.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// The only instance, because the constructor is private.
    /// </summary>
    public static LicenseService Instance { get; } = new();

    private readonly LicenseStore _store;
    private readonly LicenseVerifier _verifier;

    private static readonly TimeSpan LocalTrialDuration = TimeSpan.FromHours(24);
    private static readonly TimeSpan DefaultGraceDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Features granted on the local trial, and in a grace window reached without a token.
    /// Token-backed Active or Grace uses the token's own flags instead.
    /// </summary>
    private static readonly LicenseFeatures LocalTrialFeatures = LicenseFeatures.Render | LicenseFeatures.Export | LicenseFeatures.Tts | LicenseFeatures.SceneDirector | LicenseFeatures.BaseMotionBuilder | LicenseFeatures.RankingBatch | LicenseFeatures.RenderCard | LicenseFeatures.Upload | LicenseFeatures.YouTubeUpload | LicenseFeatures.PostTiming;
    /// <summary>
    /// How far the clock may appear to move backwards before the status becomes
    /// ClockTamperSuspected. For example, last seen at 10:00 with now at 09:57 trips it, but 09:59
    /// does not.
    /// </summary>
    private static readonly TimeSpan ClockBackTolerance = TimeSpan.FromMinutes(2);
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "Licensing.Service");

    /// <summary>
    /// _rawToken is the trimmed text last loaded or applied. _token is its verified form, which
    /// EvaluateStatus fills lazily while it is null.
    /// </summary>
    private string? _rawToken;
    private LicenseToken? _token;
    /// <summary>
    /// Cached after the first EnsureLocalTrialState call and never reloaded from the store
    /// afterwards.
    /// </summary>
    private LicenseLocalTrialState? _localTrial;

    /// <summary>
    /// Both are recomputed by EvaluateStatus. A null RemainingTime means either a lifetime token or
    /// a status with no meaningful time (clock, storage or invalid token). Expired uses zero
    /// instead.
    /// </summary>
    public LicenseStatus CurrentStatus { get; private set; }
    public TimeSpan? RemainingTime { get; private set; }

    private LicenseService()
    {
        _store = new LicenseStore();
        _verifier = new LicenseVerifier();
    }

    /// <summary>
    /// Loads the trial anchor and any saved token, then evaluates status and stamps the last-seen
    /// time. Any failure leaves the status at StorageError instead of throwing.
    /// </summary>
    public void Initialize()
    {
        try
        {
            _store.EnsureDir();
            // Runs before the token is loaded, so the trial anchor exists from first launch even
            // when a token is present.
            EnsureLocalTrialState(GetNowUtc());

            // Only the raw text is kept here. Verification happens later inside EvaluateStatus,
            // because _token is still null at this point.
            if (_store.TryLoadToken(out var token) && !string.IsNullOrWhiteSpace(token))
                _rawToken = token.Trim();
            else
                _rawToken = null;

            EvaluateStatus(GetNowUtc());
            // Stamping after evaluation means a backward clock jump is compared against the
            // previous run's stamp, not this one.
            TryPersistLastSeenUtc(GetNowUtc());

            Log.Information("[LIC_INIT] TokenPresent={Present} LocalTrialPresent={TrialPresent} Status={Status} Remaining={Remaining}",
                !string.IsNullOrWhiteSpace(_rawToken), _localTrial != null, CurrentStatus, RemainingTime?.ToString() ?? "(n/a)");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_INIT_FAIL]");
            CurrentStatus = LicenseStatus.StorageError;
            RemainingTime = null;
        }
    }

    /// <summary>
    /// Verifies, saves, then adopts a token, and returns true only when the resulting status is
    /// Active or Grace. A verified token whose validFromUtc is still ahead is saved but yields
    /// InvalidToken and false. A token already past its grace falls back to the local trial, giving
    /// Trial and false.
    /// </summary>
    public bool ApplyToken(string tokenString, out string userMessage)
    {
        userMessage = "Unknown";
        try
        {
            var normalized = (tokenString ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                userMessage = "Token is empty.";
                return false;
            }

            // A failed verification also drops any token adopted earlier in memory. This method
            // does not touch the stored copy in that case.
            if (!_verifier.TryVerify(normalized, out var verified, out var reason))
            {
                CurrentStatus = LicenseStatus.InvalidToken;
                RemainingTime = null;
                _token = null;
                _rawToken = null;
                userMessage = "Invalid token: " + reason;
                Log.Warning("[LIC_APPLY_INVALID] Reason={Reason}", reason);
                return false;
            }

            // Saving before adopting keeps memory and storage in step. If the write fails, the
            // token is dropped rather than used for this session only.
            if (!_store.TrySaveToken(normalized))
            {
                CurrentStatus = LicenseStatus.StorageError;
                RemainingTime = null;
                _token = null;
                _rawToken = null;
                userMessage = "Failed to save token to device storage.";
                return false;
            }

            _rawToken = normalized;
            _token = verified;
            // Because _token is set directly, EvaluateStatus skips its lazy re-verification of the
            // raw text.
            EvaluateStatus(GetNowUtc());
            TryPersistLastSeenUtc(GetNowUtc());

            userMessage = BuildStatusLine();
            Log.Information("[LIC_APPLY_OK] Status={Status} Remaining={Remaining}", CurrentStatus, RemainingTime);
            return CurrentStatus == LicenseStatus.Active || CurrentStatus == LicenseStatus.Grace;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_APPLY_FAIL]");
            CurrentStatus = LicenseStatus.StorageError;
            RemainingTime = null;
            _token = null;
            _rawToken = null;
            userMessage = "Failed to apply token due to an internal error.";
            return false;
        }
    }

    public void ClearLocalLicense()
    {
        // Storage errors are swallowed, so the in-memory token is dropped regardless of whether
        // the store was cleared.
        try { _store.Clear(); } catch { }
        _rawToken = null;
        _token = null;

        // Keep the existing local trial anchor; clearing the token does not start a fresh trial.
        EnsureLocalTrialState(GetNowUtc());
        // With no token, status now comes from the local trial or ends as Expired.
        EvaluateStatus(GetNowUtc());
        TryPersistLastSeenUtc(GetNowUtc());
        Log.Information("[LIC_CLEAR] Cleared local license token. Local trial anchor remains intact.");
    }


    /// <summary>New card creation gate. Creating a new card during grace is intentionally blocked.</summary>
    public bool CanCreateNewCard(out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());

            // Only Active and Trial pass. Grace and every other status block, so grace time cannot
            // start a new card.
            if (CurrentStatus == LicenseStatus.Active || CurrentStatus == LicenseStatus.Trial)
            {
                blockReason = string.Empty;
                return true;
            }

            blockReason = BuildCardLockReason("Creating new cards is locked");
            Log.Warning("[LIC_BLOCK_CREATE_CARD] Status={Status}", CurrentStatus);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_CREATE_CARD_CHECK_FAIL]");
            blockReason = "License check failed. Creating new cards is locked.";
            return false;
        }
    }

    public bool CanEditCard(Guid cardId, out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            if (CurrentStatus == LicenseStatus.Active || CurrentStatus == LicenseStatus.Trial)
            {
                blockReason = string.Empty;
                return true;
            }

            // In grace, the first non-empty card to ask becomes the bound card (see
            // TryBindAndAllowGraceCard).
            if (CurrentStatus == LicenseStatus.Grace)
                return TryBindAndAllowGraceCard(cardId, "Edit", out blockReason);

            blockReason = BuildCardLockReason("Editing cards is locked");
            Log.Warning("[LIC_BLOCK_EDIT_CARD] Card={CardId} Status={Status}", cardId, CurrentStatus);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_EDIT_CARD_CHECK_FAIL] Card={CardId}", cardId);
            blockReason = "License check failed. Editing is locked.";
            return false;
        }
    }

    /// <summary>
    /// Hook / Deep Hook is a premium AI creation feature. During grace the user may
    /// finish and save the currently active card, but may not start this new workflow.
    /// </summary>
    public bool CanUseHookEngine(Guid cardId, out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            // cardId is used only for logging here. Unlike editing, Grace never passes this check.
            if (CurrentStatus == LicenseStatus.Active || CurrentStatus == LicenseStatus.Trial)
            {
                blockReason = string.Empty;
                return true;
            }

            blockReason = "Hook Engine requires an active trial or license. Grace period only lets you save, finish the current card, render, TTS, Scene Director, or publish existing output.";
            Log.Warning("[LIC_BLOCK_HOOK_ENGINE] Card={CardId} Status={Status}", cardId, CurrentStatus);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_HOOK_ENGINE_CHECK_FAIL] Card={CardId}", cardId);
            blockReason = "License check failed. Hook Engine is locked.";
            return false;
        }
    }

    /// <summary>
    /// Batch actions are not included in the grace flow. During grace, single card
    /// actions may be allowed, but batch rendering requires an active trial or token.
    /// </summary>
    public bool IsBatchFeatureAllowed(LicenseFeatures feature, string routeTag, out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            // Grace is refused before the plan check, so even features included in the plan cannot
            // run as a batch during grace.
            if (CurrentStatus == LicenseStatus.Grace)
            {
                blockReason = "Trial expired. Grace period is only for finishing the active card, not batch rendering.";
                Log.Warning("[LIC_BLOCK_BATCH_GRACE] Feature={Feature} Route={Route}", feature, routeTag);
                return false;
            }
            // IsFeatureAllowed evaluates status again before it checks the plan flags.
            return IsFeatureAllowed(feature, out blockReason);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_BATCH_CHECK_FAIL] Feature={Feature} Route={Route}", feature, routeTag);
            blockReason = "License check failed. Batch action is locked.";
            return false;
        }
    }

    /// <summary>
    /// Card-aware target: during grace, only the bound single active card may pass.
    /// The useful part is finishing the current card, not starting and rendering a long queue.
    /// </summary>
    public bool IsCardFeatureAllowed(LicenseFeatures feature, Guid cardId, string routeTag, out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            // The plan and status gate comes first, so a clock or expiry block wins over any
            // grace-card binding.
            if (!IsFeatureIncludedForCurrentStatus(feature, out blockReason))
            {
                Log.Warning("[LIC_BLOCK_CARD_FEATURE] Feature={Feature} Route={Route} Card={CardId} Reason={Reason}", feature, routeTag, cardId, blockReason);
                return false;
            }

            if (CurrentStatus == LicenseStatus.Active || CurrentStatus == LicenseStatus.Trial)
            {
                blockReason = string.Empty;
                return true;
            }

            // Passing here binds this card when none is bound yet, storing routeTag as the area
            // tag.
            if (CurrentStatus == LicenseStatus.Grace)
                return TryBindAndAllowGraceCard(cardId, routeTag, out blockReason);

            blockReason = BuildFeatureLockReason(feature);
            Log.Warning("[LIC_BLOCK_CARD_FEATURE_STATUS] Feature={Feature} Route={Route} Card={CardId} Status={Status}", feature, routeTag, cardId, CurrentStatus);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_CARD_FEATURE_CHECK_FAIL] Feature={Feature} Route={Route} Card={CardId}", feature, routeTag, cardId);
            blockReason = "License check failed. This action is locked.";
            return false;
        }
    }

    public bool IsFeatureAllowed(LicenseFeatures feature, out string blockReason)
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            return IsFeatureIncludedForCurrentStatus(feature, out blockReason);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_CHECK_FAIL] Feature={Feature}", feature);
            blockReason = "License check failed due to an internal error.";
            return false;
        }
    }

    /// <summary>
    /// Reports the grace time left and whether the given card could use it, without binding
    /// anything. Returns false whenever the status is not Grace.
    /// </summary>
    public bool TryGetGraceCountdown(Guid? cardId, out TimeSpan remaining, out bool isThisCardAllowed, out string message)
    {
        remaining = TimeSpan.Zero;
        isThisCardAllowed = false;
        message = string.Empty;

        try
        {
            EvaluateStatus(GetNowUtc());
            if (CurrentStatus != LicenseStatus.Grace || RemainingTime is null)
                return false;

            remaining = RemainingTime.Value;
            var boundCardId = GetGraceCardId();
            // True when the card id is non-empty and either no card is bound yet or this is the
            // bound card. For example, with A bound, asking for A gives true and asking for B
            // gives false.
            isThisCardAllowed = cardId.HasValue && cardId.Value != Guid.Empty && (!boundCardId.HasValue || boundCardId.Value == cardId.Value);
            message = isThisCardAllowed
                ? $"Trial expired. {FormatRemaining(remaining)} left to finish/save this card. Save now: Ctrl+S."
                : $"Trial expired. {FormatRemaining(remaining)} grace left for the active card only. Save now: Ctrl+S.";
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[LIC_GRACE_COUNTDOWN_FAIL]");
            return false;
        }
    }

    public string BuildStatusLine()
    {
        try
        {
            EvaluateStatus(GetNowUtc());
            // Active with a null RemainingTime is a token without validUntilUtc, so it is shown as
            // lifetime.
            return CurrentStatus switch
            {
                LicenseStatus.Active => $"Status: Active{(RemainingTime is null ? " (lifetime)" : $" ({FormatRemaining(RemainingTime.Value)} left)")}",
                LicenseStatus.Trial => $"Status: Trial{(RemainingTime is null ? "" : $" ({FormatRemaining(RemainingTime.Value)} left)")}",
                LicenseStatus.Grace => $"Status: Grace{(RemainingTime is null ? "" : $" ({FormatRemaining(RemainingTime.Value)} left)")}",
                LicenseStatus.Expired => "Status: Expired",
                LicenseStatus.ClockTamperSuspected => "Status: Clock check required",
                LicenseStatus.InvalidToken => "Status: Invalid token",
                LicenseStatus.StorageError => "Status: Storage error",
                _ => "Status: None"
            };
        }
        catch
        {
            return "Status: Unknown";
        }
    }

    /// <summary>
    /// Order matters here: lazily verify the stored token, then check the clock, then the token
    /// windows, then the local trial, and finally fall back to Expired (or InvalidToken when the
    /// stored token failed verification). The clock check sits ahead of both sources, so it blocks
    /// even a valid lifetime token.
    /// </summary>
    private void EvaluateStatus(DateTime nowUtc)
    {
        try
        {
            EnsureLocalTrialState(nowUtc);

            var verifyFailed = false;
            // Runs only when there is raw text but no parsed token. After a failure _token stays
            // null, so the text is verified again on every later evaluation.
            if (_token is null && !string.IsNullOrWhiteSpace(_rawToken))
            {
                if (_verifier.TryVerify(_rawToken!, out var verified, out var reason))
                {
                    _token = verified;
                }
                else
                {
                    Log.Warning("[LIC_VERIFY_ONLOAD_FAIL] Reason={Reason}", reason);
                    _token = null;
                    verifyFailed = true;
                }
            }

            // This only reads the stored last-seen time; nothing in this method writes it.
            if (_store.TryLoadLastSeenUtc(out var lastSeen) && lastSeen > DateTime.MinValue && nowUtc < lastSeen - ClockBackTolerance)
            {
                CurrentStatus = LicenseStatus.ClockTamperSuspected;
                RemainingTime = null;
                return;
            }

            // A token past its grace returns false, so an unexpired local trial can still take
            // over.
            if (_token != null && EvaluateTokenStatus(nowUtc))
                return;

            if (EvaluateLocalTrialStatus(nowUtc))
                return;

            // verifyFailed reflects only this call's lazy verification, so an already parsed token
            // that has lapsed reports Expired.
            CurrentStatus = verifyFailed ? LicenseStatus.InvalidToken : LicenseStatus.Expired;
            RemainingTime = TimeSpan.Zero;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LIC_EVAL_FAIL]");
            CurrentStatus = LicenseStatus.StorageError;
            RemainingTime = null;
        }
    }

    private bool EvaluateTokenStatus(DateTime nowUtc)
    {
        if (_token == null)
            return false;

        // A token that is not yet valid is reported as invalid and returns true, so the trial is
        // not consulted.
        if (nowUtc < _token.validFromUtc.ToUniversalTime())
        {
            CurrentStatus = LicenseStatus.InvalidToken;
            RemainingTime = null;
            return true;
        }

        // No end date means a lifetime licence: Active with a null RemainingTime.
        if (_token.validUntilUtc is null)
        {
            CurrentStatus = LicenseStatus.Active;
            RemainingTime = null;
            return true;
        }

        var validUntil = _token.validUntilUtc.Value.ToUniversalTime();
        // A non-positive graceMinutes falls back to five minutes. For example, validUntil 12:00
        // with graceMinutes 0 gives a graceEnd of 12:05, so at 12:03 the result is Grace with 2
        // minutes left.
        var tokenGrace = _token.graceMinutes > 0 ? _token.graceMinutes : (int)DefaultGraceDuration.TotalMinutes;
        var graceEnd = validUntil.AddMinutes(tokenGrace);

        // Both bounds are inclusive, so exactly at validUntil still counts as Active.
        if (nowUtc <= validUntil)
        {
            CurrentStatus = LicenseStatus.Active;
            RemainingTime = validUntil - nowUtc;
            return true;
        }

        if (nowUtc <= graceEnd)
        {
            CurrentStatus = LicenseStatus.Grace;
            RemainingTime = graceEnd - nowUtc;
            return true;
        }

        return false;
    }

    private bool EvaluateLocalTrialStatus(DateTime nowUtc)
    {
        if (_localTrial == null)
            return false;

        var machineHash = MachineFingerprint.ComputeHash();
        // An empty stored hash skips this check. A different hash (compared case-insensitively)
        // ends the trial and its grace at once. Returning true stops EvaluateStatus from reporting
        // InvalidToken instead.
        if (!string.IsNullOrWhiteSpace(_localTrial.MachineFingerprintHash) &&
            !string.Equals(_localTrial.MachineFingerprintHash, machineHash, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("[LIC_TRIAL_MACHINE_MISMATCH] Soft hardware fingerprint changed. Treating local trial as expired.");
            CurrentStatus = LicenseStatus.Expired;
            RemainingTime = TimeSpan.Zero;
            return true;
        }

        var endsAt = _localTrial.EndsAtUtc.ToUniversalTime();
        var graceEnd = _localTrial.GraceEndsAtUtc.ToUniversalTime();

        // For example, a trial created at 10:00 on day one ends at 10:00 on day two. At 10:03 on
        // day two the status is Grace with 2 minutes left, and after 10:05 this returns false.
        if (nowUtc <= endsAt)
        {
            CurrentStatus = LicenseStatus.Trial;
            RemainingTime = endsAt - nowUtc;
            return true;
        }

        if (nowUtc <= graceEnd)
        {
            CurrentStatus = LicenseStatus.Grace;
            RemainingTime = graceEnd - nowUtc;
            return true;
        }

        return false;
    }

    private bool IsFeatureIncludedForCurrentStatus(LicenseFeatures feature, out string blockReason)
    {
        if (CurrentStatus == LicenseStatus.ClockTamperSuspected)
        {
            blockReason = "This action is disabled because your system clock appears incorrect. Please correct your system time.";
            Log.Warning("[LIC_BLOCK] Feature={Feature} Reason=ClockTamper", feature);
            return false;
        }

        // Only Active, Trial and Grace get past this point to the plan check below.
        if (CurrentStatus is LicenseStatus.Expired or LicenseStatus.InvalidToken or LicenseStatus.None or LicenseStatus.StorageError)
        {
            blockReason = BuildFeatureLockReason(feature);
            Log.Debug("[LIC_BLOCK] Feature={Feature} Status={Status}", feature, CurrentStatus);
            return false;
        }

        // Local trial flags apply in Trial (even while a lapsed token is loaded) and whenever no
        // token is loaded. Otherwise the token's integer features are cast to the enum, so a token
        // in its own grace keeps its plan.
        var features = CurrentStatus == LicenseStatus.Trial || (_token is null && CurrentStatus == LicenseStatus.Grace)
            ? LocalTrialFeatures
            : (_token is null ? LocalTrialFeatures : (LicenseFeatures)_token.features);

        // HasFlag requires every bit of a combined feature value to be present.
        if (!features.HasFlag(feature))
        {
            blockReason = $"Feature '{feature}' is not included in your license.";
            Log.Warning("[LIC_BLOCK] Feature={Feature} Reason=FeatureNotInPlan", feature);
            return false;
        }

        blockReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns the cached record, or loads it once. When nothing is stored or the version is not
    /// positive, it creates a fresh 24h trial plus 5m grace; otherwise it repairs missing fields.
    /// New and repaired records are written back, and the save result is not checked, so the
    /// in-memory record is used either way.
    /// </summary>
    private LicenseLocalTrialState EnsureLocalTrialState(DateTime nowUtc)
    {
        var machineHash = MachineFingerprint.ComputeHash();

        if (_localTrial != null)
            return _localTrial;

        if (!_store.TryLoadLocalTrial(out var state) || state is null || state.Version <= 0)
        {
            state = new LicenseLocalTrialState
            {
                Version = 1,
                InstallId = Guid.NewGuid().ToString("N"),
                MachineFingerprintHash = machineHash,
                StartedAtUtc = nowUtc,
                EndsAtUtc = nowUtc.Add(LocalTrialDuration),
                GraceEndsAtUtc = nowUtc.Add(LocalTrialDuration).Add(DefaultGraceDuration),
                GraceCardId = null,
                GraceAreaTag = null
            };

            _store.TrySaveLocalTrial(state);
            Log.Information("[LIC_TRIAL_CREATED] EndsAtUtc={EndsAtUtc} GraceEndsAtUtc={GraceEndsAtUtc}", state.EndsAtUtc, state.GraceEndsAtUtc);
        }
        else
        {
            // An empty fingerprint is filled with this machine's hash, binding the record to the
            // first machine that reads it.
            var changed = false;
            if (string.IsNullOrWhiteSpace(state.MachineFingerprintHash))
            {
                state.MachineFingerprintHash = machineHash;
                changed = true;
            }
            // A start or end at or below DateTime.MinValue restarts the trial from now, grace
            // included.
            if (state.StartedAtUtc <= DateTime.MinValue || state.EndsAtUtc <= DateTime.MinValue)
            {
                state.StartedAtUtc = nowUtc;
                state.EndsAtUtc = nowUtc.Add(LocalTrialDuration);
                state.GraceEndsAtUtc = state.EndsAtUtc.Add(DefaultGraceDuration);
                changed = true;
            }
            // A missing grace end on its own is derived from the existing end, leaving the trial
            // anchor unchanged.
            if (state.GraceEndsAtUtc <= DateTime.MinValue)
            {
                state.GraceEndsAtUtc = state.EndsAtUtc.Add(DefaultGraceDuration);
                changed = true;
            }
            if (changed)
                _store.TrySaveLocalTrial(state);
        }

        _localTrial = state;
        return state;
    }

    /// <summary>
    /// Locks grace to one card. An empty id is refused, the first real card is stored on the trial
    /// record with its area tag, and later calls pass only for that same card. The binding lives on
    /// the local trial record whether grace came from a token or from the trial.
    /// </summary>
    private bool TryBindAndAllowGraceCard(Guid cardId, string areaTag, out string blockReason)
    {
        blockReason = string.Empty;
        if (cardId == Guid.Empty)
        {
            blockReason = "Trial expired. Grace period can only finish the current card.";
            Log.Warning("[LIC_BLOCK_GRACE_EMPTY_CARD] Area={Area}", areaTag);
            return false;
        }

        var bound = GetGraceCardId();
        if (!bound.HasValue)
        {
            EnsureLocalTrialState(GetNowUtc());
            if (_localTrial != null)
            {
                _localTrial.GraceCardId = cardId;
                _localTrial.GraceAreaTag = areaTag;
                _store.TrySaveLocalTrial(_localTrial);
            }
            blockReason = string.Empty;
            Log.Information("[LIC_GRACE_CARD_BOUND] Card={CardId} Area={Area}", cardId, areaTag);
            return true;
        }

        if (bound.Value == cardId)
        {
            blockReason = string.Empty;
            return true;
        }

        blockReason = "Trial expired. Grace period is locked to the active card. Save now with Ctrl+S or activate a license.";
        Log.Warning("[LIC_BLOCK_GRACE_OTHER_CARD] RequestedCard={CardId} BoundCard={BoundCardId} Area={Area}", cardId, bound.Value, areaTag);
        return false;
    }

    private Guid? GetGraceCardId()
    {
        EnsureLocalTrialState(GetNowUtc());
        return _localTrial?.GraceCardId;
    }

    /// <summary>
    /// Specific wording exists only for the single flags Tts, Export and Render; combined flags get
    /// the generic text.
    /// </summary>
    private static string BuildFeatureLockReason(LicenseFeatures feature) => feature switch
    {
        LicenseFeatures.Tts => "TTS is locked because your trial/license is expired. Save your project or activate a license in Settings → License.",
        LicenseFeatures.Export => "Export/publish is locked because your trial/license is expired. Save your project or activate a license in Settings → License.",
        LicenseFeatures.Render => "Rendering is locked because your trial/license is expired. Save your project or activate a license in Settings → License.",
        _ => "This feature is locked because your trial/license is expired. Save your project or activate a license in Settings → License."
    };

    private static string BuildCardLockReason(string prefix)
    {
        return $"{prefix}: trial/license expired. Your project is safe; save with Ctrl+S or activate a license in Settings → License.";
    }

    /// <summary>
    /// Failures are ignored. A failed write only means the next clock check compares against an
    /// older stamp, or none at all.
    /// </summary>
    private void TryPersistLastSeenUtc(DateTime nowUtc)
    {
        try { _store.TrySaveLastSeenUtc(nowUtc); } catch { }
    }

    /// <summary>
    /// Shows the two largest units, truncated. For example, 1 day 3h 20m gives "1d 3h", 90 s gives
    /// "1m 30s", 45.7 s gives "45s", and a negative span gives "0s".
    /// </summary>
    private static string FormatRemaining(TimeSpan t)
    {
        if (t.TotalDays >= 1)
            return $"{(int)Math.Floor(t.TotalDays)}d {t.Hours}h";
        if (t.TotalHours >= 1)
            return $"{(int)Math.Floor(t.TotalHours)}h {t.Minutes}m";
        if (t.TotalMinutes >= 1)
            return $"{(int)Math.Floor(t.TotalMinutes)}m {t.Seconds}s";
        return $"{Math.Max(0, (int)Math.Floor(t.TotalSeconds))}s";
    }

    /// <summary>
    /// The single clock source for every evaluation in this class.
    /// </summary>
    private static DateTime GetNowUtc() => DateTime.UtcNow;
}
