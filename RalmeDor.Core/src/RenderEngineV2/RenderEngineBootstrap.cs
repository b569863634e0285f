using System;
using Serilog;
using RalmeDor.Core.RenderEngineV2;

namespace RalmeDor.Core.RenderEngineV2
{
    /// <summary>
    /// Bootstrap and initialization for the render engine v2.
    /// Call once at app startup; the legacy background worker is not started.
    /// </summary>
    public static class RenderEngineBootstrap
    {
        /// <summary>
        /// Set only after success, so a failed Initialize can be retried on the next call.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Initialize the render engine bootstrap.
        /// Must be called after app services are ready.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls are no-ops once initialization has completed.
            if (_initialized)
                return;

            try
            {
                Log.Information("[RENDER_BOOT] Initializing RenderEngineV2 bootstrap...");

                Log.Information("[RENDER_BOOT] BackgroundRenderWorker skipped (deprecated). Using RenderEngineV2 graph pipeline.");

                _initialized = true;
                Log.Information("[RENDER_BOOT] RenderEngineV2 bootstrap completed successfully.");
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "[RENDER_BOOT] RenderEngineV2 bootstrap failed.");
                // Rethrown after the fatal log so startup can react to the failure.
                throw;
            }
        }
    }
}
