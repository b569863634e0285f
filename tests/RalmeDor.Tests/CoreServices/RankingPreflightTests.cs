using RalmeDor.Core.Media.Ranking.Guards;
using RalmeDor.Core.Media.Ranking.Preflight;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

public class RankingPreflightTests
{
    /// <summary>
    /// Wraps the slots in a Ranking card, the only kind preflight accepts.
    /// </summary>
    private static ObdemexCardData RankingCard(params RankingSlot[] slots)
        => new ObdemexCardData { Kind = ObdemexCardKind.Ranking, RankingSlots = slots.ToList() };

    [Fact]
    public async Task ReadySlotWithoutSourceIsRefused()
    {
        var slotId = Guid.NewGuid();
        // A Ready slot with no source fails MissingSource, carrying its rank and slot id, and no
        // plan is produced.
        var card = RankingCard(new RankingSlot { RankNumber = 3, SlotId = slotId, State = RankingSlot.RankingSlotState.Ready });

        var result = await new RankingPreflightValidator().PreflightAsync(card, new BasicSourceProvider(), CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(PreflightErrorCode.MissingSource, result.Error!.Code);
        Assert.Equal(3, result.Error.RankNumber);
        Assert.Equal(slotId, result.Error.SlotId);
        Assert.Null(result.Plan);
    }

    [Fact]
    public async Task WrongKindEmptyCardAndMissingStillAreRefused()
    {
        var validator = new RankingPreflightValidator();
        var provider = new BasicSourceProvider();

        // A non-Ranking card gives UnsupportedFormat, a card with no slots gives MissingSource,
        // and a missing still image gives InvalidMedia.
        var facts = await validator.PreflightAsync(new ObdemexCardData { Kind = ObdemexCardKind.Standard }, provider, CancellationToken.None);
        var empty = await validator.PreflightAsync(RankingCard(), provider, CancellationToken.None);
        var still = await validator.PreflightAsync(
            RankingCard(new RankingSlot { RankNumber = 1, State = RankingSlot.RankingSlotState.Ready, SourcePathOrUrl = Path.Combine(TestAppData.Root, "missing.png") }),
            provider,
            CancellationToken.None);

        Assert.Equal(PreflightErrorCode.UnsupportedFormat, facts.Error!.Code);
        Assert.Equal(PreflightErrorCode.MissingSource, empty.Error!.Code);
        Assert.Equal(PreflightErrorCode.InvalidMedia, still.Error!.Code);
    }

    [Fact]
    public async Task UnresolvableVideoSourceIsReportedWithItsId()
    {
        var missing = Path.Combine(TestAppData.Root, "missing-clip.mp4");
        // Even a Pending slot has its source resolved. The error carries the same StableId that
        // FromLocalFile gives for the path.
        var card = RankingCard(new RankingSlot { RankNumber = 1, State = RankingSlot.RankingSlotState.Pending, SourcePathOrUrl = missing });

        var result = await new RankingPreflightValidator().PreflightAsync(card, new BasicSourceProvider(), CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(PreflightErrorCode.InvalidMedia, result.Error!.Code);
        Assert.Equal(SourceRef.FromLocalFile(missing).StableId, result.Error.StableId);
    }

    [Fact]
    public async Task StallGuardTimesOutWhenOutputNeverAppears()
    {
        // The 10-second token outlasts the 1-second guard, so the failure comes from the guard's
        // TimeoutException, not from cancellation.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await Assert.ThrowsAsync<TimeoutException>(() =>
            RankingSmokeGuards.EnsureNotHangingAsync(Path.Combine(TestAppData.Root, "never.mp4"), TimeSpan.FromSeconds(1), cts.Token));
    }
}
