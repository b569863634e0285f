using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Per-job record of which slides ran their effect on the GPU and which fell back to the CPU,
/// plus the Scene Director local effects found on the slides and their diagnostic gate.
/// </summary>
public sealed class GpuEffectIslandReport
{
    private const string SceneDirectorLocalEffectPrefix = "VS|SD.Local.";
    private readonly List<GpuEffectIslandSlideRecord> _slides = new();
    private readonly object _sync = new();

    public IReadOnlyList<GpuEffectIslandSlideRecord> Slides
    {
        get { lock (_sync) return _slides.ToList(); }
    }

    public bool HasGpuExecution
    {
        get { lock (_sync) return _slides.Any(x => x.UsedGpu); }
    }

    public int CpuFallbackCount
    {
        get { lock (_sync) return _slides.Count(x => x.UsedCpuFallback); }
    }

    /// <summary>
    /// Backend of the first slide that ran on the GPU; empty when none did.
    /// </summary>
    public string BackendName
    {
        get { lock (_sync) return _slides.FirstOrDefault(x => x.UsedGpu)?.BackendName ?? string.Empty; }
    }

    public IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord> SceneDirectorLocalEffects { get; private set; } = Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>();
    public string[] SceneDirectorLocalEffectIds { get; private set; } = Array.Empty<string>();
    public SceneDirectorDiagnosticGateReport? SceneDirectorDiagnosticGate { get; private set; }

    /// <summary>
    /// Adds a slide record, replacing an earlier record of the same slide (by id, or by index when
    /// the slide has no id).
    /// </summary>
    public void Record(GpuEffectIslandSlideRecord record)
    {
        if (record == null) return;
        lock (_sync)
        {
            _slides.RemoveAll(x => string.IsNullOrEmpty(record.SlideId)
                ? x.SlideIndex == record.SlideIndex && string.IsNullOrEmpty(x.SlideId)
                : string.Equals(x.SlideId, record.SlideId, StringComparison.Ordinal));
            _slides.Add(record);
        }
    }

    public void MarkCpuFallback(int slideIndex, SlideRenderInfo? slide, string reason)
    {
        Record(new GpuEffectIslandSlideRecord
        {
            SlideIndex = slideIndex,
            SlideId = slide?.Id ?? string.Empty,
            EffectId = slide?.EffectId ?? string.Empty,
            EffectType = slide?.CardEffectType?.ToString() ?? string.Empty,
            GpuCandidate = true,
            UsedGpu = false,
            UsedCpuFallback = true,
            Decision = "CpuFallback",
            Reason = string.IsNullOrWhiteSpace(reason) ? "GPU effect path unavailable." : reason.Trim()
        });
    }

    /// <summary>
    /// Builds one diagnostic record per Scene Director local effect slide (effect id prefix
    /// "VS|SD.Local."), with timeline positions summed from the slide durations, then evaluates
    /// the diagnostic gate over them.
    /// </summary>
    public void CaptureSceneDirectorLocalEffectsFromSlides(IReadOnlyList<SlideRenderInfo>? slides)
    {
        var records = new List<SceneDirectorLocalEffectDiagnosticRecord>();
        double cursor = 0;
        var list = slides ?? Array.Empty<SlideRenderInfo>();
        for (int i = 0; i < list.Count; i++)
        {
            var slide = list[i];
            if (slide == null) continue;
            double duration = Math.Max(0, slide.DurationSeconds);
            string effectId = slide.EffectId ?? string.Empty;
            if (effectId.StartsWith(SceneDirectorLocalEffectPrefix, StringComparison.OrdinalIgnoreCase))
                records.Add(BuildRecord(i, slide, effectId, cursor, duration));
            cursor += duration;
        }

        SceneDirectorLocalEffects = records;
        SceneDirectorLocalEffectIds = records
            .Select(x => x.EffectId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        SceneDirectorDiagnosticGate = SceneDirectorDiagnosticGateReport.Evaluate(records);
    }

    private static SceneDirectorLocalEffectDiagnosticRecord BuildRecord(int index, SlideRenderInfo slide, string effectId, double start, double duration)
    {
        var p = slide.EffectParams ?? new Dictionary<string, double>();
        double previewPlan = Read(p, "SceneDirectorPreviewActualPlanHash");
        double finalPlan = Read(p, "SceneDirectorFinalActualPlanHash");
        double previewEvents = Read(p, "SceneDirectorPreviewEventSetHash");
        double finalEvents = Read(p, "SceneDirectorFinalEventSetHash");
        double previewLayers = Read(p, "SceneDirectorPreviewLayerSetHash");
        double finalLayers = Read(p, "SceneDirectorFinalLayerSetHash");
        double previewSupport = Read(p, "SceneDirectorPreviewSupportBundleHash");
        double finalSupport = Read(p, "SceneDirectorFinalSupportBundleHash");

        return new SceneDirectorLocalEffectDiagnosticRecord
        {
            SlideIndex = index,
            SlideId = slide.Id ?? string.Empty,
            EffectId = effectId,
            StartSeconds = 0,
            EndSeconds = duration,
            DurationSeconds = duration,
            GlobalStartSeconds = start,
            GlobalEndSeconds = start + duration,
            PreviewActualPlanHash = previewPlan,
            FinalActualPlanHash = finalPlan,
            PreviewEventSetHash = previewEvents,
            FinalEventSetHash = finalEvents,
            PreviewLayerSetHash = previewLayers,
            FinalLayerSetHash = finalLayers,
            PreviewSupportBundleHash = previewSupport,
            FinalSupportBundleHash = finalSupport,
            PreviewProofAvailable = previewPlan != 0,
            FinalProofAvailable = p.TryGetValue("SceneDirectorFinalProofAvailable", out var finalProof) ? finalProof >= 0.5 : finalPlan != 0,
            PreviewFinalPlanMatched = previewPlan != 0 && previewPlan == finalPlan,
            PreviewFinalEventSetMatched = previewEvents == finalEvents,
            PreviewFinalLayerSetMatched = previewLayers == finalLayers,
            SupportBundleMatched = previewSupport == finalSupport
        };
    }

    private static double Read(Dictionary<string, double> values, string key)
        => values.TryGetValue(key, out var v) && double.IsFinite(v) ? v : 0;
}
