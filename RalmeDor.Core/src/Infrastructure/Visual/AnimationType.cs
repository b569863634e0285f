namespace RalmeDor.Core.Infrastructure.Visual;

/// <summary>
/// Birth is 0, so a default value reads as a new card appearing.
/// </summary>
public enum AnimationType
    {
        Birth,        // New card appears
        MediaUpdate,  // Media selected
        FocusEnter,   // Card becomes selected
        FocusExit,    // Card becomes unselected
        UndoRemove,   // Card removed by Undo
        RenderPending,// Actively processing
        RenderComplete, // Processing done
        Edit,         // Text modified
        Focus,
        Reset,
        Progress,
        Completed,
        Error,
        Idle
    }
