using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;
using RalmeDor.App.Features.SceneDirector.LookAudition;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage
{
    private const string LookAuditionDropComponent = "SceneDirectorLookAuditionDrop";
    private const double CtrlEdgeResizeHitPixels = 10d;
    private const double StageInfoLaneWidth = 220d;
    private const double StageControlLaneWidth = 150d;
    private const double TransitionAuthoringExactToleranceSeconds = 0.05d;

    /// <summary>
    /// Every service is optional. Stage methods return early, or report failure, while one is
    /// missing.
    /// </summary>
    private SceneDirectorSessionController? _sessionController;
    private SceneDirectorSelectionService? _selectionService;
    private SceneDirectorCommandCoordinator? _commandCoordinator;
    private SceneDirectorEventOperationsService? _eventOperationsService;
    private SceneDirectorPreviewCoordinator? _previewCoordinator;
    private SceneToyCatalog? _toyCatalog;
    private SceneDirectorMoodPaintService? _moodPaintService;
    private SceneDirectorAttentionFieldService? _attentionFieldService;
    private SceneDirectorMediaSource? _mediaSource;

    private readonly DispatcherTimer _playbackTimer;
    private readonly DispatcherTimer _renderedPreviewTimer;
    private Style? _chipButtonStyle;

    /// <summary>
    /// New stage shapes default to points until another mode is chosen.
    /// </summary>
    private SceneDirectorStageCreateMode _createMode = SceneDirectorStageCreateMode.Point;
    private bool _isPlacementArmed;
    private string? _armedMoodId;
    private string? _armedAttentionId;
    private bool _isMediaReady;
    private bool _isPlaying;
    private bool _isPointerDown;
    private bool _isDraggingShape;
    private bool _hasLastStagePointerNorm;
    private bool _directorScrubActive;
    private double _dragStartXNorm;
    private double _dragStartYNorm;
    private double _dragCurrentXNorm;
    private double _dragCurrentYNorm;
    private double _lastStageWidth;
    private double _lastStageHeight;

    private SceneDirectorStageTargetEditMode _targetEditMode = SceneDirectorStageTargetEditMode.None;
    private SceneDirectorStageTargetHandleKind _targetEditHandleKind = SceneDirectorStageTargetHandleKind.None;
    private Guid? _targetEditTargetId;
    private Guid? _targetEditRestoreEventId;
    private SceneDirectorTargetBinding? _targetEditOrigin;
    private SceneDirectorTargetBinding? _targetEditPreview;
    private double _targetEditStartXNorm;
    private double _targetEditStartYNorm;

    private string? _directorPreviewLookName;
    private SceneDirectorLookAuditionPayload? _directorDragPayload;
    private Point? _directorDragPoint;
    private bool _directorDragCanDrop;
    private string? _directorToastTitle;
    private string? _directorToastBody;
    /// <summary>
    /// An absolute deadline in UTC ticks of 100 nanoseconds each, set from DateTime.UtcNow by
    /// ShowLookAuditionAppliedToast.
    /// </summary>
    private long _directorToastUntilTicks;
    private Guid? _hookSuggestionHoverAuditionEventId;
    private string? _backgroundPreviewStatusTitle;
    private string? _backgroundPreviewStatusBody;
    /// <summary>
    /// Reset by neither clear method. It holds the last kind set until the next status arrives.
    /// </summary>
    private SceneDirectorStagePreviewStatusKind _backgroundPreviewStatusKind;
    private SceneDirectorCaptionVisualContract? _captionVisualContract;

    private string? _activeBaseMotionPreviewToken;
    private string? _activeTransitionPreviewRenderKey;
    private long _baseMotionRenderedPreviewSuppressUntilTicks;
    private long _renderedPreviewLoopStartTicks;
    private long _lastDragOverlayRefreshTicks;
    private long _lastPlaybackStageRaisedTicks;
    private long _lastStageStateRaisedTicks;
    private long _lastMediaDiagnosticTicks;
    private long _playableVideoProxyRequestVersion;
    private long _motionSwapPresentationVersion;

    private string? _pendingMotionSwapPath;
    private string? _pendingMotionSwapModeLabel;
    private double _pendingMotionSwapPlayheadSeconds;
    private bool _pendingMotionSwapResumePlayback;
    private long _pendingMotionSwapPresentationVersion;
    /// <summary>
    /// Lets a caller await the pending swap's boolean outcome. It belongs with the pending path,
    /// playhead and version fields above it.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingMotionSwapTcs;
}
