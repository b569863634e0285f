/*
 * None is an alias of Off with the same value, and Once follows it.
 */
namespace RalmeDor.Core.Obdemex.Enums
{
    public enum VideoStoryLoopMode
    {
        Loop,
        Trim,
        FreezeLastFrame,
        Off,
        None = Off,
        Once,
        AutoPlay,
        Safe
    }
}
