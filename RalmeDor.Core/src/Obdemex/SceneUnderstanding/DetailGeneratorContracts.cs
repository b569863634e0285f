/*
 * Three provider contracts that analyse one story node's image in stages. Grounding needs only the
 * node, path and index; its result feeds captioning, and both results feed embedding, so the
 * parameters force that order.
 */
namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

public interface IVisionGroundingProvider
{
    VisionGroundingResult Analyze(
        RalmeDor.Core.Obdemex.HookEngine.Filmic.VisualStoryNode node,
        string imagePath,
        int index);
}

public interface IVisionCaptionProvider
{
    VisionCaptionResult Analyze(
        RalmeDor.Core.Obdemex.HookEngine.Filmic.VisualStoryNode node,
        string imagePath,
        string? hookText,
        string? storyText,
        VisionGroundingResult grounding,
        int index);
}

public interface IVisionEmbeddingProvider
{
    VisionEmbeddingResult Analyze(
        RalmeDor.Core.Obdemex.HookEngine.Filmic.VisualStoryNode node,
        string imagePath,
        VisionCaptionResult caption,
        VisionGroundingResult grounding,
        int index);
}
