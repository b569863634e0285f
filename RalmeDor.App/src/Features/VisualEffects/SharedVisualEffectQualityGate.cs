/*
 * Writes throttled proof log lines for a shared shader data context: an audio gate line, then
 * motion and atmosphere quality lines chosen from the capability flags and the effect id. For a
 * non-null context, LogContextProof tries the audio gate first. It then sends the context to the
 * motion proof, the atmosphere proof, both, or neither. Each proof works out a PASS or WARN status
 * from the context's flags and throttles by consumer, effect and status over twelve seconds, so a
 * change of status gets its own key. Nothing here changes the context; the results only reach the
 * log.
 */
using Serilog;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.VisualEffects;

internal static class SharedVisualEffectQualityGate
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SharedVisualEffectQualityGate));

    public static void LogContextProof(SharedShaderDataContext context)
    {
        if (context == null) return;

        var profile = context.CapabilityProfile;
        LogAudioGate(context);

        // An id that names an atmosphere kind gets only the atmosphere line. A profile with both
        // the Motion and Atmosphere flags and a neutral id gets both lines.
        if (IsMotionProfile(profile, context.EffectId))
        {
            LogMotionProof(context);
        }

        // Either the flag or a matching id is enough. An id match without the Atmosphere flag is
        // logged with VolumeOverlay false and status WARN.
        if (profile.Has(EffectCapabilityFlags.Atmosphere) || IsAtmosphereEffect(context.EffectId))
        {
            LogAtmosphereProof(context);
        }
    }

    private static void LogMotionProof(SharedShaderDataContext context)
    {
        var sourcePreserving = context.SourcePreserving;
        var mobileSafe = context.CapabilityProfile.Has(EffectCapabilityFlags.MobileSafe);
        var tabletSafe = context.CapabilityProfile.Has(EffectCapabilityFlags.TabletSafe);
        var bounded = context.CapabilityProfile.Has(EffectCapabilityFlags.Bounded);
        // Data counts as ready when confidence reaches 0.35 or the support textures are ready; for
        // example, confidence 0.2 with ready textures still counts. This value is only logged and
        // plays no part in the status.
        var dataReady = context.DataConfidence >= 0.35 || context.SupportTextures.Ready;
        // Status needs all four of source preservation, mobile safe, tablet safe and bounded;
        // confidence does not affect it.
        var status = sourcePreserving && mobileSafe && tabletSafe && bounded ? "PASS" : "WARN";

        if (!LogThrottle.ShouldLog($"MOTION_SHADER_QUALITY_PROOF|{context.Consumer}|{context.EffectId}|{status}", TimeSpan.FromSeconds(12), out _))
            return;

        Log.Information(
            "[MOTION_SHADER_QUALITY_PROOF] Status={Status} Consumer={Consumer} Effect={EffectId} SourcePreserving={SourcePreserving} MobileSafe={MobileSafe} TabletSafe={TabletSafe} QualityPolicy={QualityPolicy} DepthDataReady={DepthDataReady} QXReady={QXReady} Confidence={Confidence:0.###} DiagnosticMode=ContextOnly PixelDeltaMeasured=false Owner=HookTiming_Structure_SDVisuals_RenderExecutor",
            status,
            context.Consumer,
            context.EffectId,
            sourcePreserving,
            mobileSafe,
            tabletSafe,
            bounded,
            context.DataConfidence >= 0.35,
            dataReady,
            context.DataConfidence);
    }

    private static void LogAtmosphereProof(SharedShaderDataContext context)
    {
        var sourcePreserving = context.SourcePreserving;
        // Protection counts as ready from either the context's runtime flag or the declared
        // Protection capability.
        var protectionReady = context.ProtectionReady || context.CapabilityProfile.Has(EffectCapabilityFlags.Protection);
        var bounded = context.CapabilityProfile.Has(EffectCapabilityFlags.Bounded);
        var volume = context.CapabilityProfile.Has(EffectCapabilityFlags.Atmosphere);
        var status = sourcePreserving && protectionReady && bounded && volume ? "PASS" : "WARN";

        if (!LogThrottle.ShouldLog($"ATMOSPHERE_VOLUME_QUALITY_PROOF|{context.Consumer}|{context.EffectId}|{status}", TimeSpan.FromSeconds(12), out _))
            return;

        Log.Information(
            "[ATMOSPHERE_VOLUME_QUALITY_PROOF] Status={Status} Consumer={Consumer} Effect={EffectId} VolumeOverlay={VolumeOverlay} SourcePreserving={SourcePreserving} Protection={Protection} QualityPolicy={QualityPolicy} GlobalFilterPolicy=Blocked SupportMaps={SupportMaps} Confidence={Confidence:0.###} ProfessionalComposite=Expected DiagnosticMode=ContextOnly PixelDeltaMeasured=false",
            status,
            context.Consumer,
            context.EffectId,
            volume,
            sourcePreserving,
            protectionReady,
            bounded,
            context.SupportTextures.Ready,
            context.DataConfidence);
    }

    private static void LogAudioGate(SharedShaderDataContext context)
    {
        // Contexts that neither requested nor were allowed audio timing produce no audio line.
        if (!context.AudioTimingRequested && !context.AudioTimingAllowed) return;
        // Blocked takes precedence over allowed, so a context that is both reports PASS_BLOCKED. A
        // context that requested audio timing but is neither allowed nor blocked reports WARN.
        var status = context.AudioTimingBlocked ? "PASS_BLOCKED" : context.AudioTimingAllowed ? "PASS_ALLOWED" : "WARN";
        if (!LogThrottle.ShouldLog($"SHARED_AUDIO_GATE_PROOF|{context.Consumer}|{context.EffectId}|{status}", TimeSpan.FromSeconds(12), out _))
            return;

        Log.Information(
            "[SHARED_AUDIO_GATE_PROOF] Status={Status} Consumer={Consumer} Effect={EffectId} Requested={Requested} Allowed={Allowed} Blocked={Blocked} Flags={Flags}",
            status,
            context.Consumer,
            context.EffectId,
            context.AudioTimingRequested,
            context.AudioTimingAllowed,
            context.AudioTimingBlocked,
            context.CapabilityProfile.Flags);
    }

    private static bool IsMotionProfile(EffectCapabilityProfile profile, string effectId)
    {
        return profile.Has(EffectCapabilityFlags.Motion) &&
               !profile.Has(EffectCapabilityFlags.AudioTiming) &&
               !IsAtmosphereEffect(effectId);
    }

    private static bool IsAtmosphereEffect(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId)) return false;
        // Matching is by substring, ignoring case, so VS|SD.Ambient.Dust matches on Ambient, and
        // any id that contains Wind anywhere matches as well.
        return effectId.IndexOf("Ambient", StringComparison.OrdinalIgnoreCase) >= 0 ||
               effectId.IndexOf("Atmosphere", StringComparison.OrdinalIgnoreCase) >= 0 ||
               effectId.IndexOf("HeatHaze", StringComparison.OrdinalIgnoreCase) >= 0 ||
               effectId.IndexOf("FrostLens", StringComparison.OrdinalIgnoreCase) >= 0 ||
               effectId.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
