using System.IO;
using RalmeDor.App.RenderEngineV2;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Quick-mix previews of the selected look: each preview path carries the plan fingerprint and the
/// Beat Lab draft revision, so an unchanged mix is reused and any edit renders a new file.
/// </summary>
public sealed partial class BeatMusicCardViewModel
{
    /// <summary>
    /// Null is stored as an empty string, so bindings never see null.
    /// </summary>
    private string _progressText = string.Empty;

    public string ProgressText
    {
        get => _progressText;
        set
        {
            if (_progressText == value) return;
            _progressText = value ?? string.Empty;
            OnPropertyChanged(nameof(ProgressText));
        }
    }

    internal string BuildVariantQuickMixPreviewPath(BeatVideoPreferences prefs) => BuildQuickMixPath("variant", prefs);

    internal string BuildQuickMixPreviewPath(BeatVideoPreferences prefs) => BuildQuickMixPath("remix", prefs);

    internal Task CreateVariantQuickMixPreviewAsync(BeatVideoPreferences prefs, IProgress<string> progress)
        => RenderQuickMixAsync(BuildVariantQuickMixPreviewPath(prefs), prefs, progress, fastBeatLab: false);

    internal Task CreateRemixQuickMixPreviewAsync(BeatVideoPreferences prefs, IProgress<string> progress)
        => RenderQuickMixAsync(BuildQuickMixPreviewPath(prefs), prefs, progress, fastBeatLab: true);

    private async Task RenderQuickMixAsync(string targetPath, BeatVideoPreferences prefs, IProgress<string> progress, bool fastBeatLab)
    {
        var variant = BeatMusicVariantStrategy.Normalize(Data.SelectedVariant);
        var (width, height) = prefs.PreviewSize;
        progress?.Report($"Rendering {BeatMusicVariantStrategy.DisplayName(variant)} mix {width}x{height}...");
        // The fast Beat Lab render serves the remix preview; the variant preview uses the full
        // variant renderer.
        var rendered = fastBeatLab
            ? await AppRenderEngineConnector.Instance.RenderBeatMusicBeatLabFastPreviewAsync(_card, variant, width: width, height: height).ConfigureAwait(false)
            : await AppRenderEngineConnector.Instance.RenderBeatMusicVariantPreviewAsync(_card, variant, width: width, height: height).ConfigureAwait(false);
        // An empty result and a returned path with no file behind it both count as a failed
        // render.
        if (string.IsNullOrWhiteSpace(rendered) || !File.Exists(rendered))
        {
            throw new IOException("Quick mix render produced no file.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // The renderer may already have written to the target path. Both paths are normalised and
        // compared case-insensitively because copying a file onto itself would throw.
        if (!string.Equals(Path.GetFullPath(rendered), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(rendered, targetPath, overwrite: true);
        }

        progress?.Report("Mix ready.");
    }

    private string BuildQuickMixPath(string kind, BeatVideoPreferences prefs)
    {
        var variant = BeatMusicVariantStrategy.Normalize(Data.SelectedVariant).Replace(' ', '_');
        var (width, height) = prefs.PreviewSize;
        var folder = Path.Combine(BeatMusicVariantPreviewCacheLifecycle.ResolveCardPreviewFolder(_card.Id), "QuickMix");
        // Keeps the first 16 hex characters (64 bits) of the SHA-256 of the fingerprint,
        // lowercased.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(BuildPreviewFingerprint())))[..16].ToLowerInvariant();
        // Example: "remix_Drop_Pop_<hash>_r4_1080x1920.mp4". Spaces in the variant become
        // underscores. A change to the kind, fingerprint, draft revision or size gives a new file
        // name.
        var name = $"{kind}_{variant}_{hash}_r{Data.BeatLabDraftRevision}_{width}x{height}.mp4";
        return Path.Combine(folder, name);
    }
}
