/*
 * Contract for a named detector that returns visual target candidates for one image, given the
 * story and a detection snapshot.
 */
using System.Collections.Generic;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Detection;

public interface IVisualTargetProvider
{
    string Name { get; }

    IReadOnlyList<RalmeDor.Core.Obdemex.MicroAnimation.Detection.VisualTargetCandidate> Detect(
        string imagePath,
        VideoStoryCardData story,
        RalmeDor.Core.Obdemex.MicroAnimation.Detection.VisualTargetDetectionSnapshot snapshot);
}
