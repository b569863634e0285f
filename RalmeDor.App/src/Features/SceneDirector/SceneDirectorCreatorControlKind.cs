/*
 * Kinds of creator controls offered in the scene director.
 */
namespace RalmeDor.App.Features.SceneDirector;

public enum SceneDirectorCreatorControlKind
{
    Amount,
    Texture,
    Depth,
    Lens,
    Direction,
    KeepCaptionsClear,
    ProtectSubject
}
