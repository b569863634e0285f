using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic;

/// <summary>
/// Beat-card data: the music and its chosen segment, the clips and images, the analysis markers,
/// the beat plan, variants A-D with their previews, the Beat Lab draft and committed mix, and the
/// creator's feedback memory.
/// </summary>
public class BeatMusicCardData
{
    public const string DefaultVariant = "Variant A";
    public const double DefaultTargetShortDurationSeconds = 30.0;
    private static readonly string[] VariantNames = { "Variant A", "Variant B", "Variant C", "Variant D" };

    // ─── Music and media ──────────────────────────────────────────────────
    public string MusicAudioPath { get; set; } = string.Empty;
    public double AudioDurationSeconds { get; set; }
    public double MusicSegmentStartSeconds { get; set; }
    public double MusicSegmentEndSeconds { get; set; }
    public double TargetShortDurationSeconds { get; set; } = DefaultTargetShortDurationSeconds;
    public List<string> ClipPaths { get; set; } = new();
    public List<string> ImagePaths { get; set; } = new();

    // Audio source decision: explicit music, the clips' own sound, or movement only.
    public string BeatAudioSourceMode { get; set; } = string.Empty;
    public string BeatAudioDecisionFingerprint { get; set; } = string.Empty;
    public bool IsClipAudioMode { get; set; }
    public bool IsSilentMovementMode { get; set; }
    public bool AllowSilentMovementOnlyRender { get; set; }

    // ─── Analysis ─────────────────────────────────────────────────────────
    public bool IsAnalyzed { get; set; }
    public int DetectedBpm { get; set; }
    public int StrongBeatCount { get; set; }
    public int DropCount { get; set; }
    public List<double> BeatMarkersSeconds { get; set; } = new();
    public List<double> DropMarkersSeconds { get; set; } = new();
    public List<double> HighEnergyMarkersSeconds { get; set; } = new();
    public List<BeatMusicBeatMarker> BeatMarkers { get; set; } = new();
    public List<BeatMusicPlanSection> PlanSections { get; set; } = new();
    public List<BeatMusicMediaEvidenceSummary> MediaEvidence { get; set; } = new();
    public string LastEvidenceSummary { get; set; } = string.Empty;

    // ─── Plan and effects ─────────────────────────────────────────────────
    public List<BeatMusicEffectChip> EffectChips { get; set; } = new();
    public List<BeatMusicMediaSlot> MediaSlots { get; set; } = new();
    public List<BeatMusicBeatMediaMatch> BeatMediaMatches { get; set; } = new();
    public string SelectedStyle { get; set; } = "Clean";
    public string SelectedStrength { get; set; } = "Balanced";
    public string SelectedMusicMomentKind { get; set; } = "Best drop";
    public double ImpactBoost { get; set; } = 1.0;
    public double FlashAmount { get; set; } = 0.3;
    public double CutDensityBoost { get; set; } = 1.0;
    public double HoldBoost { get; set; } = 1.0;
    public bool EndOnBeat { get; set; } = true;
    public string LastQuickFix { get; set; } = string.Empty;
    public string LastPreparedHandoffSummary { get; set; } = string.Empty;

    // ─── Flow mode ────────────────────────────────────────────────────────
    public string CreatorFlowMode { get; set; } = "Auto";
    public bool CreatorFlowModeLocked { get; set; }
    public string ResolvedFlowMode { get; set; } = "Auto";
    public string FlowModeReason { get; set; } = string.Empty;

    // ─── Variants, previews and favourites ────────────────────────────────
    public string SelectedVariant { get; set; } = DefaultVariant;
    public bool VariantsCreated { get; set; }
    public List<BeatMusicVariantPlan> VariantPlans { get; set; } = new();
    public List<BeatMusicVariantPreviewState> VariantPreviewStates { get; set; } = new();
    public string VariantPreviewSourceFingerprint { get; set; } = string.Empty;
    public List<BeatMusicFavoriteVariant> FavoriteVariants { get; set; } = new();
    public string SelectedFavoriteId { get; set; } = string.Empty;
    public int VariationGeneration { get; set; }
    public int SceneRerollSeed { get; set; }
    public int EffectRerollSeed { get; set; }
    public int RhythmRerollSeed { get; set; }
    public string VariationIntent { get; set; } = string.Empty;
    public double VariantWorkspaceWidth { get; set; }
    public double VariantWorkspaceHeight { get; set; }
    public string BeatFixDeckManifestPath { get; set; } = string.Empty;

    public string LastPreviewPath { get; set; } = string.Empty;
    public string LastPreviewMessage { get; set; } = string.Empty;
    public string LastPreviewStatus { get; set; } = string.Empty;
    public string LastPreviewFingerprint { get; set; } = string.Empty;
    public DateTime? LastPreviewBuiltAtUtc { get; set; }
    public bool IsPreviewStale { get; set; }

    // ─── Beat brain and ranker ────────────────────────────────────────────
    public BeatMusicActiveRemixCandidate? ActiveRemixCandidate { get; set; }
    public string BeatBrainStatus { get; set; } = string.Empty;
    public List<BeatMusicFeedbackMemoryEntry> FeedbackMemory { get; set; } = new();
    public string BeatRankerStatus { get; set; } = string.Empty;
    public string BeatRankerProofPath { get; set; } = string.Empty;
    public DateTime? LastRankerUpdatedAtUtc { get; set; }

    // ─── Visual source identity ───────────────────────────────────────────
    public string BeatVisualSourceFingerprint { get; set; } = string.Empty;
    public string BeatVisualSourceSummary { get; set; } = string.Empty;
    public DateTime? BeatVisualSourceCapturedAtUtc { get; set; }

    // ─── Beat Lab ─────────────────────────────────────────────────────────
    public int BeatLabDraftRevision { get; set; }
    public string BeatLabDraftSignature { get; set; } = string.Empty;
    public int BeatLabPreviewRevision { get; set; }
    public int BeatLabCommittedMixRevision { get; set; }
    public string BeatLabCommittedMixSignature { get; set; } = string.Empty;
    public string BeatLabCommittedMixPreviewPath { get; set; } = string.Empty;
    public bool UseFullBeatLabPreviewDuration { get; set; }
    public bool UseFullHdBeatLabPreview { get; set; }
    public double BeatLabWorkspaceWidth { get; set; }
    public double BeatLabWorkspaceHeight { get; set; }

    public string SelectedBeatLabHeroEffectId { get; set; } = string.Empty;
    public string SelectedBeatLabHeroEffectName { get; set; } = string.Empty;
    public string SelectedBeatLabHeroTarget { get; set; } = "Tap";
    public string BeatLabHeroTargetBoundPart { get; set; } = string.Empty;
    public double BeatLabHeroTargetX { get; set; } = 0.5;
    public double BeatLabHeroTargetY { get; set; } = 0.5;
    public string BeatLabHeroEffectDurationMode { get; set; } = "Auto";
    public string BeatLabFxDensityMode { get; set; } = "Balanced";
    public string LastBeatLabHeroEffectSummary { get; set; } = string.Empty;

    public string BeatLabSelectedVariantPreviewPath { get; set; } = string.Empty;
    public string BeatLabSelectedVariantRecipe { get; set; } = string.Empty;
    public List<BeatMusicCandidateSourceWindow> BeatLabSelectedVariantSourceWindows { get; set; } = new();
    public bool BeatLabSelectedVariantAutoFxExpected { get; set; }
    public int BeatLabSelectedVariantAutoFxExpectedCount { get; set; }
    public bool BeatLabSelectedVariantAutoFxUserCleared { get; set; }

    public string BeatLabLockedCarrierPath { get; set; } = string.Empty;
    public string BeatLabLockedCarrierVariant { get; set; } = string.Empty;
    public double BeatLabLockedCarrierDurationSeconds { get; set; }
    public DateTime? BeatLabLockedCarrierCapturedAtUtc { get; set; }
    public bool BeatLabFxOverlayLockActive { get; set; }
    public string BeatLabFinalCarrierPath { get; set; } = string.Empty;
    public DateTime? BeatLabFinalCarrierBuiltAtUtc { get; set; }
    public string BeatLabFinalCarrierSourceSummary { get; set; } = string.Empty;

    public static BeatMusicCardData CreateDefault()
    {
        var data = new BeatMusicCardData();
        // EnsureDefaults must run first: it fills VariantPlans, which EnsureFixDeckDefaults reads
        // to give each preview state its recipe.
        data.EnsureDefaults();
        data.EnsureFixDeckDefaults();
        return data;
    }

    /// <summary>The four looks: A hype, B clean glow, C groove bounce, D dark night.</summary>
    public static List<BeatMusicVariantPlan> CreateDefaultVariants()
    {
        return new List<BeatMusicVariantPlan>
        {
            new("Variant A", "Hype", 1.34, 0.48, 0.86),
            new("Variant B", "Glow", 0.94, 0.26, 0.48),
            new("Variant C", "Bounce", 1.12, 0.34, 0.64),
            new("Variant D", "Night", 1.20, 0.36, 0.58)
        };
    }

    /// <summary>
    /// Length of the short: the chosen music segment when it is valid, else the target length,
    /// never longer than the song when its length is known.
    /// </summary>
    public double EffectiveShortDurationSeconds()
    {
        // For example, segment 12 to 42 gives 30. With a 20 s song the result is 20. An end at or
        // before the start falls back to the target length.
        double length = MusicSegmentEndSeconds > MusicSegmentStartSeconds
            ? MusicSegmentEndSeconds - MusicSegmentStartSeconds
            : TargetShortDurationSeconds;
        if (AudioDurationSeconds > 0)
        {
            length = Math.Min(length, AudioDurationSeconds);
        }

        return Math.Max(0, length);
    }

    // ─── Defaults ─────────────────────────────────────────────────────────

    /// <summary>Fills lists left null by an older save and replaces blank choices with defaults.</summary>
    public void EnsureDefaults()
    {
        ClipPaths ??= new List<string>();
        ImagePaths ??= new List<string>();
        BeatMarkersSeconds ??= new List<double>();
        DropMarkersSeconds ??= new List<double>();
        HighEnergyMarkersSeconds ??= new List<double>();
        BeatMarkers ??= new List<BeatMusicBeatMarker>();
        PlanSections ??= new List<BeatMusicPlanSection>();
        MediaEvidence ??= new List<BeatMusicMediaEvidenceSummary>();
        EffectChips ??= new List<BeatMusicEffectChip>();
        MediaSlots ??= new List<BeatMusicMediaSlot>();
        BeatMediaMatches ??= new List<BeatMusicBeatMediaMatch>();
        VariantPlans ??= new List<BeatMusicVariantPlan>();
        // Only an empty list is replaced, so saved custom plans stay.
        if (VariantPlans.Count == 0)
        {
            VariantPlans = CreateDefaultVariants();
        }

        MusicAudioPath ??= string.Empty;
        LastQuickFix ??= string.Empty;
        LastPreparedHandoffSummary ??= string.Empty;
        LastPreviewPath ??= string.Empty;
        LastPreviewMessage ??= string.Empty;
        LastPreviewFingerprint ??= string.Empty;
        if (string.IsNullOrWhiteSpace(SelectedVariant)) SelectedVariant = DefaultVariant;
        if (string.IsNullOrWhiteSpace(SelectedStyle)) SelectedStyle = "Clean";
        if (string.IsNullOrWhiteSpace(SelectedStrength)) SelectedStrength = "Balanced";
        if (string.IsNullOrWhiteSpace(SelectedMusicMomentKind)) SelectedMusicMomentKind = "Best drop";
        if (TargetShortDurationSeconds <= 0) TargetShortDurationSeconds = DefaultTargetShortDurationSeconds;
        if (MusicSegmentStartSeconds < 0) MusicSegmentStartSeconds = 0;
        EnsureFlowModeDefaults();
    }

    /// <summary>One preview state per variant, matched to the variant plans' recipes.</summary>
    public void EnsureFixDeckDefaults()
    {
        VariantPreviewStates ??= new List<BeatMusicVariantPreviewState>();
        FavoriteVariants ??= new List<BeatMusicFavoriteVariant>();
        VariationIntent ??= string.Empty;
        SelectedFavoriteId ??= string.Empty;
        VariantPreviewSourceFingerprint ??= string.Empty;
        if (VariationGeneration < 0) VariationGeneration = 0;

        var plans = VariantPlans ?? new List<BeatMusicVariantPlan>();
        foreach (var name in VariantNames)
        {
            // Names match without regard to case. Only the first matching state is filled in, and
            // states with other names are left in the list. The null-tolerant lookup works because
            // null entries are removed only at the end.
            var state = VariantPreviewStates.FirstOrDefault(x => string.Equals(x?.Name, name, StringComparison.OrdinalIgnoreCase));
            if (state == null)
            {
                state = new BeatMusicVariantPreviewState { Name = name };
                VariantPreviewStates.Add(state);
            }

            // A recipe already set is kept, so only blank states take the plan's recipe.
            if (string.IsNullOrWhiteSpace(state.Recipe))
            {
                state.Recipe = plans.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Recipe ?? string.Empty;
            }

            state.SourceWindows ??= new List<BeatMusicCandidateSourceWindow>();
        }

        VariantPreviewStates.RemoveAll(x => x == null);
    }

    public void EnsureFlowModeDefaults()
    {
        CreatorFlowMode = NormalizeFlowMode(CreatorFlowMode);
        if (string.IsNullOrWhiteSpace(ResolvedFlowMode)) ResolvedFlowMode = CreatorFlowMode;
        FlowModeReason ??= string.Empty;
    }

    public void EnsureBeatBrainDefaults()
    {
        FeedbackMemory ??= new List<BeatMusicFeedbackMemoryEntry>();
        BeatBrainStatus ??= string.Empty;
        if (ActiveRemixCandidate != null)
        {
            ActiveRemixCandidate.SourceWindows ??= new List<BeatMusicCandidateSourceWindow>();
            ActiveRemixCandidate.EffectIds ??= new List<string>();
        }
    }

    public void EnsureBeatRankerDefaults()
    {
        FeedbackMemory ??= new List<BeatMusicFeedbackMemoryEntry>();
        // Nulls are skipped here and removed afterwards, so the loop never dereferences one.
        foreach (var entry in FeedbackMemory.Where(x => x != null))
        {
            entry.Windows ??= new List<BeatMusicRankerMemoryWindow>();
            entry.Effects ??= new List<BeatMusicRankerMemoryEffect>();
        }

        FeedbackMemory.RemoveAll(x => x == null);
        BeatRankerStatus ??= string.Empty;
        BeatRankerProofPath ??= string.Empty;
    }

    public void EnsureBeatLabDraftTruthDefaults()
    {
        if (BeatLabDraftRevision < 0) BeatLabDraftRevision = 0;
        if (BeatLabPreviewRevision < 0) BeatLabPreviewRevision = 0;
        if (BeatLabCommittedMixRevision < 0) BeatLabCommittedMixRevision = 0;
        BeatLabDraftSignature ??= string.Empty;
        BeatLabCommittedMixSignature ??= string.Empty;
        BeatLabCommittedMixPreviewPath ??= string.Empty;
        EffectChips ??= new List<BeatMusicEffectChip>();
    }

    /// <summary>
    /// Hero target coordinates stay inside the frame (0 to 1), and unknown duration or density
    /// modes fall back to Auto and Balanced.
    /// </summary>
    public void EnsureBeatLabHeroEffectDefaults()
    {
        SelectedBeatLabHeroEffectId ??= string.Empty;
        SelectedBeatLabHeroEffectName ??= string.Empty;
        if (string.IsNullOrWhiteSpace(SelectedBeatLabHeroTarget)) SelectedBeatLabHeroTarget = "Tap";
        BeatLabHeroTargetBoundPart ??= string.Empty;
        // NaN or infinity resets to the frame centre (0.5). Finite values are clamped to the
        // frame.
        BeatLabHeroTargetX = double.IsFinite(BeatLabHeroTargetX) ? Math.Clamp(BeatLabHeroTargetX, 0, 1) : 0.5;
        BeatLabHeroTargetY = double.IsFinite(BeatLabHeroTargetY) ? Math.Clamp(BeatLabHeroTargetY, 0, 1) : 0.5;
        // The match is case-sensitive, so "auto" or "hyper" is reset to the default.
        if (BeatLabHeroEffectDurationMode is not ("Auto" or "FullClip")) BeatLabHeroEffectDurationMode = "Auto";
        if (BeatLabFxDensityMode is not ("Calm" or "Balanced" or "Hyper")) BeatLabFxDensityMode = "Balanced";
        LastBeatLabHeroEffectSummary ??= string.Empty;
        EffectChips ??= new List<BeatMusicEffectChip>();
    }

    /// <summary>
    /// Keeps the music segment inside the song: it starts at or after 0 and lasts the target
    /// length, cut short at the end of the song.
    /// </summary>
    public void RebuildPlanForCurrentSegment()
    {
        double target = TargetShortDurationSeconds > 0 ? TargetShortDurationSeconds : DefaultTargetShortDurationSeconds;
        double start = Math.Max(0, MusicSegmentStartSeconds);
        if (AudioDurationSeconds > 0)
        {
            // The start is pulled back so a full target length fits in the song. For example, song
            // 100, target 30 and start 85 give start 70. When the song is shorter than the target,
            // the start becomes 0.
            start = Math.Min(start, Math.Max(0, AudioDurationSeconds - target));
        }

        // An existing end beyond the start is kept, so the segment can differ from the target
        // length. Otherwise the end is start plus target, capped at the song's end. For example,
        // start 70 with no end gives end 100.
        double end = MusicSegmentEndSeconds > start ? MusicSegmentEndSeconds : start + target;
        if (AudioDurationSeconds > 0)
        {
            end = Math.Min(end, AudioDurationSeconds);
        }

        MusicSegmentStartSeconds = start;
        MusicSegmentEndSeconds = end;
    }

    public void SetCreatorFlowMode(string mode)
    {
        CreatorFlowMode = NormalizeFlowMode(mode);
        // Any mode other than Auto locks the choice, including an unknown value, because that
        // value becomes Auto and leaves the mode unlocked.
        CreatorFlowModeLocked = CreatorFlowMode != "Auto";
    }

    public void SetActiveRemixCandidate(BeatMusicActiveRemixCandidate candidate)
    {
        // A candidate without a creation time is stamped now. A null candidate clears the active
        // one.
        if (candidate != null && candidate.CreatedAtUtc == default)
        {
            candidate.CreatedAtUtc = DateTime.UtcNow;
        }

        ActiveRemixCandidate = candidate;
        EnsureBeatBrainDefaults();
    }

    private static string NormalizeFlowMode(string? mode)
    {
        // Matching ignores case but returns the canonical spelling. Anything else, including null,
        // becomes Auto.
        if (string.Equals(mode, "Performance", StringComparison.OrdinalIgnoreCase)) return "Performance";
        if (string.Equals(mode, "Montage", StringComparison.OrdinalIgnoreCase)) return "Montage";
        return "Auto";
    }

    // ─── Audio source decision ────────────────────────────────────────────

    public void MarkExplicitMusicAudio()
    {
        BeatAudioSourceMode = "Music";
        // The clip fingerprint is left as it is. With both clip flags false,
        // ResetBeatAudioDecisionForNewClips returns early anyway.
        IsClipAudioMode = false;
        IsSilentMovementMode = false;
        AllowSilentMovementOnlyRender = false;
    }

    public void MarkClipAudio(string clipPath, string clipFingerprint)
    {
        BeatAudioSourceMode = "ClipAudio";
        BeatAudioDecisionFingerprint = clipFingerprint ?? string.Empty;
        IsClipAudioMode = true;
        IsSilentMovementMode = false;
        AllowSilentMovementOnlyRender = false;
    }

    public void MarkSilentMovementOnly(string clipFingerprint)
    {
        BeatAudioSourceMode = "SilentMovement";
        BeatAudioDecisionFingerprint = clipFingerprint ?? string.Empty;
        IsClipAudioMode = false;
        IsSilentMovementMode = true;
        AllowSilentMovementOnlyRender = true;
    }

    /// <summary>
    /// A clip-sound or movement-only choice was made for the earlier clips; when the clip set
    /// changes, that choice and the audio taken from the old clips are dropped so it is asked
    /// again. Explicit music stays.
    /// </summary>
    public void ResetBeatAudioDecisionForNewClips(string clipFingerprint)
    {
        // Explicit music, or no decision at all, is never reset here.
        if (!IsClipAudioMode && !IsSilentMovementMode)
        {
            return;
        }

        // The comparison is ordinal, with null treated as empty. The same clip set keeps the
        // earlier choice.
        if (string.Equals(BeatAudioDecisionFingerprint, clipFingerprint ?? string.Empty, StringComparison.Ordinal))
        {
            return;
        }

        BeatAudioSourceMode = string.Empty;
        BeatAudioDecisionFingerprint = string.Empty;
        IsClipAudioMode = false;
        IsSilentMovementMode = false;
        AllowSilentMovementOnlyRender = false;
        MusicAudioPath = string.Empty;
        AudioDurationSeconds = 0;
        IsAnalyzed = false;
    }

    // ─── Visual source identity ───────────────────────────────────────────

    /// <summary>
    /// Clip and image paths in order, each with its size and write time when the file exists, so
    /// a file replaced at the same path changes the fingerprint too.
    /// </summary>
    public string BuildBeatVisualSourceFingerprint()
    {
        var parts = new List<string>();
        // Clips come before images, and list order is part of the input, so reordering clips
        // changes the fingerprint even when the files are the same. This reads the file system
        // once per path on every call.
        foreach (var path in (ClipPaths ?? new List<string>()).Select(p => "clip:" + p)
                     .Concat((ImagePaths ?? new List<string>()).Select(p => "image:" + p)))
        {
            parts.Add(DescribeFile(path));
        }

        return Hash(string.Join("|", parts));
    }

    public string BuildBeatVisualSourceSummary()
    {
        int clips = ClipPaths?.Count ?? 0;
        int images = ImagePaths?.Count ?? 0;
        return string.Format(CultureInfo.InvariantCulture, "{0} clip(s), {1} image(s)", clips, images);
    }

    /// <summary>A sealed identity exists and the current media no longer match it.</summary>
    public bool IsBeatVisualSourceIdentityChanged()
    {
        // An empty sealed fingerprint means nothing was sealed. In that case this always returns
        // false, whatever the media are.
        return !string.IsNullOrEmpty(BeatVisualSourceFingerprint)
            && !string.Equals(BeatVisualSourceFingerprint, BuildBeatVisualSourceFingerprint(), StringComparison.Ordinal);
    }

    public void SealBeatVisualSourceIdentity(string reason)
    {
        BeatVisualSourceFingerprint = BuildBeatVisualSourceFingerprint();
        BeatVisualSourceSummary = BuildBeatVisualSourceSummary();
        BeatVisualSourceCapturedAtUtc = DateTime.UtcNow;
        Serilog.Log.Debug("[BEAT_VISUAL_SOURCE_SEALED] Reason={Reason} Summary={Summary}", reason, BeatVisualSourceSummary);
    }

    /// <summary>The visual source plus the music file.</summary>
    public string BuildBeatMediaSourceFingerprint()
    {
        return Hash(BuildBeatVisualSourceFingerprint() + "|" + DescribeFile("music:" + (MusicAudioPath ?? string.Empty)));
    }

    /// <summary>
    /// Drops everything derived from the old source: remix candidate, slots, matches, evidence,
    /// variant previews and the Beat Lab carrier. clearVisibleResults also clears the shown
    /// preview and the automatic effects; removeAudio also clears the music and its analysis.
    /// </summary>
    public void ClearBeatSourceBoundState(string reason, bool clearVisibleResults = false, bool removeAudio = false)
    {
        // Favourites, feedback memory and the chosen variant are not touched, so they outlive a
        // source change.
        ActiveRemixCandidate = null;
        MediaSlots = new List<BeatMusicMediaSlot>();
        BeatMediaMatches = new List<BeatMusicBeatMediaMatch>();
        MediaEvidence = new List<BeatMusicMediaEvidenceSummary>();
        VariantPreviewSourceFingerprint = string.Empty;
        foreach (var state in VariantPreviewStates ?? new List<BeatMusicVariantPreviewState>())
        {
            state.IsReady = false;
            state.IsBuilding = false;
            state.PreviewPath = string.Empty;
            state.Fingerprint = string.Empty;
            state.BuiltAtUtc = null;
            state.SourceWindows = new List<BeatMusicCandidateSourceWindow>();
            state.Status = reason ?? string.Empty;
        }

        BeatLabSelectedVariantPreviewPath = string.Empty;
        BeatLabSelectedVariantSourceWindows = new List<BeatMusicCandidateSourceWindow>();
        BeatLabSelectedVariantAutoFxExpected = false;
        BeatLabSelectedVariantAutoFxExpectedCount = 0;
        ClearBeatLabCarrierLock();
        BeatLabFinalCarrierPath = string.Empty;
        BeatLabFinalCarrierBuiltAtUtc = null;
        BeatLabFinalCarrierSourceSummary = string.Empty;
        LastPreviewFingerprint = string.Empty;
        LastPreparedHandoffSummary = string.Empty;
        LastPreviewMessage = reason ?? string.Empty;
        IsPreviewStale = true;
        VariantsCreated = false;

        if (clearVisibleResults)
        {
            LastPreviewPath = string.Empty;
            (EffectChips ??= new List<BeatMusicEffectChip>()).RemoveAll(x => x != null && !x.IsUserOwned);
        }

        if (removeAudio)
        {
            MusicAudioPath = string.Empty;
            AudioDurationSeconds = 0;
            // The segment bounds are zeroed with the audio, because they referred to the removed
            // song.
            MusicSegmentStartSeconds = 0;
            MusicSegmentEndSeconds = 0;
            IsAnalyzed = false;
            BeatMarkersSeconds = new List<double>();
            DropMarkersSeconds = new List<double>();
            HighEnergyMarkersSeconds = new List<double>();
            BeatMarkers = new List<BeatMusicBeatMarker>();
            PlanSections = new List<BeatMusicPlanSection>();
        }
    }

    // ─── Beat Lab draft and committed mix ─────────────────────────────────

    /// <summary>Signature of the effects the Beat Lab draft would render.</summary>
    public string BuildBeatLabDraftEffectSignature()
    {
        var sb = new StringBuilder();
        foreach (var chip in EffectChips ?? new List<BeatMusicEffectChip>())
        {
            if (chip == null) continue;
            // Times, durations and intensities are written with three decimals in invariant
            // culture, so the signature does not depend on locale. Values that round alike, such
            // as 1.2341 and 1.2344, give the same signature. The U/A ownership flag is included,
            // so a chip changing owner counts as a change.
            sb.Append(chip.EffectId).Append('@')
                .Append(chip.TimeSeconds.ToString("0.000", CultureInfo.InvariantCulture)).Append('+')
                .Append(chip.DurationSeconds.ToString("0.000", CultureInfo.InvariantCulture)).Append('*')
                .Append(chip.Intensity.ToString("0.000", CultureInfo.InvariantCulture)).Append('>')
                .Append(chip.BeatLabAnchorTarget).Append(chip.IsUserOwned ? "|U" : "|A").Append(';');
        }

        sb.Append(BeatLabHeroEffectDurationMode).Append('|').Append(BeatLabFxDensityMode);
        return Hash(sb.ToString());
    }

    public void MarkBeatLabDraftChanged(string reason)
    {
        // The revision rises even when the signature is unchanged, so any preview or mix tagged
        // with an earlier revision stops counting as current.
        BeatLabDraftRevision++;
        BeatLabDraftSignature = BuildBeatLabDraftEffectSignature();
        IsPreviewStale = true;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            LastPreviewStatus = reason.Trim();
        }
    }

    public bool IsBeatLabDraftCurrent(int revision, string signature)
    {
        // The signature is rebuilt from the chips now, so chip edits made without
        // MarkBeatLabDraftChanged still make an old draft non-current.
        return revision == BeatLabDraftRevision
            && string.Equals(signature, BuildBeatLabDraftEffectSignature(), StringComparison.Ordinal);
    }

    /// <summary>A preview built from the current draft clears the stale flag.</summary>
    public void AcceptBeatLabPreviewTruth(int revision, string signature)
    {
        // The revision is recorded even when it is not the current draft. In that case the preview
        // stays marked stale.
        BeatLabPreviewRevision = revision;
        IsPreviewStale = !IsBeatLabDraftCurrent(revision, signature);
    }

    /// <summary>
    /// This stores what it is given without checking it. IsBeatLabCommittedMixCurrent decides later
    /// whether it still matches the draft.
    /// </summary>
    public void AcceptBeatLabCommittedMixTruth(int revision, string signature, string previewPath)
    {
        BeatLabCommittedMixRevision = revision;
        BeatLabCommittedMixSignature = signature ?? string.Empty;
        BeatLabCommittedMixPreviewPath = previewPath ?? string.Empty;
    }

    /// <summary>The committed mix was made from the current draft and its preview file exists.</summary>
    public bool IsBeatLabCommittedMixCurrent()
    {
        // The preview file must exist when this is called, so a deleted file makes the mix
        // non-current.
        return IsBeatLabDraftCurrent(BeatLabCommittedMixRevision, BeatLabCommittedMixSignature)
            && !string.IsNullOrWhiteSpace(BeatLabCommittedMixPreviewPath)
            && File.Exists(BeatLabCommittedMixPreviewPath);
    }

    /// <summary>Removes the effects the creator placed; returns how many were removed.</summary>
    public int RemoveBeatLabUserEffects()
    {
        EffectChips ??= new List<BeatMusicEffectChip>();
        int removed = EffectChips.RemoveAll(x => x != null && x.IsUserOwned);
        // When no creator effects exist, the draft revision is left alone and existing previews
        // stay current.
        if (removed > 0)
        {
            MarkBeatLabDraftChanged("Creator effects removed.");
        }

        return removed;
    }

    public void ClearBeatLabCarrierLock()
    {
        BeatLabLockedCarrierPath = string.Empty;
        BeatLabLockedCarrierVariant = string.Empty;
        BeatLabLockedCarrierDurationSeconds = 0;
        BeatLabLockedCarrierCapturedAtUtc = null;
        BeatLabFxOverlayLockActive = false;
    }

    private static string DescribeFile(string taggedPath)
    {
        // The tag is cut at the first colon only, so a drive letter's colon stays in the path. The
        // lowercased tagged path keeps "clip:a" and "image:a" distinct, but a rename that changes
        // only letter case does not change the fingerprint.
        int colon = taggedPath.IndexOf(':');
        string path = colon >= 0 ? taggedPath[(colon + 1)..] : taggedPath;
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                var info = new FileInfo(path);
                return string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", taggedPath.ToLowerInvariant(), info.Length, info.LastWriteTimeUtc.Ticks);
            }
        }
        catch (Exception)
        {
            // An unreadable file is described by its path alone.
        }

        return taggedPath.ToLowerInvariant();
    }

    private static string Hash(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        // The hex text covers the first 12 bytes of the SHA-256 digest, giving 24 uppercase hex
        // characters. Any change to the joined text, including the order of parts, changes it.
        return Convert.ToHexString(bytes, 0, 12);
    }
}
