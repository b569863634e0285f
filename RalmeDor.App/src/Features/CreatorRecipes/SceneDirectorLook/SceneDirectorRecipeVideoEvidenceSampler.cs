using System.IO;
using OpenCvSharp;
using RalmeDor.App.Features.Vision;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

/// <summary>
/// Samples one representative frame of a video span (its midpoint) and runs the still-image
/// OpenCV analysis on it. Returns null when the video cannot be opened or no frame can be read.
/// </summary>
internal sealed class SceneDirectorRecipeVideoEvidenceSampler
{
    private readonly VisualEvidenceOpenCvAnalyzer _analyzer = new();

    public VisualEvidenceMap? AnalyzeSegment(string videoPath, int nodeIndex, double startSeconds, double endSeconds)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return null;
        }

        var framePath = Path.Combine(Path.GetTempPath(), "RalmeDor", "evidence-frames", Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using var capture = new VideoCapture(videoPath);
            if (!capture.IsOpened())
            {
                return null;
            }

            var fps = capture.Get(VideoCaptureProperties.Fps);
            var frameCount = capture.Get(VideoCaptureProperties.FrameCount);
            var start = Math.Max(0, startSeconds);
            var end = endSeconds > start ? endSeconds : start;
            var midSeconds = (start + end) * 0.5;
            if (fps > 0.001 && frameCount > 1)
            {
                var frameIndex = Math.Clamp((int)Math.Round(midSeconds * fps), 0, (int)frameCount - 1);
                capture.Set(VideoCaptureProperties.PosFrames, frameIndex);
            }

            using var frame = new Mat();
            // A failed seek leaves the reader at the start, so the first frame stands in.
            if (!capture.Read(frame) || frame.Empty())
            {
                capture.Set(VideoCaptureProperties.PosFrames, 0);
                if (!capture.Read(frame) || frame.Empty())
                {
                    return null;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(framePath)!);
            if (!Cv2.ImWrite(framePath, frame))
            {
                return null;
            }

            var map = _analyzer.AnalyzeStillImage(framePath, nodeIndex);
            map.SourcePath = videoPath;
            if (map.FullFrame != null)
            {
                map.FullFrame.SourcePath = videoPath;
            }

            map.Diagnostics.Add($"Video frame sampled at {midSeconds:0.###}s");
            return map;
        }
        finally
        {
            try
            {
                if (File.Exists(framePath))
                {
                    File.Delete(framePath);
                }
            }
            catch
            {
            }
        }
    }
}
