using System;
using System.Diagnostics;
using Serilog;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Logs how long each step of opening the Scene Director window takes, measured from Start.
    /// </summary>
    internal sealed class SceneDirectorStartupProfiler
    {
        /// <summary>
        /// Runs from Start until Complete; Step reads it without pausing it.
        /// </summary>
        private readonly Stopwatch _total = new();
        private long _lastStepMs;
        private Guid _cardId;

        public void Start(Guid cardId)
        {
            _cardId = cardId;
            // Resetting here makes the first Step's Ms equal its TotalMs.
            _lastStepMs = 0;
            _total.Restart();
        }

        public void Step(string step)
        {
            var elapsed = _total.ElapsedMilliseconds;
            // Ms is the time since the previous step, TotalMs the time since Start: steps at 120
            // and 300 ms log Ms=120 then Ms=180 with TotalMs=300.
            Log.Information("[SD_STARTUP_STEP] Card={CardId} Step={Step} Ms={Ms} TotalMs={TotalMs}", _cardId, step, elapsed - _lastStepMs, elapsed);
            _lastStepMs = elapsed;
        }

        public void Complete(string step)
        {
            Step(step);
            _total.Stop();
        }
    }
}
