/*
 * Checks at startup that fixed lists of motion and atmosphere effect keys declare the capability
 * flags each group needs. It also checks that none of these keys allows audio timing, while the
 * beat punch key does. Each failed check adds one issue string to a shared list, and the issue
 * count sets the status. The method also counts how many registry profiles carry the shader
 * context, source preserving, support texture and audio timing flags. After logging one health
 * line, it forces a parity snapshot so both lines appear together.
 */
using Serilog;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.VisualEffects;

internal static class SharedVisualEffectStartupHealthGate
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SharedVisualEffectStartupHealthGate));
    /// <summary>
    /// Both the | and the . spellings of the keys are listed, and each is checked on its own, so
    /// every spelling that lacks flags adds its own issue.
    /// </summary>
    private static readonly string[] MotionEffects =
    {
        "VS|BaseMotion",
        "VS.BaseMotion.ps",
        "VS.BaseMotion.DeepMotion.ps",
        "VS.DeepMotionFlow.ps",
        "VS|Motion.DeepMotionFlow"
    };

    private static readonly string[] AtmosphereEffects =
    {
        "VS|SD.Ambient.Dust",
        "VS|SD.Ambient.HeatHaze",
        "VS|SD.Ambient.FrostLens",
        "VS|SD.Ambient.Wind"
    };

    public static void LogStartupHealth()
    {
        // The snapshot only feeds the counts below; the group checks query the registry key by
        // key.
        var profiles = EffectRegistry.GetCapabilitySnapshot().ToArray();
        var issues = new List<string>();
        EvaluateGroup("Motion", MotionEffects, RequiredMotionFlags(), issues);
        EvaluateGroup("Atmosphere", AtmosphereEffects, RequiredAtmosphereFlags(), issues);
        EvaluateAudioGate(issues);

        var shaderContext = profiles.Count(x => x.Has(EffectCapabilityFlags.ShaderDataContext));
        var sourcePreserving = profiles.Count(x => x.Has(EffectCapabilityFlags.SourcePreserving));
        var supportTextures = profiles.Count(x => x.Has(EffectCapabilityFlags.SupportTextures));
        var audioProfiles = profiles.Count(x => x.Has(EffectCapabilityFlags.AudioTiming));

        // Zero issues give PASS, one to three give WARN, and more give FAIL; for example, two
        // missing-flag issues give WARN and four give FAIL.
        var status = issues.Count == 0 ? "PASS" : issues.Count <= 3 ? "WARN" : "FAIL";
        // Only the first eight issues are written, although the status counts all of them.
        Log.Information(
            "[SHARED_VISUAL_SYSTEM_HEALTH] Status={Status} Profiles={Profiles} ShaderContext={ShaderContext} SourcePreserving={SourcePreserving} SupportTextures={SupportTextures} AudioTimingProfiles={AudioTimingProfiles} Issues={Issues}",
            status,
            profiles.Length,
            shaderContext,
            sourcePreserving,
            supportTextures,
            audioProfiles,
            issues.Count == 0 ? "None" : string.Join(" | ", issues.Take(8)));
        SharedVisualEffectParityDiagnostics.LogStartupParitySnapshot("startup-health");
    }

    private static void EvaluateGroup(string group, IEnumerable<string> effectIds, EffectCapabilityFlags required, List<string> issues)
    {
        foreach (var effectId in effectIds)
        {
            var profile = EffectRegistry.GetEffectKeyCapabilityProfile(effectId);
            // Missing is the set of required flags the profile does not declare; for example, a
            // motion key lacking only TabletSafe and Bounded logs those two flags as Missing.
            if ((profile.Flags & required) != required)
            {
                var missing = required & ~profile.Flags;
                issues.Add($"{group}:{effectId}:Missing={missing}");
            }
        }
    }

    private static void EvaluateAudioGate(List<string> issues)
    {
        // Every key in both groups must refuse audio timing, and each key that allows it adds one
        // issue.
        foreach (var effectId in MotionEffects.Concat(AtmosphereEffects))
        {
            var profile = EffectRegistry.GetEffectKeyCapabilityProfile(effectId);
            if (profile.AllowsAudioTiming)
            {
                issues.Add($"AudioGate:{effectId}:AudioTimingNotAllowedForVisualOnlyPath");
            }
        }

        // The opposite check: the beat punch key must allow audio timing, otherwise one issue is
        // added.
        var beatProfile = EffectRegistry.GetEffectKeyCapabilityProfile("VS|SD.Beat.Punch");
        if (!beatProfile.AllowsAudioTiming)
        {
            issues.Add("AudioGate:VS|SD.Beat.Punch:BeatAudioTimingMissing");
        }
    }

    private static EffectCapabilityFlags RequiredMotionFlags()
    {
        return EffectCapabilityFlags.ShaderDataContext |
               EffectCapabilityFlags.Motion |
               EffectCapabilityFlags.MobileSafe |
               EffectCapabilityFlags.TabletSafe |
               EffectCapabilityFlags.Bounded |
               EffectCapabilityFlags.SourcePreserving |
               EffectCapabilityFlags.VisualOnly;
    }

    private static EffectCapabilityFlags RequiredAtmosphereFlags()
    {
        // Atmosphere keys need every motion flag plus four more, so an atmosphere key that lacks a
        // motion flag is reported under the Atmosphere group.
        return RequiredMotionFlags() |
               EffectCapabilityFlags.SupportTextures |
               EffectCapabilityFlags.Volumetric |
               EffectCapabilityFlags.Atmosphere |
               EffectCapabilityFlags.Protection;
    }
}
