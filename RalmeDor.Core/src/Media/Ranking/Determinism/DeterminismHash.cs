/*
 * Holds a combined determinism hash, its four component hashes and metadata; every property is
 * settable, and GeneratedUtc defaults to the time the object is created.
 */
using System;

namespace RalmeDor.Core.Media.Ranking.Determinism
{
    public sealed class DeterminismHash
    {
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// GeneratedUtc is left out, so two results built from the same inputs print identically.
        /// </summary>
        public override string ToString()
            => $"Hash={Value} V={InputsVersion} Timeline={TimelineHash} Norm={NormalizationHash} Render={RenderSettingsHash} Toolchain={ToolchainHash}";

        public string InputsVersion { get; set; } = "1";

        public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

        // Component hashes
        public string TimelineHash { get; set; } = string.Empty;
        public string NormalizationHash { get; set; } = string.Empty;
        public string RenderSettingsHash { get; set; } = string.Empty;
        public string ToolchainHash { get; set; } = string.Empty;
    }
}
