/*
 * Labels how far a look audition preview can be believed, choosing one trust kind from the
 * snapshot in priority order. Missing, placeholder or demo-fallback input gets demo, then comes
 * video source, then selected-area simulation, then whole-shot simulation. Each non-demo result
 * built here marks the source reliable but not final-render truth, and carries a long label, a
 * short badge and an explanation.
 */
namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookPreviewTrustService
{
    public SceneDirectorLookPreviewTrustInfo Resolve(
        SceneDirectorLookAuditionSnapshot? snapshot,
        SceneDirectorLookAuditionItem? item)
    {
        if (snapshot is null || item is null || item.IsPlaceholder)
        {
            return SceneDirectorLookPreviewTrustInfo.Demo;
        }

        if (snapshot.UsesDemoFallback)
        {
            return SceneDirectorLookPreviewTrustInfo.Demo;
        }

        // Video is checked before the crop flag, so a video snapshot with a target crop still
        // reports VideoFallback.
        if (snapshot.IsVideo)
        {
            return new SceneDirectorLookPreviewTrustInfo(
                SceneDirectorLookPreviewTrustKind.VideoFallback,
                "VIDEO SOURCE",
                "VIDEO",
                "The tile uses the available video source as an audition reference, not a final render pass.",
                IsReliableSource: true,
                IsFinalRenderTruth: false);
        }

        if (snapshot.UsedTargetCrop)
        {
            return new SceneDirectorLookPreviewTrustInfo(
                SceneDirectorLookPreviewTrustKind.TargetSimulatedEffect,
                "AREA + SIM FX",
                "SIM FX",
                "This uses the selected area. The preview tile is only a quick audition, not the final render.",
                IsReliableSource: true,
                IsFinalRenderTruth: false);
        }

        return new SceneDirectorLookPreviewTrustInfo(
            SceneDirectorLookPreviewTrustKind.SimulatedEffect,
            "SHOT + SIM FX",
            "SIM FX",
            "This uses the current shot. The effect overlay is for audition only until final render.",
            IsReliableSource: true,
            IsFinalRenderTruth: false);
    }
}
