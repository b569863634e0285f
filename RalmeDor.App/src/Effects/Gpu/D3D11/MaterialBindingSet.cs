/*
 * Describes, without holding any GPU objects, which material textures an effect pass should bind.
 * It also carries flags and identifier strings for shared shader data. All properties are
 * init-only, so a set is fixed once built. Empty is one shared instance with no textures.
 * EnumerateRequests turns the four optional texture slots into slot/texture pairs. Each texture
 * reference is backed either by a file path or by an in-memory RGBA buffer, and is built through
 * one of two factories that normalize its id, label and cache key.
 */
namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Source-of-truth handoff from V2 MaterialBindingBuilder to GPU execution.
/// This object deliberately carries no D3D11 SRV state and owns no textures directly.
/// </summary>
public sealed class MaterialBindingSet
{
    /// <summary>
    /// Shared by every caller. Because it is immutable, handing out the same instance is harmless.
    /// </summary>
    public static readonly MaterialBindingSet Empty = new();

    public MaterialTextureRef? DepthHint { get; init; }
    public MaterialTextureRef? SupportPacked { get; init; }
    public MaterialTextureRef? MaterialAtlas { get; init; }
    public MaterialTextureRef? Protection { get; init; }
    public bool SharedShaderDataReady { get; init; }
    public bool SharedShaderProtectionReady { get; init; }
    public bool SharedShaderSourcePreserving { get; init; }

    public bool HasExplicitTextures =>
        DepthHint != null ||
        SupportPacked != null ||
        MaterialAtlas != null ||
        Protection != null;

    /// <summary>
    /// True when the flag is set or a non-blank context id is present. Empty yields false, because
    /// its id defaults to an empty string.
    /// </summary>
    public bool HasSharedShaderData =>
        SharedShaderDataReady || !string.IsNullOrWhiteSpace(SharedShaderDataContextId);

    /// <summary>
    /// Lazily yields one request per non-null slot, always in the order DepthHint, SupportPacked,
    /// MaterialAtlas, Protection. It yields nothing when HasExplicitTextures is false.
    /// </summary>
    public IEnumerable<MaterialTextureBindingRequest> EnumerateRequests()
    {
        if (DepthHint != null)
            yield return new MaterialTextureBindingRequest(MaterialTextureSlot.DepthHint, DepthHint);
        if (SupportPacked != null)
            yield return new MaterialTextureBindingRequest(MaterialTextureSlot.SupportPacked, SupportPacked);
        if (MaterialAtlas != null)
            yield return new MaterialTextureBindingRequest(MaterialTextureSlot.MaterialAtlas, MaterialAtlas);
        if (Protection != null)
            yield return new MaterialTextureBindingRequest(MaterialTextureSlot.Protection, Protection);
    }

    public MissingTexturePolicy MissingPolicy { get; init; } = MissingTexturePolicy.SummaryFallbackForFastPreview;
    public string DebugLabel { get; init; } = string.Empty;
    public bool BindRuntimeMasterAtlasWhenMissing { get; init; } = true;
    public string SharedShaderDataContextId { get; init; } = string.Empty;
    public string SharedShaderConsumer { get; init; } = string.Empty;
    public string SharedShaderEffectId { get; init; } = string.Empty;
    public string SharedShaderQualityPolicy { get; init; } = string.Empty;
}

/// <summary>
/// Pairs a slot with its texture reference. The constructor does not reject null, and a default
/// instance has a null Texture.
/// </summary>
public readonly struct MaterialTextureBindingRequest
{
    public MaterialTextureBindingRequest(MaterialTextureSlot slot, MaterialTextureRef texture)
    {
        Slot = slot;
        Texture = texture;
    }

    public MaterialTextureSlot Slot { get; }
    public MaterialTextureRef Texture { get; }
}

/// <summary>
/// Immutable reference to one material texture. The private constructor forces creation through
/// FromPath or FromRgba.
/// </summary>
public sealed class MaterialTextureRef
{
    private MaterialTextureRef(
        string id,
        string path,
        byte[]? rgba,
        int width,
        int height,
        bool required,
        string? debugLabel,
        string? cacheKey)
    {
        // A blank or null id falls back to "material_texture". Otherwise the id is trimmed.
        Id = string.IsNullOrWhiteSpace(id) ? "material_texture" : id.Trim();
        Path = path ?? string.Empty;
        Rgba = rgba;
        Width = width;
        Height = height;
        Required = required;
        // Falls back to the already-normalized Id, so Id must be assigned first.
        DebugLabel = string.IsNullOrWhiteSpace(debugLabel) ? Id : debugLabel.Trim();
        // Assigned last, because BuildDefaultCacheKey reads Path, Id, Width, Height and Rgba,
        // which must already be set.
        CacheKey = string.IsNullOrWhiteSpace(cacheKey) ? BuildDefaultCacheKey() : cacheKey.Trim();
    }

    public string Id { get; }
    public string Path { get; }
    public byte[]? Rgba { get; }
    public int Width { get; }
    public int Height { get; }
    public bool Required { get; }
    public string DebugLabel { get; }
    public string CacheKey { get; }
    public bool IsPathBacked => !string.IsNullOrWhiteSpace(Path);
    public bool IsRgbaBacked => Rgba != null && Width > 0 && Height > 0;

    /// <summary>
    /// The path is not validated. A null or blank path yields a reference that is neither
    /// path-backed nor RGBA-backed, whose default key is "rgba:&lt;id&gt;:0x0:0".
    /// </summary>
    public static MaterialTextureRef FromPath(string id, string path, bool required = false, string? debugLabel = null, string? cacheKey = null)
        => new(id, path, null, 0, 0, required, debugLabel, cacheKey);

    public static MaterialTextureRef FromRgba(string id, byte[] rgba, int width, int height, bool required = false, string? debugLabel = null, string? cacheKey = null)
    {
        if (rgba == null) throw new ArgumentNullException(nameof(rgba));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        // The buffer must be exactly tightly packed RGBA; for example, 2x2 needs 16 bytes. The
        // array is stored by reference, not copied.
        if (rgba.Length != checked(width * height * 4)) throw new ArgumentException("RGBA texture length must be width * height * 4.", nameof(rgba));
        // The constructor turns the null path into an empty string, so IsPathBacked is false.
        return new MaterialTextureRef(id, null!, rgba, width, height, required, debugLabel, cacheKey);
    }

    private string BuildDefaultCacheKey()
    {
        // GetFullPath followed by lowercasing maps relative and differently cased spellings of the
        // same file to one key. The relative form is resolved against the current directory.
        if (IsPathBacked)
            return "path:" + System.IO.Path.GetFullPath(Path).ToLowerInvariant();
        // For example, id "atlas" with a 4x2 buffer gives "rgba:atlas:4x2:32".
        return $"rgba:{Id}:{Width}x{Height}:{Rgba?.Length ?? 0}";
    }
}
