/*
 * Declares private nested types for the stage's editing state: which shape a create gesture makes,
 * whether a target is being moved or resized, which handle is involved, and small records pairing
 * an event or target id with an action string or handle kind.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using SWCanvas = System.Windows.Controls.Canvas;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorStage : UserControl
{
    private enum SceneDirectorStageCreateMode
    {
        Point,
        Rect,
        Circle,
        Transition
    }
    private enum SceneDirectorStageTargetEditMode
    {
        /// <summary>
        /// Being first, None is the default value of this enum, as with HandleKind's None.
        /// </summary>
        None,
        Move,
        Resize
    }
    private enum SceneDirectorStageTargetHandleKind
    {
        None,
        RectTopLeft,
        RectTopRight,
        RectBottomLeft,
        RectBottomRight,
        RectLeft,
        RectTop,
        RectRight,
        RectBottom,
        CircleRadius
    }
    private sealed record SceneDirectorStageMiniControlTag(Guid EventId, string Action);
    private sealed record SceneDirectorStageCtrlEdgeResizeTag(
        Guid TargetId,
        SceneDirectorStageTargetHandleKind HandleKind);
    /// <summary>
    /// Records compare by value, but this and the edge-resize record are distinct types, so equal
    /// fields never make them equal.
    /// </summary>
    private sealed record SceneDirectorStageTargetHandleTag(
        Guid TargetId,
        SceneDirectorStageTargetHandleKind HandleKind);
}
