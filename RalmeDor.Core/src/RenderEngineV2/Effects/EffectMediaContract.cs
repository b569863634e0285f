/*
 * Describes which media kinds an effect accepts as its primary source and as an optional secondary
 * source, and checks a slide against that description. IsCompatible checks the slide, then the
 * primary source, then the secondary source only when one is required. It stops at the first
 * failure and reports it through a short reason code. Ready-made contracts for common cases are
 * exposed as static instances.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.Effects;

/// <summary>
/// Descriptor-side source/media compatibility contract.
///
/// The media contract answers “are these effect inputs semantically legal?”.
/// </summary>
public sealed class EffectMediaContract
{
    public string Name { get; }
    public bool SupportsImagePrimary { get; }
    public bool SupportsVideoPrimary { get; }
    public bool RequiresSecondarySource { get; }
    public bool SupportsImageSecondary { get; }
    public bool SupportsVideoSecondary { get; }

    public EffectMediaContract(
        string name,
        bool supportsImagePrimary,
        bool supportsVideoPrimary,
        bool requiresSecondarySource,
        bool supportsImageSecondary,
        bool supportsVideoSecondary)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Unknown" : name;
        SupportsImagePrimary = supportsImagePrimary;
        SupportsVideoPrimary = supportsVideoPrimary;
        RequiresSecondarySource = requiresSecondarySource;
        SupportsImageSecondary = supportsImageSecondary;
        SupportsVideoSecondary = supportsVideoSecondary;
    }

    public bool IsCompatible(SlideRenderInfo? slide, out string reason)
    {
        // On success reason stays empty; on failure it holds a single code naming the first check
        // that failed, such as SecondarySourceRequired.
        reason = string.Empty;
        if (slide is null) { reason = "SlideMissing"; return false; }
        if (!IsPrimaryCompatible(slide.PrimarySource, out reason)) return false;
        // When no secondary source is required, any SecondarySource on the slide is ignored, so an
        // image-only single-source contract still accepts a slide that carries a video as its
        // secondary.
        if (RequiresSecondarySource)
        {
            if (slide.SecondarySource is null) { reason = "SecondarySourceRequired"; return false; }
            if (!IsSecondaryCompatible(slide.SecondarySource, out reason)) return false;
        }
        return true;
    }

    private bool IsPrimaryCompatible(IMediaSource? source, out string reason)
    {
        // Matching is by runtime type, so subclasses of ImageMediaSource or VideoMediaSource also
        // match, and any other IMediaSource type is rejected whatever the Supports flags say.
        if (source is ImageMediaSource)
        {
            if (SupportsImagePrimary) { reason = string.Empty; return true; }
            reason = "PrimaryImageUnsupported";
            return false;
        }
        if (source is VideoMediaSource)
        {
            if (SupportsVideoPrimary) { reason = string.Empty; return true; }
            reason = "PrimaryVideoUnsupported";
            return false;
        }
        // A null primary source ends up here and yields PrimarySourceTypeUnsupported:null rather
        // than a separate missing-source code.
        reason = "PrimarySourceTypeUnsupported:" + (source?.GetType().Name ?? "null");
        return false;
    }

    private bool IsSecondaryCompatible(IMediaSource? source, out string reason)
    {
        if (source is ImageMediaSource)
        {
            if (SupportsImageSecondary) { reason = string.Empty; return true; }
            reason = "SecondaryImageUnsupported";
            return false;
        }
        if (source is VideoMediaSource)
        {
            if (SupportsVideoSecondary) { reason = string.Empty; return true; }
            reason = "SecondaryVideoUnsupported";
            return false;
        }
        // Only non-null sources of another type reach this point, because IsCompatible has already
        // returned SecondarySourceRequired for a null secondary.
        reason = "SecondarySourceTypeUnsupported:" + (source?.GetType().Name ?? "null");
        return false;
    }

    public static EffectMediaContract ImageOnlySingleSource { get; } =
        new EffectMediaContract("ImageOnlySingleSource", true, false, false, false, false);

    public static EffectMediaContract VideoOnlySingleSource { get; } =
        new EffectMediaContract("VideoOnlySingleSource", false, true, false, false, false);

    public static EffectMediaContract MediaSafeSingleSource { get; } =
        new EffectMediaContract("MediaSafeSingleSource", true, true, false, false, false);

    /// <summary>
    /// Both slots accept only images, so a video in either slot fails; for example, a video
    /// secondary gives SecondaryVideoUnsupported.
    /// </summary>
    public static EffectMediaContract ImageOnlyDualSource { get; } =
        new EffectMediaContract("ImageOnlyDualSource", true, false, true, true, false);

    public static EffectMediaContract MediaSafeDualSource { get; } =
        new EffectMediaContract("MediaSafeDualSource", true, true, true, true, true);

    public override string ToString() => Name;
}
