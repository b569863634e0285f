/*
 * Writes a folder of forensic debug files for one hero effect failure. The inputs are a numeric
 * diagnostics dictionary, a string metadata dictionary and an optional measured pixel delta.
 * Export is the only entry point: it returns early when reports are off, otherwise it creates a
 * per-job, per-event folder and runs each writer in a fixed order, and each writer produces one
 * small JSON, CSV, PGM or text file. All values pass through the Read helpers, so a missing key or
 * a non-finite number falls back to a default instead of throwing. JSON is built by hand, and the
 * last field of each object passes comma=false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal static class HeroFxGraphV2ForensicDebugExporter
{
    /// <summary>
    /// Returns the created folder path, or an empty string when forensic reports are switched off,
    /// so callers can tell whether anything was written. The path is root/job/event_effect_failure,
    /// with each segment passed through Safe. Calling again with the same ids reuses that folder,
    /// and File.WriteAllText replaces each file. Support maps go into a support_maps subfolder,
    /// while the snapshot exporter writes into the report folder itself.
    /// </summary>
    public static string Export(string rootFolder, string jobId, string eventId, string effectId, string failureCode, Dictionary<string, double> values, Dictionary<string, string> metadata, HeroFxGraphV2SupportMapBundle? maps, HeroFxGraphV2SupportBundleSnapshot? snapshot, HeroFxGraphV2PixelDeltaResult? pixelDelta, string packageKind, string source)
    {
        if (!HeroFxGraphV2DiagnosticsPathResolver.ForensicDebugReportsEnabled) return string.Empty;
        // The root is resolved from the raw jobId, before Safe sanitizes it for the folder segment
        // below.
        rootFolder = HeroFxGraphV2DiagnosticsPathResolver.ResolveForensicRoot(rootFolder, jobId);
        string safeJob = Safe(jobId, "job");
        string safeEvent = Safe(eventId, "event");
        string safeEffect = Safe(effectId, "effect");
        string safeFailure = Safe(failureCode, "warn");
        string? folder = Path.Combine(rootFolder, safeJob, safeEvent + "_" + safeEffect + "_" + safeFailure);
        // Must run before any writer, since they all write straight into this folder; it also
        // succeeds when the folder already exists.
        Directory.CreateDirectory(folder);
        WriteManifest(folder, jobId, eventId, effectId, failureCode, values, metadata, pixelDelta, packageKind, source);
        WriteTargetScope(folder, values, metadata);
        WritePixelDelta(folder, pixelDelta, values);
        WritePreviewFinalDiff(folder, values, metadata);
        WriteTemporalTrace(folder, values);
        WriteMultiPassTrace(folder, values);
        WriteEvidenceProof(folder, values);
        WriteOverlayPlaceholders(folder, values, failureCode);
        if (maps != null) HeroFxGraphV2SupportMapDebugExporter.Export(Path.Combine(folder, "support_maps"), maps);
        if (snapshot != null) HeroFxGraphV2SupportSnapshotDebugExporter.Export(folder, snapshot);
        return folder;
    }

    private static void WriteManifest(string folder, string jobId, string eventId, string effectId, string failureCode, Dictionary<string, double> values, Dictionary<string, string> metadata, HeroFxGraphV2PixelDeltaResult? delta, string packageKind, string source)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        Json(sb, "jobId", jobId, true);
        Json(sb, "eventId", eventId, true);
        Json(sb, "effectId", effectId, true);
        Json(sb, "failureCode", failureCode, true);
        Json(sb, "packageKind", string.IsNullOrWhiteSpace(packageKind) ? "Full" : packageKind, true);
        Json(sb, "source", source, true);
        Json(sb, "recommendation", Recommend(failureCode), true);
        // Each hash tries the "actual" key first, then the second key, and ends at 0 when neither
        // holds a finite value.
        Json(sb, "authoringPlanHash", Read(values, "sdHeroFxAuthoringActualPlanHash", Read(values, "sceneDirectorAuthoringPlanHash")), true);
        Json(sb, "previewPlanHash", Read(values, "sdHeroFxPreviewActualPlanHash", Read(values, "sdHeroFxPreviewPlanHash")), true);
        Json(sb, "finalPlanHash", Read(values, "sdHeroFxFinalActualPlanHash", Read(values, "sdHeroFxFinalPlanHash")), true);
        Json(sb, "supportBundleHash", Read(values, "sdHeroFxSupportBundleHash", Read(values, "sdHeroFxFinalSupportBundleHash")), true);
        // The stored flag wins when present; otherwise it is 1 if a measured delta was passed and
        // 0 if not.
        Json(sb, "realPixelDeltaReady", Read(values, "sdHeroFxRealPixelDeltaReady", delta.HasValue ? 1 : 0), true);
        // Here the measured delta wins over the stored parameter, the opposite priority to the
        // ready flag above.
        Json(sb, "realAverageDelta", delta.HasValue ? delta.Value.AverageDelta : Read(values, "sdRealAveragePixelDelta"), true);
        Json(sb, "realAffectedPixelsPercent", delta.HasValue ? delta.Value.AffectedPixelsPercent : Read(values, "sdRealAffectedPixelsPercent"), false);
        sb.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "debug_manifest.json"), sb.ToString(), Encoding.UTF8);
    }

    private static void WriteTargetScope(string folder, Dictionary<string, double> values, Dictionary<string, string> metadata)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        Json(sb, "targetId", Read(metadata, "SceneDirectorTargetId"), true);
        Json(sb, "targetHash", Read(metadata, "SceneDirectorTargetHash"), true);
        Json(sb, "scopeHash", Read(metadata, "SceneDirectorScopeHash"), true);
        Json(sb, "visibleInfluenceHash", Read(metadata, "SceneDirectorVisibleInfluenceHash"), true);
        Json(sb, "pointSeedOnly", Read(values, "sceneDirectorPointSeedOnly"), true);
        // The center tries the scene director key, then plain centerX/centerY, then 0.5, the
        // middle of the normalized 0..1 range.
        Json(sb, "centerX", Read(values, "sceneDirectorTargetCenterX", Read(values, "centerX", .5)), true);
        Json(sb, "centerY", Read(values, "sceneDirectorTargetCenterY", Read(values, "centerY", .5)), true);
        Json(sb, "searchRadius", Read(values, "sceneDirectorSearchRadius", Read(values, "sdHeroFxAnalysisSearchRadius")), true);
        Json(sb, "visibleRadius", Read(values, "sceneDirectorVisibleRadius", Read(values, "sdHeroFxVisibleInfluenceRadius")), false);
        sb.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "target_scope.json"), sb.ToString(), Encoding.UTF8);
    }

    private static void WritePixelDelta(string folder, HeroFxGraphV2PixelDeltaResult? delta, Dictionary<string, double> values)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        Json(sb, "source", delta.HasValue ? "real" : "params", true);
        Json(sb, "averageDelta", delta.HasValue ? delta.Value.AverageDelta : Read(values, "sdRealAveragePixelDelta"), true);
        Json(sb, "maxDelta", delta.HasValue ? delta.Value.MaxDelta : Read(values, "sdRealMaxPixelDelta"), true);
        Json(sb, "affectedPixelsPercent", delta.HasValue ? delta.Value.AffectedPixelsPercent : Read(values, "sdRealAffectedPixelsPercent"), true);
        // Evaluates as (delta present and meaningfully visible) OR stored flag >= 0.5, then maps
        // to 1 or 0. The stored flag alone can yield 1 even when a measured delta reports not
        // visible.
        Json(sb, "meaningful", delta.HasValue && delta.Value.IsMeaningfullyVisible || Read(values, "sdHeroFxRealPixelDeltaMeaningful") >= .5 ? 1 : 0, false);
        sb.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "pixel_delta.json"), sb.ToString(), Encoding.UTF8);
    }

    private static void WritePreviewFinalDiff(string folder, Dictionary<string, double> values, Dictionary<string, string> metadata)
    {
        var sb = new StringBuilder();
        // The authoring column is printed for reference, but Row compares only the preview and
        // final columns.
        sb.AppendLine("name,authoring,preview,final,matched");
        Row(sb, "plan", Read(values, "sdHeroFxAuthoringActualPlanHash"), Read(values, "sdHeroFxPreviewActualPlanHash"), Read(values, "sdHeroFxFinalActualPlanHash"));
        Row(sb, "eventSet", Read(values, "sdHeroFxAuthoringEventSetHash"), Read(values, "sdHeroFxPreviewEventSetHash"), Read(values, "sdHeroFxFinalEventSetHash"));
        Row(sb, "layerSet", Read(values, "sdHeroFxAuthoringLayerSetHash"), Read(values, "sdHeroFxPreviewLayerSetHash"), Read(values, "sdHeroFxFinalLayerSetHash"));
        Row(sb, "supportBundle", Read(values, "sdHeroFxSupportBundleHash"), Read(values, "sdHeroFxPreviewSupportBundleHash"), Read(values, "sdHeroFxFinalSupportBundleHash"));
        File.WriteAllText(Path.Combine(folder, "preview_final_diff.csv"), sb.ToString(), Encoding.UTF8);
    }

    private static void WriteTemporalTrace(string folder, Dictionary<string, double> values)
    {
        var sb = new StringBuilder();
        sb.AppendLine("frame,targetU,targetV,jitter,routeHash,materialHash,depthHash,emitterHash,gazeHash,fallbackMode");
        // Writes a single row for frame 0. Here centerX is tried before the scene director center,
        // the reverse of target_scope.json. Hashes print as whole numbers. TinySafe is checked
        // before Reacquire, so when both flags are set the mode reads TinySafe.
        sb.Append("0,").Append(Read(values, "centerX", Read(values, "sceneDirectorTargetCenterX", .5)).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "centerY", Read(values, "sceneDirectorTargetCenterY", .5)).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalJitter").ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalRouteHash").ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalMaterialHash").ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalDepthHash").ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalEmitterHash").ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalGazeHash").ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(Read(values, "sdHeroFxTemporalTinySafeOutput") >= .5 ? "TinySafe" : Read(values, "sdHeroFxTemporalReacquire") >= .5 ? "Reacquire" : "Stable")
          .AppendLine();
        File.WriteAllText(Path.Combine(folder, "temporal_trace.csv"), sb.ToString(), Encoding.UTF8);
    }

    private static void WriteMultiPassTrace(string folder, Dictionary<string, double> values)
    {
        var sb = new StringBuilder();
        sb.AppendLine("{");
        // Every field goes through the numeric Json overload, so each is rounded to at most four
        // decimals.
        Json(sb, "contract", Read(values, "sdHeroFxMultiPassContractV2"), true);
        Json(sb, "sequenceHash", Read(values, "sdHeroFxMultiPassSequenceHash"), true);
        Json(sb, "outputSurfaceHash", Read(values, "sdHeroFxMultiPassOutputSurfaceHash"), true);
        Json(sb, "dependencyHash", Read(values, "sdHeroFxMultiPassDependencyHash"), true);
        Json(sb, "finalComposerHash", Read(values, "sdHeroFxMultiPassFinalComposerHash"), true);
        Json(sb, "notTrusted", Read(values, "sdHeroFxMultiPassNotTrusted"), false);
        sb.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "multipass_plan.json"), sb.ToString(), Encoding.UTF8);
    }

    private static void WriteEvidenceProof(string folder, Dictionary<string, double> values)
    {
        var sb = new StringBuilder();
        sb.AppendLine("name,hash,confidence,count");
        Evidence(sb, "structure", Read(values, "sdHeroFxStructureMapHash"), Read(values, "sdSupportStructureField"), Read(values, "sdHeroFxStructureCandidateCount"));
        // The energy route hash falls back to the path graph hash before reaching 0.
        Evidence(sb, "energyRoute", Read(values, "sdHeroFxEnergyRouteHash", Read(values, "sdHeroFxEnergyPathGraphHash")), Read(values, "sdHeroFxEnergyPathConfidence"), Read(values, "sdHeroFxActiveArcCount"));
        Evidence(sb, "material", Read(values, "sdHeroFxMaterialReactionGraphHash"), Read(values, "sdHeroFxMaterialReactionConfidence"), Read(values, "sdHeroFxActiveGlintCount"));
        Evidence(sb, "depth", Read(values, "sdHeroFxDepthReliefGraphHash"), Read(values, "sdHeroFxDepthConfidence"), Read(values, "sdHeroFxDepthLayerCount"));
        Evidence(sb, "contact", Read(values, "sdHeroFxContactEmitterHash"), Read(values, "sdHeroFxContactEmitterConfidence"), Read(values, "sdHeroFxContactEmitterCount"));
        Evidence(sb, "gaze", Read(values, "sdHeroFxGazePathHash"), Read(values, "sdHeroFxGazeConfidence"), Read(values, "sdHeroFxGazePointCount"));
        File.WriteAllText(Path.Combine(folder, "core_evidence.csv"), sb.ToString(), Encoding.UTF8);
    }

    private static void WriteOverlayPlaceholders(string folder, Dictionary<string, double> values, string failureCode)
    {
        // Each overlay draws a blob at the first item's normalized U,V, falling back to
        // centerX/centerY and then 0.5. The radius differs per overlay. The target overlay reads
        // only centerX/centerY, not the scene director center keys.
        WritePgm(Path.Combine(folder, "target_overlay.pgm"), Read(values, "centerX", .5), Read(values, "centerY", .5), .10);
        WritePgm(Path.Combine(folder, "energy_routes_overlay.pgm"), Read(values, "sdHeroFxEnergyRoute0U", Read(values, "centerX", .5)), Read(values, "sdHeroFxEnergyRoute0V", Read(values, "centerY", .5)), .06);
        WritePgm(Path.Combine(folder, "material_glints_overlay.pgm"), Read(values, "sdHeroFxActiveGlint0U", Read(values, "centerX", .5)), Read(values, "sdHeroFxActiveGlint0V", Read(values, "centerY", .5)), .04);
        WritePgm(Path.Combine(folder, "contact_emitters_overlay.pgm"), Read(values, "sdHeroFxContactEmitter0U", Read(values, "centerX", .5)), Read(values, "sdHeroFxContactEmitter0V", Read(values, "centerY", .5)), .05);
        WritePgm(Path.Combine(folder, "gaze_path_overlay.pgm"), Read(values, "sdHeroFxGaze0U", Read(values, "centerX", .5)), Read(values, "sdHeroFxGaze0V", Read(values, "centerY", .5)), .05);
        File.WriteAllText(Path.Combine(folder, "overlay_note.txt"), "PGM overlays are lightweight forensic maps. Open them in an image viewer that supports PGM or convert to PNG when needed. FailureCode=" + failureCode, Encoding.UTF8);
    }

    /// <summary>
    /// Writes an ASCII PGM (P2) grayscale image of 160x284 pixels with maxval 255, one line per row
    /// of space-separated values. Coordinates are normalized to 0..1 on each axis and distance is
    /// measured in those units. So radius 0.10 spans about 16 pixels across but about 28 pixels
    /// down. Example with u=v=0.5 and r=0.10: distance 0.05 gives 255, distance 0.15 lies within
    /// 1.8r=0.18 and gives 96, and distance 0.30 gives 8.
    /// </summary>
    private static void WritePgm(string path, double u, double v, double radius)
    {
        var sb = new StringBuilder();
        sb.AppendLine("P2");
        sb.AppendLine(160.ToString() + " " + 284.ToString());
        sb.AppendLine("255");
        for (int y = 0; y < 284; y++)
        {
            // Dividing by 283 maps the last row to exactly 1.0; the Math.Max guard only matters if
            // the height constant were 1.
            double fy = y / (double)Math.Max(1, 283);
            for (int x = 0; x < 160; x++)
            {
                double fx = x / (double)Math.Max(1, 159);
                double d = Math.Sqrt((fx - u) * (fx - u) + (fy - v) * (fy - v));
                int value = d <= radius ? 255 : d <= radius * 1.8 ? 96 : 8;
                sb.Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
            }
            sb.AppendLine();
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static void Row(StringBuilder sb, string name, double authoring, double preview, double final)
    {
        // Two hashes that are both <= 0, as when both keys are missing and read as 0, count as
        // matched; otherwise they must differ by at most 0.5. Example: preview 4821 and final 4821
        // give true, while preview 0 and final 4821 give false.
        bool matched = (preview <= 0 && final <= 0) || Math.Abs(preview - final) <= .5;
        sb.Append(name).Append(',').Append(authoring.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(preview.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(final.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(matched ? "true" : "false").AppendLine();
    }

    private static void Evidence(StringBuilder sb, string name, double hash, double confidence, double count)
    {
        // Count uses "0.###", so 2.5 prints as 2.5 and 3 prints as 3; the hash is rounded to a
        // whole number and confidence to four decimals.
        sb.Append(name).Append(',').Append(hash.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(confidence.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
          .Append(count.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
    }

    /// <summary>
    /// Maps known failure codes to a hint that names the overlay files this exporter writes. Any
    /// other code, including null or empty, matches the discard and gets the generic hint.
    /// </summary>
    private static string Recommend(string code) => code switch
    {
        "SDX-POWER-ROUTE-001" => "Inspect energy_routes_overlay and active_arcs. PowerSurge must render only route products.",
        "SDX-MAT-GLINT-002" => "Inspect material_glints_overlay and active_glints. UnstableLight must render only material/glint products.",
        "SDX-DUST-CONTACT-001" => "Inspect contact_emitters_overlay. DustBurst needs a contact edge or emitter.",
        "SDX-GAZE-PATH-001" => "Inspect gaze_path_overlay. AttentionSweep needs a gaze path.",
        "SDX-SCOPE-003" => "Inspect target_overlay and delta maps. Target scope may be leaking into visible influence.",
        _ => "Inspect manifest, core_evidence, preview_final_diff, support maps and pass traces."
    };

    private static double Read(Dictionary<string, double>? values, string key, double fallback = 0d)
    {
        // Returns the fallback for a null dictionary, a missing key, or a NaN or infinite value.
        // Because of this, callers can nest Read(values, a, Read(values, b)) to try keys in order.
        return values != null && values.TryGetValue(key, out double v) && double.IsFinite(v) ? v : fallback;
    }

    private static string Read(Dictionary<string, string>? values, string key)
    {
        // A missing key and a stored null both yield an empty string, so the string Json overload
        // never receives null from here.
        return values != null && values.TryGetValue(key, out string? v) ? v ?? string.Empty : string.Empty;
    }

    private static void Json(StringBuilder sb, string name, string value, bool comma)
    {
        sb.Append("  \"").Append(Escape(name)).Append("\": \"").Append(Escape(value)).Append('"');
        if (comma) sb.Append(',');
        sb.AppendLine();
    }

    private static void Json(StringBuilder sb, string name, double value, bool comma)
    {
        // Invariant culture with "0.####": 0.123456 prints as 0.1235, and an integral hash prints
        // with no decimal point.
        sb.Append("  \"").Append(Escape(name)).Append("\": ").Append(value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        if (comma) sb.Append(',');
        sb.AppendLine();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added in front of each
    /// quote is not doubled again.
    /// </summary>
    private static string Escape(string? text) => (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string Safe(string? text, string fallback)
    {
        // Null or whitespace-only ids become the fallback word; for example, a blank failure code
        // gives "warn".
        text = string.IsNullOrWhiteSpace(text) ? fallback : text!.Trim();
        // Each invalid filename character becomes an underscore; for example, "ev/7" becomes
        // "ev_7".
        foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
        // Names longer than 80 characters are cut to their first 80.
        return text.Length > 80 ? text[..80] : text;
    }
}
