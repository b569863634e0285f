using RalmeDor.Core.Obdemex.SceneUnderstanding;

namespace RalmeDor.Core.Media.Evidence;

public sealed partial class MediaEvidenceMap
{
    public SceneSemanticProbeResult? Semantic { get; set; }
}
