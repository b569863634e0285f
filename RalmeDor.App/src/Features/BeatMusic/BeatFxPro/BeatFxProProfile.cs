/*
 * Bundles one beat effect's settings: a family name, strength, duration, per-effect amounts, a
 * direction, an envelope and a reason.
 */
namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// As a positional record, it compares by its thirteen parameters and supports with-expression
/// copies.
/// </summary>
internal sealed record BeatFxProProfile(
    string Family,
    double Strength,
    double DurationSeconds,
    double ShakeAmount,
    double BlurAmount,
    double FlashAmount,
    double ChromaticAmount,
    double VignettePulse,
    double ContrastPop,
    double DirectionX,
    double DirectionY,
    BeatFxProEnvelope Envelope,
    string Reason);
