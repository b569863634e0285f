/*
 * Maps a requested Hook delivery truth state and a GMAD family to the state the resolver acts on.
 * Rejected is checked first and passes through even where a remap would apply. A required visible
 * executor with a non-executor family becomes RemapRequired, and any other request is returned
 * unchanged.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Resolution
{
    public static class GmadDeliveryTruthGate
    {
        public static HookDeliveryTruthState Evaluate(
            HookDeliveryClass deliveryClass,
            HookDeliveryTruthState requestedState,
            GmadActionFamily family,
            bool visibleExecutorRequired)
        {
            if (requestedState == HookDeliveryTruthState.Rejected)
            {
                return HookDeliveryTruthState.Rejected;
            }

            var isVisibleExecutor = IsVisibleExecutorFamily(family);
            if (visibleExecutorRequired && !isVisibleExecutor)
            {
                return HookDeliveryTruthState.RemapRequired;
            }

            return requestedState;
        }

        /// <summary>
        /// Exactly these eight families count as visible executors; every other family, None
        /// included, returns false.
        /// </summary>
        public static bool IsVisibleExecutorFamily(GmadActionFamily family)
        {
            return family == GmadActionFamily.LightFlicker ||
                   family == GmadActionFamily.FlameEmberBurst ||
                   family == GmadActionFamily.SmokeFogDrift ||
                   family == GmadActionFamily.WaterRippleWave ||
                   family == GmadActionFamily.AuraPulse ||
                   family == GmadActionFamily.DoorWindowOpen ||
                   family == GmadActionFamily.ReflectionLeak ||
                   family == GmadActionFamily.StepOrLean;
        }
    }
}
