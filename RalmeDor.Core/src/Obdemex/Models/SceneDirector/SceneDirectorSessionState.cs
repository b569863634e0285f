using System;
using System.Collections.ObjectModel;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// Runtime state of an open Scene Director session: the card and playhead, loop and view flags,
/// the selection, preview and audition, and the derived merge and projection. Nothing here is
/// saved with the card.
/// </summary>
public sealed class SceneDirectorSessionState
{
    public bool IsOpen { get; set; }
    public string? ActiveCardId { get; set; }
    public string? ActiveMediaUnitId { get; set; }
    public double PlayheadSeconds { get; set; }
    public double TotalDurationSeconds { get; set; }

    public double LoopStartSeconds { get; set; }
    public double LoopEndSeconds { get; set; }
    public bool IsLoopArmed { get; set; }
    public bool IsCompareMode { get; set; }
    public bool IsTimePaintArmed { get; set; }
    public Guid? SoloEventId { get; set; }
    public SceneDirectorPlaybackState PlaybackState { get; set; }
    public SceneDirectorOverlayVisibilityMode OverlayVisibilityMode { get; set; }
    public SceneDirectorPreviewQualityHint ActivePreviewQuality { get; set; } = SceneDirectorPreviewQualityHint.Proxy;

    public bool SuggestionsVisible { get; set; } = true;
    public bool DetectionSuggestionsVisible { get; set; } = true;

    public SceneDirectorSelectionState Selection { get; set; } = new();
    public SceneDirectorPreviewState Preview { get; set; } = new();
    public SceneDirectorHoverAuditionState Audition { get; set; } = new();

    public ObservableCollection<SceneDirectorEventBase> HookSuggestions { get; set; } = new();
    public ObservableCollection<SceneDirectorTargetSuggestion> TargetSuggestions { get; set; } = new();
    public SceneDirectorMergeResult? MergeResult { get; set; }
    public SceneDirectorProjectedPlan? ProjectedPlan { get; set; }
    public SceneDirectorSnapshot? CommittedSnapshot { get; set; }

    public bool IsDirty { get; set; }
    public DateTime LastTouchedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Records activity. The session becomes dirty only when the change is an edit that counts as
    /// pending; preview-only touches pass countsAsPendingEdit: false. A touch never clears IsDirty.
    /// </summary>
    public void Touch(bool isDirty = true, bool countsAsPendingEdit = true)
    {
        LastTouchedUtc = DateTime.UtcNow;
        if (isDirty && countsAsPendingEdit)
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Back to a closed session: no card, playhead at zero, empty selection, preview, suggestions
    /// and derived plans.
    /// </summary>
    public void ResetRuntimeState()
    {
        IsOpen = false;
        ActiveCardId = null;
        ActiveMediaUnitId = null;
        PlayheadSeconds = 0;
        TotalDurationSeconds = 0;
        LoopStartSeconds = 0;
        LoopEndSeconds = 0;
        IsLoopArmed = false;
        IsCompareMode = false;
        IsTimePaintArmed = false;
        SoloEventId = null;
        PlaybackState = SceneDirectorPlaybackState.Idle;
        Selection = new SceneDirectorSelectionState();
        Preview = new SceneDirectorPreviewState();
        Audition = new SceneDirectorHoverAuditionState();
        HookSuggestions = new ObservableCollection<SceneDirectorEventBase>();
        TargetSuggestions = new ObservableCollection<SceneDirectorTargetSuggestion>();
        MergeResult = null;
        ProjectedPlan = null;
        CommittedSnapshot = null;
        IsDirty = false;
        LastTouchedUtc = DateTime.UtcNow;
    }
}
