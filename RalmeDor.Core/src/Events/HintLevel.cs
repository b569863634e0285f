/*
 * Three severity levels for hints, from Info through Error.
 */
namespace RalmeDor.Core.Events
{
    public enum HintLevel
    {
        Info,
        Warning,
        Error
    }
}
