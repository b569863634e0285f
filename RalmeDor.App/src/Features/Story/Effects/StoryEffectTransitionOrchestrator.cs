using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects;

/// <summary>
/// Holds a transition or reveal segment within its envelope: intensity under the transition cap,
/// the next image's early presence under the target presence cap, and no stage escalation where
/// the envelope forbids it.
/// </summary>
public sealed class StoryEffectTransitionOrchestrator
{
    public void Apply(VideoStoryEffectSegment segment, StoryEffectEnvelope envelope)
    {
        if (segment == null || envelope == null)
            return;

        var p = segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var intensity = Math.Min(Get(p, "intensity", Get(p, "Intensity", envelope.TransitionIntensityCap)), envelope.TransitionIntensityCap);
        p["intensity"] = intensity;
        p["Intensity"] = intensity;
        p["nlrsTransitionIntensityCap"] = envelope.TransitionIntensityCap;
        p["nlrsTargetPresenceCap"] = envelope.TargetPresenceCap;
        // The three-stage transition reads its target preview from these keys, so both are held
        // under the presence cap.
        p["stageTargetPreview"] = Math.Min(Get(p, "stageTargetPreview", envelope.TargetPresenceCap), envelope.TargetPresenceCap);
        p["targetPresence"] = Math.Min(Get(p, "targetPresence", envelope.TargetPresenceCap), envelope.TargetPresenceCap);
        if (!envelope.AllowTransitionEscalation)
        {
            p["stagePressureIntensity"] = Math.Min(Get(p, "stagePressureIntensity", 1.0), 1.0);
            p["stageCommitIntensity"] = Math.Min(Get(p, "stageCommitIntensity", 1.0), 1.0);
        }

        p["nlrsTransitionEscalationAllowed"] = envelope.AllowTransitionEscalation ? 1.0 : 0.0;
        p["nlrsPassive"] = envelope.IsCtaPassive ? 1.0 : 0.0;
    }

    private static double Get(Dictionary<string, double> p, string key, double fallback)
        => p.TryGetValue(key, out var value) ? value : fallback;
}
