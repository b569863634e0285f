/*
 * Motion priorities numbered 0 to 3, Ambient lowest and Impulse highest.
 */
namespace RalmeDor.App.Motion;

public enum MotionPriority
{
    Ambient = 0,
    Field = 1,
    Element = 2,
    Impulse = 3
}
