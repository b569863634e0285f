/*
 * Defines immutable descriptions of GPU render passes. GpuKernelSurfacePass carries a kernel file
 * suffix, optional constant-buffer bytes, a debug label, HeroFx pass metadata, material bindings,
 * temporal-history settings and surface-graph read/write flags. Its full constructor trims the
 * suffix and label, stores blank history keys as empty, and clamps history strength and decay into
 * 0..1. Its With methods rebuild the struct through that constructor with one group of settings
 * replaced, so the same normalization runs again. GpuMaterialSurfacePass is a smaller class
 * holding a suffix, constants, a label and material bindings that are never null.
 */
using System;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Being a struct, default(GpuKernelSurfacePass) skips every constructor, which leaves
/// KernelFileSuffix and DebugLabel null and the pass index 0 rather than -1.
/// </summary>
public readonly struct GpuKernelSurfacePass
{
    public string KernelFileSuffix { get; }
    /// <summary>
    /// Holds the caller's array reference as passed; neither the constructor nor the With methods
    /// make a copy of it.
    /// </summary>
    public byte[]? ConstantBufferData { get; }
    public string DebugLabel { get; }
    public int HeroFxPassIndex { get; }
    public int HeroFxPassRole { get; }
    public int HeroFxOutputKind { get; }
    public double HeroFxOutputContractHash { get; }
    public bool HeroFxSemanticOutput { get; }
    public bool RequiresSurfaceChain { get; }
    public bool RequiresDebugExport { get; }
    public MaterialBindingSet? MaterialBindings { get; }
    /// <summary>
    /// False both when there are no bindings and when the binding set has no explicit textures.
    /// </summary>
    public bool HasMaterialBindings => MaterialBindings is { HasExplicitTextures: true };
    public string? TemporalHistoryKey { get; }
    public double TemporalHistoryStrength { get; }
    public double TemporalHistoryDecay { get; }
    public bool TemporalHistoryReset { get; }
    /// <summary>
    /// The constructor stores an empty string for a null or blank key, so this is false in that
    /// case; both temporal-history surface flags below follow this value.
    /// </summary>
    public bool UsesTemporalHistory => !string.IsNullOrWhiteSpace(TemporalHistoryKey);
    public bool HeroFxSurfaceGraphEnabled { get; }
    public int HeroFxSurfaceGraphPassKind { get; }
    public bool HeroFxReadsOriginalSource { get; }
    public bool HeroFxReadsFieldSurface { get; }
    public bool HeroFxWritesFieldSurface { get; }
    public bool HeroFxReadsSubjectMaskSurface { get; }
    public bool HeroFxWritesSubjectMaskSurface { get; }
    public bool HeroFxReadsTemporalHistorySurface => UsesTemporalHistory;
    public bool HeroFxWritesTemporalHistorySurface => UsesTemporalHistory;

    /// <summary>
    /// Marks the pass as having no HeroFx index (-1), with zero role, output kind and contract
    /// hash, and every other option at its default.
    /// </summary>
    public GpuKernelSurfacePass(
        string kernelFileSuffix,
        byte[]? constantBufferData = null,
        string? debugLabel = null)
        : this(kernelFileSuffix, constantBufferData, debugLabel, heroFxPassIndex: -1, heroFxPassRole: 0, heroFxOutputKind: 0, heroFxOutputContractHash: 0d)
    {
    }

    public GpuKernelSurfacePass(
        string kernelFileSuffix,
        byte[]? constantBufferData,
        string? debugLabel,
        int heroFxPassIndex,
        int heroFxPassRole,
        int heroFxOutputKind,
        double heroFxOutputContractHash,
        bool heroFxSemanticOutput = false,
        bool requiresSurfaceChain = false,
        bool requiresDebugExport = false,
        MaterialBindingSet? materialBindings = null,
        string? temporalHistoryKey = null,
        double temporalHistoryStrength = 0d,
        double temporalHistoryDecay = 0d,
        bool temporalHistoryReset = false,
        bool heroFxSurfaceGraphEnabled = false,
        int heroFxSurfaceGraphPassKind = 0,
        bool heroFxReadsOriginalSource = false,
        bool heroFxReadsFieldSurface = false,
        bool heroFxWritesFieldSurface = false,
        bool heroFxReadsSubjectMaskSurface = false,
        bool heroFxWritesSubjectMaskSurface = false)
    {
        // A whitespace-only suffix is rejected as well as null or empty.
        if (string.IsNullOrWhiteSpace(kernelFileSuffix))
        {
            throw new ArgumentException("Kernel suffix is required.", nameof(kernelFileSuffix));
        }

        KernelFileSuffix = kernelFileSuffix.Trim();
        ConstantBufferData = constantBufferData;
        // For example, suffix " blur.ps " with no label gives "blur.ps" for both the suffix and
        // the label.
        DebugLabel = string.IsNullOrWhiteSpace(debugLabel) ? KernelFileSuffix : debugLabel.Trim();
        HeroFxPassIndex = heroFxPassIndex;
        HeroFxPassRole = heroFxPassRole;
        HeroFxOutputKind = heroFxOutputKind;
        HeroFxOutputContractHash = heroFxOutputContractHash;
        HeroFxSemanticOutput = heroFxSemanticOutput;
        RequiresSurfaceChain = requiresSurfaceChain;
        RequiresDebugExport = requiresDebugExport;
        MaterialBindings = materialBindings;
        TemporalHistoryKey = string.IsNullOrWhiteSpace(temporalHistoryKey) ? string.Empty : temporalHistoryKey.Trim();
        // For example, a strength of 1.4 is stored as 1 and a decay of -0.2 is stored as 0.
        TemporalHistoryStrength = Math.Clamp(temporalHistoryStrength, 0d, 1d);
        TemporalHistoryDecay = Math.Clamp(temporalHistoryDecay, 0d, 1d);
        TemporalHistoryReset = temporalHistoryReset;
        HeroFxSurfaceGraphEnabled = heroFxSurfaceGraphEnabled;
        HeroFxSurfaceGraphPassKind = heroFxSurfaceGraphPassKind;
        HeroFxReadsOriginalSource = heroFxReadsOriginalSource;
        HeroFxReadsFieldSurface = heroFxReadsFieldSurface;
        HeroFxWritesFieldSurface = heroFxWritesFieldSurface;
        HeroFxReadsSubjectMaskSurface = heroFxReadsSubjectMaskSurface;
        HeroFxWritesSubjectMaskSurface = heroFxWritesSubjectMaskSurface;
    }

    /// <summary>
    /// Because DebugLabel is already set, it carries over unchanged, and every field except the
    /// bindings is copied.
    /// </summary>
    public GpuKernelSurfacePass WithMaterialBindings(MaterialBindingSet? materialBindings)
    {
        return new GpuKernelSurfacePass(
            KernelFileSuffix,
            ConstantBufferData,
            DebugLabel,
            HeroFxPassIndex,
            HeroFxPassRole,
            HeroFxOutputKind,
            HeroFxOutputContractHash,
            HeroFxSemanticOutput,
            RequiresSurfaceChain,
            RequiresDebugExport,
            materialBindings,
            TemporalHistoryKey,
            TemporalHistoryStrength,
            TemporalHistoryDecay,
            TemporalHistoryReset,
            HeroFxSurfaceGraphEnabled,
            HeroFxSurfaceGraphPassKind,
            HeroFxReadsOriginalSource,
            HeroFxReadsFieldSurface,
            HeroFxWritesFieldSurface,
            HeroFxReadsSubjectMaskSurface,
            HeroFxWritesSubjectMaskSurface);
    }

    /// <summary>
    /// The new key, strength and decay go through the constructor's trimming and clamping again.
    /// </summary>
    public GpuKernelSurfacePass WithTemporalHistory(
        string? key,
        double strength,
        double decay,
        bool reset)
    {
        return new GpuKernelSurfacePass(
            KernelFileSuffix,
            ConstantBufferData,
            DebugLabel,
            HeroFxPassIndex,
            HeroFxPassRole,
            HeroFxOutputKind,
            HeroFxOutputContractHash,
            HeroFxSemanticOutput,
            RequiresSurfaceChain,
            RequiresDebugExport,
            MaterialBindings,
            key,
            strength,
            decay,
            reset,
            HeroFxSurfaceGraphEnabled,
            HeroFxSurfaceGraphPassKind,
            HeroFxReadsOriginalSource,
            HeroFxReadsFieldSurface,
            HeroFxWritesFieldSurface,
            HeroFxReadsSubjectMaskSurface,
            HeroFxWritesSubjectMaskSurface);
    }

    /// <summary>
    /// Always sets the surface-graph flag to true. The two subject-mask flags default to false, so
    /// a caller that omits them clears any values set earlier.
    /// </summary>
    public GpuKernelSurfacePass WithHeroFxSurfaceGraph(
        int passKind,
        bool readsOriginalSource,
        bool readsFieldSurface,
        bool writesFieldSurface,
        bool readsSubjectMaskSurface = false,
        bool writesSubjectMaskSurface = false)
    {
        return new GpuKernelSurfacePass(
            KernelFileSuffix,
            ConstantBufferData,
            DebugLabel,
            HeroFxPassIndex,
            HeroFxPassRole,
            HeroFxOutputKind,
            HeroFxOutputContractHash,
            HeroFxSemanticOutput,
            RequiresSurfaceChain,
            RequiresDebugExport,
            MaterialBindings,
            TemporalHistoryKey,
            TemporalHistoryStrength,
            TemporalHistoryDecay,
            TemporalHistoryReset,
            heroFxSurfaceGraphEnabled: true,
            heroFxSurfaceGraphPassKind: passKind,
            heroFxReadsOriginalSource: readsOriginalSource,
            heroFxReadsFieldSurface: readsFieldSurface,
            heroFxWritesFieldSurface: writesFieldSurface,
            heroFxReadsSubjectMaskSurface: readsSubjectMaskSurface,
            heroFxWritesSubjectMaskSurface: writesSubjectMaskSurface);
    }
}

/// <summary>
/// Unlike the struct, this class has no HeroFx, temporal-history or surface-graph settings.
/// </summary>
public sealed class GpuMaterialSurfacePass
{
    public GpuMaterialSurfacePass(
        string kernelFileSuffix,
        byte[]? constantBufferData = null,
        string? debugLabel = null,
        MaterialBindingSet? materialBindings = null)
    {
        if (string.IsNullOrWhiteSpace(kernelFileSuffix))
            throw new ArgumentException("Kernel suffix is required.", nameof(kernelFileSuffix));

        KernelFileSuffix = kernelFileSuffix.Trim();
        ConstantBufferData = constantBufferData;
        DebugLabel = string.IsNullOrWhiteSpace(debugLabel) ? KernelFileSuffix : debugLabel.Trim();
        // A null argument is replaced with MaterialBindingSet.Empty, so readers of
        // MaterialBindings need no null check.
        MaterialBindings = materialBindings ?? MaterialBindingSet.Empty;
    }

    public string KernelFileSuffix { get; }
    public byte[]? ConstantBufferData { get; }
    public string DebugLabel { get; }
    public MaterialBindingSet MaterialBindings { get; }
}
