/*
 * Reports whether the final audit closure of native GPU rendering is ready, and whether it closes
 * through native main or through the current renderer as an explicit fallback. A provider builds
 * the report, and the validator then applies the job's requirement flags, each of which can block
 * it. Blocking is cumulative: every block adds an error and clears readiness, so the validator can
 * only move a report from ready to blocked. BuildSummary turns the result into one diagnostic
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalAudit
{
    public sealed class NativeGpuFinalAuditContractReport
    {
        public string ContractVersion { get; set; } = "NativeGpuFinalAuditContract.J1";
        public bool ContractAvailable { get; set; }
        public bool ContractRequired { get; set; } = true;
        public bool FinalClosureReady { get; set; }
        public bool CanRunNativeMain { get; set; }
        public bool NativeFinalizationBackendReady { get; set; }
        public bool NativeFinalOutputCoreReady { get; set; }
        public bool ExplicitFallbackReady { get; set; }
        public bool NoSilentFallbackReady { get; set; }
        public bool AuditExportReady { get; set; }
        public bool ContractChainReady { get; set; }
        public bool RuntimeProofReady { get; set; }
        public bool CurrentRendererFallbackAllowed { get; set; }
        public bool NativeExecutorCanRenderCompleteOutput { get; set; }
        public bool NativeRuntimeFailureCaptured { get; set; }
        public string ReadyCategories { get; set; } = string.Empty;
        public string PendingCategories { get; set; } = string.Empty;
        public int ReadyNativeCategories { get; set; }
        public int PendingNativeCategories { get; set; }
        public string NativeFinalOutputCoreSummary { get; set; } = string.Empty;
        public string SelectedClosurePath { get; set; } = string.Empty;
        public string ContractChainSummary { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        private readonly List<string> _notes = new List<string>();
        private readonly List<string> _errors = new List<string>();
        public IReadOnlyList<string> Notes => _notes;
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>
        /// Leaves ContractRequired at its default of true and all readiness flags false, so
        /// BuildSummary reports MISSING.
        /// </summary>
        public static NativeGpuFinalAuditContractReport Missing(string reason)
        {
            return new NativeGpuFinalAuditContractReport
            {
                ContractAvailable = false,
                FinalClosureReady = false,
                CanRunNativeMain = false,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native final audit contract is missing." : reason.Trim()
            };
        }

        /// <summary>
        /// Both ready factories set final closure, explicit fallback and no-silent-fallback proof
        /// to true and take the chain, export and runtime-proof flags from the caller. This one
        /// also claims a native finalization backend and complete native output, and selects the
        /// assembler bridge path.
        /// </summary>
        public static NativeGpuFinalAuditContractReport ReadyWithNativeMain(
            string reason,
            bool contractChainReady,
            bool auditExportReady,
            bool runtimeProofReady,
            string readyCategories,
            string pendingCategories)
        {
            return new NativeGpuFinalAuditContractReport
            {
                ContractAvailable = true,
                FinalClosureReady = true,
                CanRunNativeMain = true,
                NativeFinalizationBackendReady = true,
                ExplicitFallbackReady = true,
                NoSilentFallbackReady = true,
                AuditExportReady = auditExportReady,
                ContractChainReady = contractChainReady,
                RuntimeProofReady = runtimeProofReady,
                CurrentRendererFallbackAllowed = true,
                NativeExecutorCanRenderCompleteOutput = true,
                ReadyCategories = readyCategories ?? string.Empty,
                PendingCategories = pendingCategories ?? string.Empty,
                SelectedClosurePath = "NativeGpuPipelineMain.CurrentAssemblerBridge",
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native final audit closure is ready for native main." : reason.Trim()
            };
        }

        /// <summary>
        /// Differs from ReadyWithNativeMain by leaving native main, the native finalization backend
        /// and complete output false and by selecting the current render graph as the closure path.
        /// Both factories turn null category strings into empty ones.
        /// </summary>
        public static NativeGpuFinalAuditContractReport ReadyWithExplicitFallback(
            string reason,
            bool contractChainReady,
            bool auditExportReady,
            bool runtimeProofReady,
            string readyCategories,
            string pendingCategories)
        {
            return new NativeGpuFinalAuditContractReport
            {
                ContractAvailable = true,
                FinalClosureReady = true,
                CanRunNativeMain = false,
                NativeFinalizationBackendReady = false,
                ExplicitFallbackReady = true,
                NoSilentFallbackReady = true,
                AuditExportReady = auditExportReady,
                ContractChainReady = contractChainReady,
                RuntimeProofReady = runtimeProofReady,
                CurrentRendererFallbackAllowed = true,
                NativeExecutorCanRenderCompleteOutput = false,
                ReadyCategories = readyCategories ?? string.Empty,
                PendingCategories = pendingCategories ?? string.Empty,
                SelectedClosurePath = "CurrentRenderGraphFallback",
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Native final audit closure is ready; current renderer remains explicit fallback until native final output is implemented."
                    : reason.Trim()
            };
        }

        /// <summary>
        /// Blank text is ignored and other text is trimmed; AddError and Block go through the same
        /// rule.
        /// </summary>
        public void AddNote(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) _notes.Add(value.Trim());
        }

        public void AddError(string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) _errors.Add(value.Trim());
        }

        /// <summary>
        /// A nonblank reason keeps ContractAvailable as it was, so a ready report becomes BLOCKED;
        /// a blank reason also clears ContractAvailable and turns the summary to MISSING. Reason is
        /// overwritten on each call and also added to the errors, so after two blocks Reason holds
        /// the second message while Errors holds both.
        /// </summary>
        public void Block(string reason)
        {
            ContractAvailable = ContractAvailable && !string.IsNullOrWhiteSpace(reason);
            FinalClosureReady = false;
            CanRunNativeMain = false;
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native final audit closure is blocked." : reason.Trim();
            AddError(Reason);
        }

        public string BuildSummary()
        {
            // The state follows FinalClosureReady and not CanRunNativeMain, so a report from
            // ReadyWithExplicitFallback reads READY with NativeMain=False. Only the first three
            // errors are listed.
            var state = FinalClosureReady ? "READY" : ContractAvailable ? "BLOCKED" : "MISSING";
            var errors = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));
            return $"{state}; NativeMain={CanRunNativeMain}; FinalBackend={NativeFinalizationBackendReady}; FinalOutputCore={NativeFinalOutputCoreReady}; ExplicitFallback={ExplicitFallbackReady}; NoSilentFallback={NoSilentFallbackReady}; AuditExport={AuditExportReady}; Chain={ContractChainReady}; RuntimeProof={RuntimeProofReady}; CompleteOutput={NativeExecutorCanRenderCompleteOutput}; Path={SelectedClosurePath}; Ready={ReadyCategories}; Pending={PendingCategories}; FinalOutput={NativeFinalOutputCoreSummary}; Reason={Reason}{errors}";
        }
    }

    public static class NativeGpuFinalAuditContractValidator
    {
        /// <summary>
        /// Returns a Missing report when the job is absent, the closure flag is off or unset, or
        /// the executor lacks INativeGpuFinalAuditProvider. Otherwise the provider's report is
        /// checked against each requirement flag in turn, and every unmet requirement blocks it, so
        /// several checks can add errors to the same report.
        /// </summary>
        public static NativeGpuFinalAuditContractReport Evaluate(
            RenderJob job,
            INativeGpuPipelineExecutor executor,
            NativeGpuExecutorCapability capability)
        {
            if (job == null) return NativeGpuFinalAuditContractReport.Missing("RenderJob is null.");
            if (job.OutputSettings?.EnableNativeGpuFinalAuditClosure != true)
                return NativeGpuFinalAuditContractReport.Missing("EnableNativeGpuFinalAuditClosure is false.");
            if (executor is not INativeGpuFinalAuditProvider provider)
                return NativeGpuFinalAuditContractReport.Missing($"Executor '{executor.Name}' does not implement {nameof(INativeGpuFinalAuditProvider)}.");

            // A null report from the provider is replaced by a Missing one, which the checks below
            // may block further while it keeps reading MISSING.
            var report = provider.EvaluateFinalAuditContract(job, capability) ?? NativeGpuFinalAuditContractReport.Missing("Final audit provider returned no report.");
            var settings = job.OutputSettings;
            if (settings?.RequireNativeGpuAtoIContractChainForFinalAudit == true && !report.ContractChainReady)
                report.Block("Native final audit requires a complete A-I contract chain, but the chain was not ready.");
            if (settings?.RequireNativeGpuAuditExport == true && !report.AuditExportReady)
                report.Block("Native final audit requires diagnostic/audit export, but audit export was not ready.");
            // Both ready factories set NoSilentFallbackReady and ExplicitFallbackReady, so this
            // check and the next only block reports built some other way, such as a Missing
            // report.
            if (settings?.RequireNativeGpuNoSilentFallback == true && !report.NoSilentFallbackReady)
                report.Block("Native final audit requires no-silent-fallback proof, but explicit fallback proof was missing.");
            if (settings?.RequireNativeGpuCompleteOutputOrExplicitFallback == true &&
                !report.NativeFinalizationBackendReady &&
                !report.ExplicitFallbackReady)
                report.Block("Native final audit requires either a complete native output backend or an explicit current-renderer fallback path.");
            // This check reads the job's own final output backend contract, not the report, and a
            // missing contract counts as not ready.
            if (settings?.RequireNativeGpuFinalOutputCoreForFinalAudit == true &&
                job.NativeGpuFinalOutputBackendContract?.FinalOutputCoreReady != true)
                report.Block("Native final audit requires NativeFinalOutputBackend Wave 1 Core, but the core report was missing or blocked.");
            return report;
        }
    }
}
