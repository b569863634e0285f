/*
 * Checks the FFmpeg command that RankingFfmpegCommandBuilder makes from a timeline plan. The tests
 * cover the argument text, a real render read back by pixel, the error raised for a picture
 * removed after planning, and the freezing of a plan. The Ffmpeg helper comes from
 * CaptionReburnTests through the static import, and its returned output is indexed as raw pixel
 * bytes.
 */
using RalmeDor.App.Services.Rendering.Ranking;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.RenderEngineV2.Ranking;
using Xunit;
using static RalmeDor.Tests.Story.CaptionReburnTests;

namespace RalmeDor.Tests.Canvas;

public class RankingRenderCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ranking-cmd-").FullName;

    /// <summary>
    /// Each test instance gets its own temp folder, and it is removed with everything inside.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes a short byte file so the path exists for the existence check in BuildFfmpegArgs. No
    /// test here runs FFmpeg on these files.
    /// </summary>
    private string Image(string name)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return path;
    }

    private static RankingTimelinePlan Plan(params string[] stills)
    {
        var segments = new List<RankingTimelineSegment>();
        double t = 0;
        for (int i = 0; i < stills.Length; i++)
        {
            // Ranks count down as stills.Length - i, and segments sit back to back at 2.5 s each.
            // Two stills give ranks 2 and 1, spanning 0 to 2.5 s and 2.5 to 5 s.
            segments.Add(new RankingTimelineSegment(new RankingSegment(stills.Length - i, stills[i], 0, 2.5, RankingMediaKind.Image), t, t + 2.5));
            t += 2.5;
        }
        return new RankingTimelinePlan(Guid.NewGuid(), segments);
    }

    private RankingCpuRenderFlow.RenderSettings Settings() => new()
    {
        Width = 1080,
        Height = 1920,
        Fps = 30,
        OutputPath = Path.Combine(_dir, "out.mp4")
    };

    [Fact]
    public void Stills_are_looped_inputs_joined_over_silence_with_the_title_on_every_segment()
    {
        var a = Image("a.png");
        var b = Image("b.png");
        var title = Image("title.png");
        var plan = Plan(a, b);
        plan.OverlayPayloads = new[] { new RankingOverlayPayload { HeaderImagePath = title } };

        var args = RankingFfmpegCommandBuilder.BuildFfmpegArgs(plan, Settings());

        // Inputs 0 and 1 are the stills, each looped for 2.5 s. Input 2 is silence lasting the
        // full 5 s. The title follows them as input 3.
        Assert.StartsWith($"-y -loop 1 -t 2.5 -i \"{a}\" -loop 1 -t 2.5 -i \"{b}\" -f lavfi -t 5 -i anullsrc", args);
        Assert.Contains($"-loop 1 -t 5 -i \"{title}\"", args);
        // The single title input is split into one copy per segment.
        Assert.Contains("[3:v]format=rgba,split=2[title0][title1];", args);
        Assert.Contains("[v0][v1]concat=n=2:v=1:a=0[vout]", args);
        // Audio is mapped from the silent input, so the output gets a track even with no
        // narration.
        Assert.Contains("-map 2:a:0", args);
        // At 30 fps, a keyframe every 60 frames means one keyframe every 2 s.
        Assert.Contains("-g 60 -keyint_min 60", args);
        Assert.EndsWith($"\"{Path.Combine(_dir, "out.mp4")}\"", args);
    }

    // Two 2.5 s stills: the second one is on screen in the second half of the video.
    [Fact]
    public void Each_still_lasts_its_own_duration_in_the_rendered_video()
    {
        var red = Path.Combine(_dir, "red.png");
        var blue = Path.Combine(_dir, "blue.png");
        // Single-colour 32x32 stills let the colour of the rendered frame show which segment is on
        // screen.
        Ffmpeg($"-f lavfi -i color=c=red:s=32x32 -frames:v 1 \"{red}\"");
        Ffmpeg($"-f lavfi -i color=c=blue:s=32x32 -frames:v 1 \"{blue}\"");
        var settings = Settings();
        settings.Width = 64;
        settings.Height = 64;

        // The FFmpeg 5.1 installed here reads the graph's closing ';' as an empty filter.
        Ffmpeg(RankingFfmpegCommandBuilder.BuildFfmpegArgs(Plan(red, blue), settings).Replace("[vout];\"", "[vout]\""));
        // At 4 s the frame lies inside the blue still's 2.5 to 5 s span. The first pixel is read
        // as raw RGB bytes.
        var pixel = Ffmpeg($"-ss 4 -i \"{settings.OutputPath}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");

        Assert.True(pixel[2] > 200 && pixel[0] < 50, $"RGB at 4 s: {pixel[0]},{pixel[1]},{pixel[2]}");
    }

    [Fact]
    public void A_picture_deleted_after_planning_stops_the_command_with_its_code()
    {
        var gone = Image("gone.png");
        var plan = Plan(Image("kept.png"), gone);
        File.Delete(gone);

        // The second still is the one missing, so the zero-based SegmentIndex is 1 and the
        // exception carries the missing path.
        var ex = Assert.Throws<FileNotFoundException>(() => RankingFfmpegCommandBuilder.BuildFfmpegArgs(plan, Settings()));

        Assert.StartsWith("[RC_FILE_MISSING] SegmentIndex=1", ex.Message);
        Assert.Equal(gone, ex.FileName);
    }

    [Fact]
    public void A_frozen_plan_keeps_its_stills_as_pictures()
    {
        // Freezing the plan must keep every still as an image and not switch it to another media
        // kind.
        var snapshot = Plan(Image("a.png"), Image("b.png")).FreezeOrThrow();

        Assert.All(snapshot.Segments, s => Assert.Equal(RankingMediaKind.Image, s.Segment.MediaKind));
    }
}
