/*
 * Positional record with value equality that holds an active flag, input counts by source, kept
 * and suppressed totals, and a reason string.
 */
#nullable enable

namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatMusicSoloGateReport(
    bool Active,
    int InputCount,
    int UserOwnedInputCount,
    int GeneratedInputCount,
    int KeptUserOwnedCount,
    int SuppressedGeneratedCount,
    string Reason);
