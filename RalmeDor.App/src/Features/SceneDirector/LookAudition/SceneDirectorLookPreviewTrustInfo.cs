/*
 * Immutable trust description for a look preview tile, made of a kind, display labels and two
 * flags, with one shared demo value.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using Vortice.Direct3D11;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed record SceneDirectorLookPreviewTrustInfo(
    SceneDirectorLookPreviewTrustKind Kind,
    string Badge,
    string PosterLabel,
    string Detail,
    bool IsReliableSource,
    bool IsFinalRenderTruth)
{
    /// <summary>
    /// Created once and shared by every caller; both flags are false because no shot frame backs
    /// this tile.
    /// </summary>
    public static SceneDirectorLookPreviewTrustInfo Demo { get; } = new(
        SceneDirectorLookPreviewTrustKind.Demo,
        "DEMO PREVIEW",
        "DEMO",
        "No shot frame is ready, so this tile uses a neutral demo frame.",
        false,
        false);

}
