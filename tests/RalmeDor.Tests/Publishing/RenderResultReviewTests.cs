using RalmeDor.App.Features.Output.ResultReview;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Xunit;

namespace RalmeDor.Tests.Publishing;

public class RenderResultReviewTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "review-" + Guid.NewGuid().ToString("N"));

    public RenderResultReviewTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public async Task Review_of_a_render_gets_a_draft_with_an_id_and_the_caption_sidecar()
    {
        var output = Path.Combine(_root, "final.mp4");
        File.WriteAllBytes(output, new byte[2048]);
        var job = new RenderJob
        {
            JobId = Guid.NewGuid(),
            OutputSettings = new RenderOutputSettings { OutputPath = output },
            Slides = new[] { new SlideRenderInfo { Text = "Cats purr when they are calm.", DurationSeconds = 2 } }
        };
        // The builder below gets only the output path, so it must find this SRT from that path
        // alone.
        var srt = await new SubtitleAssembler().BuildSubtitlesAsync(job, CancellationToken.None);
        var card = new ObdemexCardData { Kind = ObdemexCardKind.Standard, Title = "Cats" };

        var ctx = new RenderResultReviewContextBuilder().Build(card, job.JobId, output, null);

        Assert.NotNull(ctx);
        Assert.True(ctx!.HasPublishDraft);
        Assert.Equal(card.Id, ctx.Draft.CardId);
        Assert.Equal(srt, ctx.Draft.CaptionsPath);
        // Only the SRT is expected to be picked up, so the VTT path stays null.
        Assert.Null(ctx.Draft.VttCaptionsPath);
        Assert.True(ctx.HasCaptions);
    }
}
