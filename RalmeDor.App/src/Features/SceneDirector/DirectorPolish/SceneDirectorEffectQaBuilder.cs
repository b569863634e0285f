/*
 * Summarises the enabled local effects that the session controller currently shows into one QA
 * answer: a headline, a detail line, a suggested next step and four status chips. Build filters
 * the visible events once and counts them four ways: integrated, contract-signalled, placement or
 * caption risky, and active at the playhead. Every helper then works only from those counts, the
 * preview state or the story's render override. The helpers check their conditions in a fixed
 * order and return on the first match, so the order decides which message wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

/// <summary>
/// Turns effect-foundation metadata into a small, request-facing QA answer.
/// It does not replace a visual audit; it keeps creators honest about whether
/// a SceneDirector look is preview-only, integrated, or render-hook armed.
/// </summary>
public sealed class SceneDirectorEffectQaBuilder
{
    /// <summary>
    /// Effect ids treated as integrated hero looks. Matching is ordinal and ignores case, and every
    /// id here also counts as a contract signal.
    /// </summary>
    private static readonly string[] IntegratedHeroEffects =
    {
        "VS|SD.Local.PowerSurge",
        "VS|SD.Local.UnstableLight",
        "VS|SD.Local.RevealPulse",
        "VS|SD.Local.DustBurst",
        "VS|SD.Local.OminousPulse",
        "VS|SD.Local.AttentionSweep"
    };

    public SceneDirectorEffectQaSummary Build(
        SceneDirectorSessionController controller,
        VideoStoryCardData story)
    {
        // The null-conditional read keeps a null controller from throwing before the guard. Either
        // null yields the shared Empty summary.
        var timeline = controller?.ActiveTimeline;
        if (controller is null || timeline is null)
        {
            return SceneDirectorEffectQaSummary.Empty;
        }

        var visibleEvents = controller.GetVisibleEvents();
        var localEvents = visibleEvents
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => x.IsEnabled)
            .ToList();

        var integrated = localEvents.Count(IsIntegratedHeroEffect);
        var contractReady = localEvents.Count(HasContractSignal);
        var risky = localEvents.Count(IsPlacementOrCaptionRisky);
        // Unlike the other counts, this one spans every enabled visible event, not only local
        // effects, whose time range contains the playhead.
        var activeNow = visibleEvents.Count(x => x.IsEnabled && x.ContainsTime(controller.SessionState.PlayheadSeconds));

        var previewChip = BuildPreviewChip(controller.SessionState.Preview);
        var renderChip = BuildRenderChip(story, controller);
        var qualityChip = BuildQualityChip(localEvents.Count, integrated, contractReady, risky, activeNow);
        var integrationChip = BuildIntegrationChip(localEvents.Count, integrated, contractReady);

        // For example, 2 integrated looks out of 3 gives "Integrated FX QA: 2/3 look(s) on new
        // contract".
        var headline = localEvents.Count == 0
            ? "Integrated FX QA: no local looks"
            : $"Integrated FX QA: {integrated}/{localEvents.Count} look(s) on new contract";

        var detail = BuildDetail(localEvents.Count, integrated, contractReady, risky, activeNow);
        var suggested = BuildAction(localEvents.Count, integrated, risky, activeNow, story);

        return new SceneDirectorEffectQaSummary(
            headline,
            detail,
            suggested,
            new[]
            {
                integrationChip,
                previewChip,
                renderChip,
                qualityChip
            });
    }

    /// <summary>
    /// For 2 contract signals, 1 active layer and no risk, this returns "2 contract signal(s) · 1
    /// active layer(s) at playhead · no obvious placement warning.".
    /// </summary>
    private static string BuildDetail(int localCount, int integrated, int contractReady, int risky, int activeNow)
    {
        if (localCount == 0)
        {
            return "No local effects are active yet. Add one integrated look, then check whether it sits inside the medium.";
        }

        var riskText = risky > 0
            ? $" · {risky} placement/risk warning(s)"
            : " · no obvious placement warning";

        return $"{contractReady} contract signal(s) · {activeNow} active layer(s) at playhead{riskText}.";
    }

    /// <summary>
    /// The checks run in priority order: no looks, non-integrated looks, risk, busy playhead, then
    /// the render override. With 4 integrated looks, no risk and 5 active layers, the busy-layer
    /// message wins before the override is checked.
    /// </summary>
    private static string BuildAction(
        int localCount,
        int integrated,
        int risky,
        int activeNow,
        VideoStoryCardData? story)
    {
        if (localCount == 0)
        {
            return "Try PowerSurge or RevealPulse on a real target first.";
        }

        if (integrated < localCount)
        {
            return "Prefer integrated SD hero looks until Wave 8 audits the full shader set.";
        }

        if (risky > 0)
        {
            return "Use Pull Into Video / Caption-safe before final render.";
        }

        // activeNow can include non-local events, so timelines with several other layers can
        // trigger this even with few local looks.
        if (activeNow > 3)
        {
            return "Layer count is busy here. Solo or simplify before rendering.";
        }

        // This also applies when story is null, because the comparison with true fails.
        if (story?.SceneDirectorRenderOverrideEnabled != true)
        {
            return "Apply SD before final render so integrated FX are committed.";
        }

        return "Ready for a 1-second render probe or final readiness check.";
    }

    /// <summary>
    /// Because HasContractSignal counts every integrated look, contractReady is never below
    /// integrated. With 3 looks of which 2 are integrated, the result is "Mixed FX 2/3".
    /// </summary>
    private static SceneDirectorCommandChip BuildIntegrationChip(int localCount, int integrated, int contractReady)
    {
        if (localCount == 0)
        {
            return new SceneDirectorCommandChip("Integrated FX waiting", SceneDirectorCommandChipTone.Neutral);
        }

        if (integrated == localCount && contractReady >= localCount)
        {
            return new SceneDirectorCommandChip("Integrated FX armed", SceneDirectorCommandChipTone.Good);
        }

        if (integrated > 0)
        {
            return new SceneDirectorCommandChip($"Mixed FX {integrated}/{localCount}", SceneDirectorCommandChipTone.Warning);
        }

        return new SceneDirectorCommandChip("Legacy FX path", SceneDirectorCommandChipTone.Warning);
    }

    private static SceneDirectorCommandChip BuildPreviewChip(SceneDirectorPreviewState? preview)
    {
        if (preview is null || !preview.HasVisiblePreview)
        {
            return new SceneDirectorCommandChip("Preview not active", SceneDirectorCommandChipTone.Neutral);
        }

        // The rendered effect id falls back to the preview effect id when it is null. This check
        // comes before the generic rendered case, so an integrated look gets Good rather than
        // Strong.
        if (preview.HasRenderedPreview && IsIntegratedHeroEffect(preview.RenderedPreviewEffectId ?? preview.PreviewEffectId))
        {
            return new SceneDirectorCommandChip("Integrated preview", SceneDirectorCommandChipTone.Good);
        }

        // A rendered transition preview alone also counts as a real preview.
        if (preview.HasRenderedPreview || preview.HasRenderedTransitionPreview)
        {
            return new SceneDirectorCommandChip("Real preview", SceneDirectorCommandChipTone.Strong);
        }

        return new SceneDirectorCommandChip("Proxy preview", SceneDirectorCommandChipTone.Warning);
    }

    private static SceneDirectorCommandChip BuildRenderChip(VideoStoryCardData? story, SceneDirectorSessionController controller)
    {
        // An armed override takes precedence even when changes are still unsaved.
        if (story?.SceneDirectorRenderOverrideEnabled == true)
        {
            return new SceneDirectorCommandChip("Render SD armed", SceneDirectorCommandChipTone.Good);
        }

        // Either the session's dirty flag or unsaved timeline changes are enough to report a
        // pending apply.
        if (controller.SessionState.IsDirty || controller.ActiveTimeline?.HasUnsavedChanges == true)
        {
            return new SceneDirectorCommandChip("Apply pending", SceneDirectorCommandChipTone.Warning);
        }

        return new SceneDirectorCommandChip("Render Hook active", SceneDirectorCommandChipTone.Neutral);
    }

    private static SceneDirectorCommandChip BuildQualityChip(int localCount, int integrated, int contractReady, int risky, int activeNow)
    {
        if (localCount == 0)
        {
            return new SceneDirectorCommandChip("QA waiting", SceneDirectorCommandChipTone.Neutral);
        }

        // Risk or more than three active layers outranks a fully integrated set, so the clean
        // state needs both conditions to pass.
        if (risky > 0 || activeNow > 3)
        {
            return new SceneDirectorCommandChip("QA needs check", SceneDirectorCommandChipTone.Warning);
        }

        if (integrated == localCount && contractReady >= Math.Max(1, localCount))
        {
            return new SceneDirectorCommandChip("QA clean", SceneDirectorCommandChipTone.Good);
        }

        return new SceneDirectorCommandChip("QA partial", SceneDirectorCommandChipTone.Warning);
    }

    /// <summary>
    /// A look counts as contract-ready when either metadata source carries a positive contract
    /// version, or when its id is in the integrated list.
    /// </summary>
    private static bool HasContractSignal(SceneDirectorLocalEffectEvent sceneEvent)
    {
        return Read(sceneEvent.NumericParams, "sdApplicationContractVersion") > 0
            || Read(sceneEvent.ProjectionNumericMetadata, "sdApplicationContractVersion") > 0
            || IsIntegratedHeroEffect(sceneEvent);
    }

    /// <summary>
    /// A flag counts only when its value is strictly above 0.5, so 1 trips it and 0.5 does not. The
    /// plain captionRisk key is read only from NumericParams.
    /// </summary>
    private static bool IsPlacementOrCaptionRisky(SceneDirectorLocalEffectEvent sceneEvent)
    {
        return Read(sceneEvent.NumericParams, "sceneDirectorMostlyOutsideVideo") > 0.5
            || Read(sceneEvent.ProjectionNumericMetadata, "sceneDirectorMostlyOutsideVideo") > 0.5
            || Read(sceneEvent.NumericParams, "sdCaptionRisk") > 0.5
            || Read(sceneEvent.ProjectionNumericMetadata, "sdCaptionRisk") > 0.5
            || Read(sceneEvent.NumericParams, "captionRisk") > 0.5;
    }

    private static bool IsIntegratedHeroEffect(SceneDirectorLocalEffectEvent sceneEvent)
    {
        return IsIntegratedHeroEffect(sceneEvent.EffectId);
    }

    private static bool IsIntegratedHeroEffect(string? effectId)
    {
        return IntegratedHeroEffects.Any(x => string.Equals(x, effectId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null dictionary, a missing key or a NaN value all read as 0, which keeps every threshold
    /// check above false for absent data.
    /// </summary>
    private static double Read(Dictionary<string, double> values, string key)
    {
        return values is not null
               && values.TryGetValue(key, out var value)
               && !double.IsNaN(value)
            ? value
            : 0;
    }
}
