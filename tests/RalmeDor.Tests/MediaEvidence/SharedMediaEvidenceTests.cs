using System.Reflection;
using OpenCvSharp;
using RalmeDor.Core.Media.Evidence;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using Xunit;

namespace RalmeDor.Tests.MediaEvidence;

/// <summary>
/// SharedMediaEvidenceResolver.AnalyzeMedia on an image and a video that OpenCV writes here. No
/// pose or semantic model ships, so the semantic probe runs its text and visual fallback.
/// </summary>
public class SharedMediaEvidenceTests : IDisposable
{
    /// <summary>
    /// Any type from the App assembly serves to locate it for the lookups by name.
    /// </summary>
    private static readonly Assembly App = typeof(RalmeDor.App.Features.Story.Integration.StoryRevealSessionState).Assembly;
    private readonly string _dir = Directory.CreateTempSubdirectory("ralmedor-evidence-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static MediaEvidenceMap Analyze(string path, string? storyText = null)
    {
        var type = App.GetType("RalmeDor.App.Features.MediaEvidence.SharedMediaEvidenceResolver", throwOnError: true)!;
        var shared = type.GetProperty("Shared")!.GetValue(null);
        // Invoke wraps exceptions thrown inside in TargetInvocationException.
        return (MediaEvidenceMap)type.GetMethod("AnalyzeMedia")!.Invoke(shared, new object?[] { path, 0, storyText, true })!;
    }

    /// <summary>A dark portrait frame with a bright block, and a moving bright dot when animated.</summary>
    private static Mat Frame(int dotX = -1)
    {
        // Mat takes rows first, so this frame is 96 wide and 160 tall. The scalars are in BGR
        // order, and thickness -1 fills the shape.
        var frame = new Mat(160, 96, MatType.CV_8UC3, new Scalar(30, 25, 20));
        Cv2.Rectangle(frame, new Rect(30, 50, 36, 40), new Scalar(90, 220, 250), -1);
        if (dotX >= 0)
            Cv2.Circle(frame, new OpenCvSharp.Point(dotX, 120), 8, Scalar.All(255), -1);
        return frame;
    }

    private string WriteImage()
    {
        var path = Path.Combine(_dir, "still.png");
        using var frame = Frame();
        Assert.True(Cv2.ImWrite(path, frame));
        return path;
    }

    [Fact]
    public void Image_gets_real_visual_evidence_and_a_fallback_semantic_probe()
    {
        var map = Analyze(WriteImage(), "The glowing crystal waited in the dark cave.");

        Assert.Equal(MediaEvidenceSourceKind.Image, map.SourceKind);
        Assert.Equal(MediaEvidenceQuality.LocalSemanticOrVisualReal, map.Quality);
        Assert.True(map.Visual!.HasRealEvidence);
        // Width and height come back in the opposite order to the Mat constructor's rows and
        // columns.
        Assert.Equal((96, 160), (map.Probe.Width, map.Probe.Height));
        Assert.False(map.Semantic!.ModelBacked);
        Assert.True(map.Semantic.ScoreFor("glowing_artifact") > 0.34);
        Assert.True(map.Semantic.ScoreFor("dark_threat") > 0);
    }

    [Fact]
    public void Video_is_probed_and_sampled_at_its_midpoint()
    {
        var path = Path.Combine(_dir, "clip.avi");
        // 20 frames at 10 fps make 2.0 s, so the midpoint sample falls at 1.0 s. The dot moves 4
        // px per frame, from x 10 to x 86.
        using (var writer = new VideoWriter(path, FourCC.MJPG, 10, new OpenCvSharp.Size(96, 160)))
        {
            for (var i = 0; i < 20; i++)
            {
                using var frame = Frame(10 + i * 4);
                writer.Write(frame);
            }
        }

        var map = Analyze(path);

        Assert.Equal(MediaEvidenceSourceKind.Video, map.SourceKind);
        Assert.Equal(MediaEvidenceQuality.PartialReal, map.Quality);
        Assert.Equal(2.0, map.Probe.DurationSeconds, 3);
        Assert.Equal(10, map.Probe.Fps, 3);
        Assert.True(map.Visual!.HasRealEvidence);
        Assert.Equal(path, map.Visual.SourcePath);
        Assert.Equal(1.0, Assert.Single(map.Video!.BestFrameTimeCandidates), 3);
    }

    [Fact]
    public void Missing_file_gives_a_fallback_map()
    {
        // A missing file gives a fallback map with a reason instead of throwing.
        var map = Analyze(Path.Combine(_dir, "gone.png"));

        Assert.Equal(MediaEvidenceQuality.Fallback, map.Quality);
        Assert.True(map.Diagnostics.FallbackUsed);
        Assert.Equal("MissingSourcePath", map.Diagnostics.FallbackReason);
        Assert.Empty(map.TargetEvidence.Targets);
    }

    [Fact]
    public void Hook_context_nodes_get_visual_evidence_and_hints()
    {
        var context = new HookEngineContext { HookLineText = "Something glowing hides in the dark." };
        // One readable node and one missing node: both get maps, but only one counts as real
        // analysis.
        context.VisualStoryNodes.Add(new VisualStoryNode { SourcePath = WriteImage(), SequenceIndex = 0 });
        context.VisualStoryNodes.Add(new VisualStoryNode { SourcePath = Path.Combine(_dir, "gone.png"), SequenceIndex = 1 });
        var builder = App.GetType("RalmeDor.App.Features.Vision.RealVisualEvidenceBuilder", throwOnError: true)!;

        builder.GetMethod("Enrich")!.Invoke(null, new object[] { context });

        Assert.Equal(2, context.VisualEvidenceMaps.Count);
        Assert.True(context.VisualStoryNodes[0].VisualEvidence!.HasRealEvidence);
        Assert.False(context.VisualStoryNodes[1].VisualEvidence!.HasRealEvidence);
        Assert.Equal(1, context.VisualEvidenceHints["visual.evidence.realAnalysis"]);
        Assert.Equal(2, context.VisualEvidenceHints["semantic.nodes"]);
        Assert.True(context.VisualEvidenceHints["semantic.glowing_artifact"] > 0);
    }
}
