/*
 * Two timing modes; the default zero value is Absolute.
 */
namespace RalmeDor.Core.Obdemex.Enums
{
    public enum VideoStoryEffectTimingMode
    {
        Absolute,
        Beat3Window
    }
}
