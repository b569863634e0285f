/*
 * Works out, for one render job, whether the Native GPU pipeline may run, by combining the
 * application-wide settings with the job's own output settings. The global flag is the hard gate:
 * Enabled reflects it alone. A job that asks for Native GPU while the global flag is off is only
 * marked as a violation and given an explanatory reason.
 */
using System.Windows;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu
{
    public sealed class NativeGpuPipelineRuntimeSettings
    {
        public bool GlobalFlagEnabled { get; set; }
        public bool JobFlagEnabled { get; set; }
        public bool JobRequestedWhileGlobalDisabled { get; set; }
        public string HardGateReason { get; set; } = string.Empty;
        public bool FallbackAllowed { get; set; } = true;

        public bool Enabled => GlobalFlagEnabled;

        public static NativeGpuPipelineRuntimeSettings Resolve(Jobs.RenderJob job)
        {
            var settings = Services.SettingsService.Current;
            var outputSettings = job?.OutputSettings;
            var global = settings?.EnableNativeGpuPipeline == true;
            var requested = outputSettings?.EnableNativeGpuPipeline == true;
            var violated = requested && !global;
            var reason = violated
                ? "RenderOutputSettings requested Native GPU, but SettingsService.EnableNativeGpuPipeline=false is the hard global gate. Current hybrid/FFmpeg renderer remains main."
                : string.Empty;
            // Fallback stays allowed unless either layer turns it off, and a missing settings
            // object counts as allowing it.
            var fallback = (settings?.AllowNativeGpuPipelineFallback ?? true)
                && (outputSettings?.AllowNativeGpuPipelineFallback ?? true);

            return new NativeGpuPipelineRuntimeSettings
            {
                GlobalFlagEnabled = global,
                JobFlagEnabled = requested,
                JobRequestedWhileGlobalDisabled = violated,
                HardGateReason = reason,
                FallbackAllowed = fallback
            };
        }
    }
}
