/*
 * Glow states of a card view, Idle being the default.
 */
namespace RalmeDor.App.ObdemexCanvas.Views;

public enum ObdemexCardGlowState
{
    Idle,
    Loaded,
    Ready,
    Rendering,
    Completed,
    Error
}
