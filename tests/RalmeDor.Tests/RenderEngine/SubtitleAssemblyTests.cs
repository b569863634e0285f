using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

public class SubtitleAssemblyTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "srt-" + Guid.NewGuid().ToString("N"));

    public SubtitleAssemblyTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public async Task Sidecar_srt_follows_the_narration_of_each_slide()
    {
        var job = new RenderJob
        {
            OutputSettings = new RenderOutputSettings
            {
                Width = 1080,
                Height = 1920,
                OutputPath = Path.Combine(_root, "story.mp4"),
                CaptionKeepWordsCsv = "New York"
            },
            Slides = new[]
            {
                new SlideRenderInfo { DurationSeconds = 3.0, Text = "Hello there. Tomorrow we are flying to New York again." },
                new SlideRenderInfo { DurationSeconds = 0, Text = "skipped" },
                new SlideRenderInfo { DurationSeconds = 2.0, Text = "Bye." }
            }
        };

        await CaptionPostAssemblyService.BuildSidecarsAndBurnAsync(job, CancellationToken.None);

        var srt = File.ReadAllText(Path.Combine(_root, "story.srt"));
        // Cues are split on a bare blank line, so this relies on the sidecar using LF line
        // endings.
        var cues = srt.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        // Three slides give three cues, but not one per slide. The zero-length slide adds no cue
        // and no time, and the long first slide is split at its sentence.
        Assert.Equal(3, cues.Length);
        // 12 of 52 characters of a 3 s slide, shifted 120 ms earlier and clamped at zero.
        Assert.Equal("1\n00:00:00,000 --> 00:00:00,572\nHello there.", cues[0]);
        // The keep-words list keeps "New York" on one line, so the break falls before it. The cue
        // ends at 3.0 − 0.12 = 2.880 s.
        Assert.Equal("2\n00:00:00,572 --> 00:00:02,880\nTomorrow we are flying to\nNew York again.", cues[1]);
        // The third slide starts at 3.0 s because the skipped slide adds nothing. Shifted by −0.12
        // it runs from 2.880 to 4.880 s.
        Assert.Equal("3\n00:00:02,880 --> 00:00:04,880\nBye.", cues[2]);
    }

    [Fact]
    public async Task Slides_without_text_write_no_sidecar()
    {
        var job = new RenderJob
        {
            OutputSettings = new RenderOutputSettings { OutputPath = Path.Combine(_root, "silent.mp4") },
            Slides = new[] { new SlideRenderInfo { DurationSeconds = 2.0, Text = "  " } }
        };

        await CaptionPostAssemblyService.BuildSidecarsAndBurnAsync(job, CancellationToken.None);

        // Whitespace-only text counts as no text. No file is written at all, not even an empty
        // one.
        Assert.False(File.Exists(Path.Combine(_root, "silent.srt")));
    }
}
