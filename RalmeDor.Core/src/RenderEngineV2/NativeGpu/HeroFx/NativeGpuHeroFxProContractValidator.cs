/*
 * Chooses the HeroFX Pro contract report for a render job. A null job, a disabled enable flag or
 * an executor without the provider interface gives a Missing report. A job without HeroFX payloads
 * gets NotRequired, and any other job is evaluated by the provider.
 */
#nullable enable
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx
{
    public static class NativeGpuHeroFxProContractValidator
    {
        public static NativeGpuHeroFxProContractReport Evaluate(RenderJob? job, INativeGpuPipelineExecutor? executor)
        {
            if (job is null)
            {
                return NativeGpuHeroFxProContractReport.Missing("RenderJob is null.");
            }

            NativeGpuHeroFxProInputSummary inputSummary = NativeGpuHeroFxProInputInspector.Describe(job);
            if (!inputSummary.ContractRequired)
            {
                return NativeGpuHeroFxProContractReport.NotRequired("Render job has no HeroFX Pro payloads.", inputSummary);
            }

            if (job.OutputSettings?.EnableNativeGpuHeroFxPro != true)
            {
                return NativeGpuHeroFxProContractReport.Missing("EnableNativeGpuHeroFxPro is false.");
            }

            // The payload check runs before the flag and provider checks, so jobs without effects
            // pass even with HeroFX Pro disabled or a plain executor.
            if (executor is not INativeGpuHeroFxProProvider provider)
            {
                return NativeGpuHeroFxProContractReport.Missing("Native executor does not implement INativeGpuHeroFxProProvider.");
            }

            return provider.EvaluateHeroFxProContract(job);
        }
    }
}
