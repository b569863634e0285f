using RalmeDor.Core.Helpers;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class BaseMotionArgsTests
{
    // One image becomes a zoompan clip: frames from duration and fps, an odd size made even, and
    // the sway filter only for the rotate preset.
    [Fact]
    public void BuildArgs_CountsFrames_EvensSize_AndSwaysOnlyWhenRotating()
    {
        var request = new FfmpegBaseMotionArgsBuilder.BuildRequest
        {
            InputImagePath = "in.png",
            OutputVideoPath = "out.mp4",
            Width = 1081,
            Height = 1920,
            Fps = 30,
            DurationSeconds = 2.5,
            ZoomAmount = 0.1,
            RotateAmount = 0.02,
            MotionPreset = FfmpegBaseMotionArgsBuilder.Preset.Rotate
        };

        var rotating = FfmpegBaseMotionArgsBuilder.BuildArgs(request);
        Assert.Contains("-frames:v 75 -r 30", rotating);
        Assert.Contains("s=1080x1920", rotating);
        Assert.Contains(",rotate=", rotating);

        request.MotionPreset = FfmpegBaseMotionArgsBuilder.Preset.Wide;
        Assert.DoesNotContain(",rotate=", FfmpegBaseMotionArgsBuilder.BuildArgs(request));

        request.InputImagePath = " ";
        Assert.Throws<ArgumentException>(() => FfmpegBaseMotionArgsBuilder.BuildArgs(request));
    }

    // A throwing stderr callback must not stop the stderr reader, or a chatty child blocks on a
    // full pipe and the run never ends.
    [Fact]
    public async Task RunAsync_Finishes_WhenStdErrCallbackThrows()
    {
        var run = FfmpegProcessRunner.RunAsync("/bin/sh", "-c \"seq 1 50000 >&2\"", _ => throw new InvalidOperationException("callback"), CancellationToken.None);

        var result = await run.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(result.Success);
        Assert.Contains("50000", result.StdErr);
    }
}
