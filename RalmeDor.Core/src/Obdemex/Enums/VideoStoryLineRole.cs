/*
 * Fourteen named line roles; an unset field holds the first, Line, whose value is zero.
 */
namespace RalmeDor.Core.Obdemex.Enums
{
    public enum VideoStoryLineRole
    {
        Line,
        Hook,
        Context,
        Escalation,
        Reveal,
        OpenLoop,
        Body,
        Point,
        Setup,
        Support,
        FactHook,
        Explanation,
        Danger,
        Risk
    }
}
