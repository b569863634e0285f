/*
 * Decides whether a Serilog event is dropped from the default log. Below Warning, an event whose
 * message template carries one of a fixed set of bracketed proof or probe tags is suppressed.
 * Setting OBVOVO_DEEP_DIAGNOSTICS to an enabling value turns suppression off and lowers
 * DefaultMinimumLevel to Debug. Both properties read the environment on every access.
 */
using System;
using System.Collections.Generic;
using Serilog.Events;

namespace RalmeDor.Core.Diagnostics
{
    /// <summary>
    /// Default-off attic for high-volume proof/probe diagnostics.
    /// Set OBVOVO_DEEP_DIAGNOSTICS=1 to bring the old proof/probe logs back while debugging.
    /// </summary>
    public static class ObvovoLogEventFilter
    {
        /// <summary>
        /// Tags are matched case-insensitively against the raw message template, not the rendered
        /// text, and only inside square brackets. LOG_THROTTLED_REPEATED is on the list, so
        /// ObvovoLogThrottle's Debug summaries are hidden by default, while its Warning summaries
        /// pass the level check.
        /// </summary>
        private static readonly HashSet<string> NoisyProofTags = new(StringComparer.OrdinalIgnoreCase)
        {
            // Per-card/per-frame/per-item proof chatter.  Keep these in Debug/Verbose mode,
            // not in the daily Information log.
            "HEROFX_ADOPTION_WAVE1_CONTRACT",
            "HEROFX_ADOPTION_PACKB_CONTRACT",
            "HEROFX_EA_CONSUMER_CONTRACT_V1",
            "HEROFX_CORE_MASTER_F_PROOF",
            "BEATLAB_HEROFX_PUNCH_CONTRACT_V1",
            "BEAT_VARIANT_DIRECTOR_FX_AUTHORITY",
            "BEAT_LAB_FX_OVERLAY_EVENT_CONTRACT",
            "BEAT_LAB_FX_OVERLAY_LAYER_PROOF",
            "BEAT_LAB_NO_DYNAMIC_FRAME_SEGMENT_PROOF",
            "VISUAL_EVIDENCE_COVERAGE",
            "SD_RUNTIME_MASKED_ROI_ANALYSIS",
            "SD_PARITY_RENDER_EVENT",
            "SD_EFFECT_RENDER_MATERIALIZED",
            "SD_LOCAL_EFFECT_LAYER_ATTACHED_TO_BASE_MOTION",
            "CARRIER_ROUTING_AUDIT",
            "GPU_PROFX_GRAPH_BUILT",
            "GPU_TEMPORAL_HISTORY_STAGE",
            "GPU_TEMPORAL_HISTORY_STORE",
            "BEAT_PREVIEW_PROFX_KERNEL_PARITY",
            "BEAT_VARIANT_LOWRES_COMPOSITE_SAFETY",
            "BEAT_VARIANT_LOWRES_FLASH_CLAMP",
            "MOTIONFX_ADAPTER_SELECTED",
            "MOTIONFX_PACKET_BUILT",
            "RIBBON_PATH_POINTS",
            "BEAT_MICRO_SPARKS",
            "SHADER_PACKET_UPTAKE",
            "SHARED_TARGET_RESOLVE",
            "BEAT_LAB_MARKER_RESOLVED",
            "NATIVE_GPU_SURFACE_PACKET_CPU_UPLOAD",
            "GPU_RUNTIME_COMPILE_SKIP",
            "GPU_LOG_THROTTLE_SUMMARY",
            "LOG_THROTTLED_REPEATED",

            "SD_FINAL_LOCAL_STACK",
            "NATIVE_GPU_MF_D3D11_MANAGER_READY",
            "NATIVE_GPU_MF_SOURCE_READER_ATTRIBUTES_READY",
            "NATIVE_GPU_MF_SOURCE_READER_READY",
            "NATIVE_GPU_MF_DXGI_SUBRESOURCE_SELECTED",
            "BEAT_GPU_DECODE_UNSHAPED_NEGOTIATION_V1",
            "BEAT_GPU_DECODE_NATIVE_SHAPED_NEGOTIATION_V1",
            "BEAT_GPU_DECODE_NATIVE_SHAPED_READY_V1",
            "NATIVE_GPU_MF_OUTPUT_TYPE_READY",
            "BEAT_GPU_READBACK_POLICY_ALLOWED_V1",

            "BEAT_FX_RENDER_IDENTITY",
            "BEAT_FX_PROFX_GRAPH_IDENTITY",
            "BEAT_FX_SURFACE_OUTPUT_PROOF",
            "BEAT_PREVIEW_HEROFX_INTERCEPT_BLOCKED",
            "NATIVE_GPU_BEAT_CARD_MAIN_PATH_CONTRACT",
            "NATIVE_GPU_FINAL_OUTPUT_ENCODER_BRIDGE",
            "NATIVE_GPU_FINAL_OUTPUT_CORE",
            "NATIVE_GPU_FINAL_AUDIT_CONTRACT",
            "NATIVE_GPU_FINAL_OUTPUT_PRODUCTION_CLOSURE",
            "NATIVE_GPU_VIDEO_TRUE_SURFACE_DECODE_ACTIVE",
            "NATIVE_GPU_TRUE_SURFACE_DECODE_ACTIVE",
            "NATIVE_GPU_VIDEO_TRUE_SURFACE_DECODE_DONE",
            "BEAT_LAB_GPU_COLOR_CARRIER_NV12_VIDEO_PROCESSOR_REQUIRED",
            "BEAT_LAB_GPU_COLOR_CARRIER_REQUIRED",
            "GPU_VIDEO_INPUT_NO_FREEZE_PROCESS_POLICY",

            "HEROFX_MULTI_EMITTER_PLAN_V1",
            "HEROFX_MULTI_EMITTER_COMPOSITE_V1",
            "SD_LOCAL_EFFECT_VISIBILITY",
            "BEAT_FX_VISIBLE_DELTA",
            "NATIVE_GPU_FRAME_TRANSPORT",
            "NATIVE_GPU_FULL_PATH_TRUTH",
            "SETTINGS_SAVE_ASYNC",
            "BEAT_LAB_POSE_TRUTH_V1",
            "BEAT_LAB_DRAFT_STACK_TRUTH",
            "BEAT_VARIANT_PREVIEW_CACHE_HIT_VARIANT_SCAN",
            "BEAT_RENDER_PACKAGE_DEBUG_OK",
            "BEAT_LAB_RENDER_PLAN_SHAPE_PROOF",
            "NATIVE_GPU_VIDEO_SURFACE_DECODE_ROUTER",
            "NATIVE_GPU_FINAL_AUDIT_PROBE",
            "BEAT_LAB_MULTI_INSTANCE_PROOF",
            "BEAT_VARIANT_STACK_PAYLOAD_TRUTH",
            "BEAT_LOCAL_RANKER_PROOF",
            "BEAT_BRAIN_MANIFEST_OK",
            "BEAT_LAB_TARGET_CONTRACT_PROOF",
            "BEAT_RENDER_PACKAGE_READY",
            "BEAT_LAB_TRUE_VIDEO_CARRIER_PROOF",
            "BEAT_STRUCTURE_TIMING_MAP_SKIP",
            "USER_HEROFX_SOLO_GATE",
            "BEAT_VARIANT_PROJECTION_EVENT_CONTRACT",
            "NATIVE_GPU_VIDEO_DECODE_PROBE",
            "NATIVE_GPU_VIDEO_DECODE_CONTRACT",
            "NATIVE_GPU_EFFECT_GRAPH_PROBE",
            "NATIVE_GPU_EFFECT_GRAPH_CONTRACT",
            "NATIVE_GPU_ENCODER_BOUNDARY_PROBE",
            "NATIVE_GPU_ENCODER_BOUNDARY_CONTRACT",
            "NATIVE_GPU_BEAT_CARD_MAIN_PATH_PROBE",
            "NATIVE_GPU_SURFACE_CONTRACT"
        };

        /// <summary>
        /// Read from the environment on every call, including once per event inside
        /// ShouldSuppressByDefault.
        /// </summary>
        public static bool DeepDiagnosticsEnabled => IsEnabled(Environment.GetEnvironmentVariable("OBVOVO_DEEP_DIAGNOSTICS"));

        /// <summary>
        /// Debug when deep diagnostics are on, otherwise Information.
        /// </summary>
        public static LogEventLevel DefaultMinimumLevel => DeepDiagnosticsEnabled ? LogEventLevel.Debug : LogEventLevel.Information;

        public static bool ShouldSuppressByDefault(LogEvent? logEvent)
        {
            // Both a null event and deep-diagnostics mode mean keep the event.
            if (logEvent == null || DeepDiagnosticsEnabled)
                return false;

            // Keep warnings/errors in the normal file. This filter only affects high-volume proof/probe informational chatter.
            if (logEvent.Level >= LogEventLevel.Warning)
                return false;

            // Example: an Information event with template "[GPU_PROFX_GRAPH_BUILT] Nodes={Nodes}"
            // is suppressed. The same template at Warning passes, and so does one naming the tag
            // without brackets. A null template counts as empty and matches nothing. Tags are
            // tested one by one, so the cost grows with the list.
            var template = logEvent.MessageTemplate?.Text ?? string.Empty;
            foreach (var tag in NoisyProofTags)
            {
                if (template.Contains("[" + tag + "]", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static bool IsEnabled(string? value)
        {
            // Values are compared untrimmed: "1", "true", "yes" and "on" in any case enable it,
            // while " 1", "0" or "enabled" do not. Unset or whitespace-only values are off.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.Equals("1", StringComparison.OrdinalIgnoreCase)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
