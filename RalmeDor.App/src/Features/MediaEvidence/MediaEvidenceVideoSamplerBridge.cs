/*
 * Builds a video evidence profile by probing a file with OpenCV for frame rate, frame size and
 * duration, then adding clip motion data and one representative visual sample. Analyze covers the
 * whole clip from 0 to the probed duration, while AnalyzeSegment first clamps the requested range.
 * Both pass the same mutable profile through _motion.Enrich and then FillFromVisual, which turns
 * the visual map into scores, appends one sampled frame and returns that same profile object.
 * Probe failures are recorded as diagnostic strings rather than thrown.
 */
using System.IO;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class MediaEvidenceVideoSamplerBridge
{
    private readonly SceneDirectorRecipeVideoEvidenceSampler _sampler = new();
    private readonly MediaEvidenceDerivedScoreBuilder _scores = new();
    private readonly MediaEvidenceClipMotionAnalyzer _motion = new();

    public VideoEvidenceProfile Analyze(string videoPath, int nodeIndex)
    {
        // When probing fails, DurationSeconds stays 0, so motion enrichment and sampling both get
        // the range 0 to 0.
        var profile = ProbeVideo(videoPath);
        _motion.Enrich(profile, videoPath, 0, profile.DurationSeconds);
        var visual = _sampler.AnalyzeSegment(videoPath, nodeIndex, 0, profile.DurationSeconds);
        return FillFromVisual(profile, visual);
    }

    public VideoEvidenceProfile AnalyzeSegment(string videoPath, int nodeIndex, double startSeconds, double endSeconds)
    {
        var profile = ProbeVideo(videoPath);
        var start = Math.Max(0, startSeconds);
        // An end no more than 50 ms past the start falls back to the whole clip. For example,
        // start 3 with end 3.02 becomes 3 to the full duration. The start is not limited to the
        // duration.
        var end = endSeconds > start + 0.05 ? endSeconds : profile.DurationSeconds;
        _motion.Enrich(profile, videoPath, start, end);
        var visual = _sampler.AnalyzeSegment(videoPath, nodeIndex, start, end);
        // The sample time is the middle of the range actually analyzed, so 2 to 6 s samples at 4
        // s.
        return FillFromVisual(profile, visual, (start + end) * 0.5);
    }

    private VideoEvidenceProfile FillFromVisual(VideoEvidenceProfile profile, VisualEvidenceMap? visual)
        => FillFromVisual(profile, visual, profile.DurationSeconds * 0.5);

    private VideoEvidenceProfile FillFromVisual(VideoEvidenceProfile profile, VisualEvidenceMap? visual, double sampleTimeSeconds)
    {
        // Scores come from the visual map alone, with null for the second input.
        var scores = _scores.Build(visual, null);
        profile.RepresentativeVisualEvidence = visual;
        profile.AverageVisualStrength = scores.VisualStrengthScore;
        // Max keeps a higher motion value already set by Enrich. For example, 0.7 from the clip
        // curve against a visual score of 0.4 stays 0.7. Visual strength, by contrast, is simply
        // overwritten.
        profile.AverageMotionPotential = Math.Max(profile.AverageMotionPotential, scores.MotionPotentialScore);
        // Only one representative sample is recorded, placed at the midpoint of the analyzed range;
        // a whole 10 s clip gives a single candidate at 5 s, and a zero duration gives 0.
        profile.BestFrameTimeCandidates.Add(sampleTimeSeconds);
        profile.SampledFrames.Add(new VideoEvidenceSampleFrame
        {
            TimeSeconds = sampleTimeSeconds,
            VisualStrength = scores.VisualStrengthScore,
            MotionPotential = scores.MotionPotentialScore,
            FlashRisk = scores.FlashRiskScore
        });
        profile.Diagnostics.Add("Video evidence V2 uses probe, representative visual samples and clip motion curve/action peaks.");
        return profile;
    }

    private static VideoEvidenceProfile ProbeVideo(string videoPath)
    {
        var profile = new VideoEvidenceProfile();
        try
        {
            using var cap = new OpenCvSharp.VideoCapture(videoPath);
            if (!cap.IsOpened())
            {
                profile.Diagnostics.Add("OpenCvVideoOpenFailed");
                return profile;
            }

            var fps = cap.Get(OpenCvSharp.VideoCaptureProperties.Fps);
            var frameCount = cap.Get(OpenCvSharp.VideoCaptureProperties.FrameCount);
            profile.Fps = fps;
            profile.Width = (int)Math.Round(cap.Get(OpenCvSharp.VideoCaptureProperties.FrameWidth));
            profile.Height = (int)Math.Round(cap.Get(OpenCvSharp.VideoCaptureProperties.FrameHeight));
            // Duration needs a frame rate above 0.001 and more than one frame. For example, 300
            // frames at 30 fps give 10 s; anything else gives 0.
            profile.DurationSeconds = fps is > 0.001 && frameCount > 1 ? frameCount / fps : 0;
            // The probe does not inspect audio streams, so video profiles built here always report
            // no audio.
            profile.HasAudio = false;
        }
        catch (Exception ex)
        {
            profile.Diagnostics.Add("VideoProbeFailed:" + ex.GetType().Name);
        }

        // The note is added only for existing files. An existing file that OpenCV cannot open
        // therefore gets both this note and the open-failure note.
        if (profile.DurationSeconds <= 0.1 && File.Exists(videoPath))
        {
            profile.Diagnostics.Add("DurationUnavailable");
        }
        return profile;
    }
}
