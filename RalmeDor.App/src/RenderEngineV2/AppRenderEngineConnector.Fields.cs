using System;
using System.Collections.Concurrent;
using System.Threading;
using RalmeDor.Core.RenderEngineV2;
using Serilog;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        private static readonly Lazy<AppRenderEngineConnector> _instance =
            new(() => new AppRenderEngineConnector(), LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly ILogger Log = Serilog.Log.ForContext<AppRenderEngineConnector>();
        private static readonly ILogger BootLog = Serilog.Log.ForContext("SourceContext", "EngineV2.Boot");
        private static readonly ILogger MetaLog = Serilog.Log.ForContext("SourceContext", "EngineV2.Metamorphosis");

        private static readonly TimeSpan ProgressPollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly SemaphoreSlim RenderToolchainGateLock = new(1, 1);

        /// <summary>
        /// Scene Director cuts closer than this are merged into the surrounding window (120 ms).
        /// </summary>
        private const double SceneDirectorMinimumWindowSeconds = 0.12;

        /// <summary>
        /// Boundaries closer than this count as the same cut.
        /// </summary>
        private const double SceneDirectorBoundaryEpsilonSeconds = 0.001;

        private readonly RenderEngine _engine = null!;
        private static readonly ConcurrentDictionary<Guid, string> _nlrsProofByJob = new();
        private string? _lastRenderFailureUserMessage;
        private DateTime _renderToolchainDeclinedUntilUtc = DateTime.MinValue;
    }
}
