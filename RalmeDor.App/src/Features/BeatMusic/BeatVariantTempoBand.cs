/*
 * Sorts beat variants into three tempo bands, Slow being the default.
 */
namespace RalmeDor.App.Features.BeatMusic;

internal enum BeatVariantTempoBand
{
    Slow,
    Medium,
    Fast
}
