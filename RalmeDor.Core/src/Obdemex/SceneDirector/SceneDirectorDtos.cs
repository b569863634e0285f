/*
 * Holds plain mutable Scene Director data. SceneCommitState records whether director state has
 * been committed and whether the contract is locked. It also records who owns the truth, and the
 * time, source, summary and timeline revision of the last commit. The segment type is kept only
 * for legacy compatibility, and its Obsolete attribute forbids using it as render truth.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector
{
    public sealed class SceneCommitState
    {
        public bool HasCommittedSceneDirectorState { get; set; }
        public bool ContractLocked { get; set; }
        public SceneTruthOwner TruthOwner { get; set; }
        public DateTime? LastCommittedAtUtc { get; set; }
        public string CommitSource { get; set; } = string.Empty;
        public string CommitSummary { get; set; } = string.Empty;
        public int CommittedTimelineRevision { get; set; }
    }

    [Obsolete("Legacy compatibility model. Do not use as render truth. Hook structure is the sole owner.")]
    public sealed class SceneDirectorCommittedStructureSegment
    {
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit id without hyphens, which a deserializer
        /// that supplies Id overwrites.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string EffectId { get; set; } = string.Empty;
        public string PhaseName { get; set; } = string.Empty;
        public string PrimaryPhaseKey { get; set; } = string.Empty;
        public string? SecondaryPhaseKey { get; set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public bool IsBoundaryCarrier { get; set; }
        public bool ProtectTransitionWindow { get; set; }
        public bool AllowClipOverride { get; set; } = true;
        public int? BoundaryStartOrder { get; set; }
        public int? BoundaryEndOrder { get; set; }
    }
}
