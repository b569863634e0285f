using RalmeDor.Core.Media.Ranking.Preflight;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

// The card-level preflight takes ObdemexCardData, whose WPF Point fields do not load on Linux, so
// these go through the selected-slot preflight.
public class RankingPreflightTests
{
    private static RankingSlot Slot(string path) => new()
    {
        RankNumber = 2,
        SlotId = Guid.NewGuid(),
        OwnerCardId = Guid.NewGuid(),
        State = RankingSlot.RankingSlotState.Ready,
        SourcePathOrUrl = path
    };

    [Fact]
    public async Task MissingStillImageIsRefused()
    {
        var result = await new RankingPreflightValidator().PreflightAsync(
            Slot(Path.Combine(TestAppData.Root, "missing.png")), new BasicSourceProvider(), CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(PreflightErrorCode.InvalidMedia, result.Error!.Code);
        Assert.Null(result.Plan);
    }

    [Fact]
    public async Task MissingVideoSourceIsRefusedThroughTheProvider()
    {
        var missing = Path.Combine(TestAppData.Root, "missing-clip.mp4");

        var result = await new RankingPreflightValidator().PreflightAsync(Slot(missing), new BasicSourceProvider(), CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Contains("missing-clip.mp4", result.Error!.Message);
        var ex = await Assert.ThrowsAsync<SourceErrorException>(() => new BasicSourceProvider().ResolveAsync(SourceRef.FromLocalFile(missing), CancellationToken.None));
        Assert.Equal(SourceErrorCode.InvalidRef, ex.Code);
        Assert.Equal(SourceRef.FromLocalFile(missing).StableId, ex.StableId);
    }
}
