using System;
using RalmeDor.Core.Media.Ranking.Determinism;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.Core.Media.Ranking.Preflight
{
    public sealed class PreflightError
    {
        public PreflightErrorCode Code { get; set; } = PreflightErrorCode.Unknown;
        public string Message { get; set; } = string.Empty;
        public int? RankNumber { get; set; }
        public Guid? SlotId { get; set; }
        public string? StableId { get; set; }

        public override string ToString()
        {
            var text = $"{Code}: {Message}";
            if (RankNumber.HasValue) text += $" Rank={RankNumber.Value}";
            if (SlotId.HasValue) text += $" Slot={SlotId.Value}";
            if (!string.IsNullOrWhiteSpace(StableId)) text += $" Source={StableId}";
            return text;
        }
    }

    /// <summary>
    /// Either a plan with its determinism hash, or the first error that stopped the preflight.
    /// </summary>
    public sealed class RankingPreflightResult
    {
        public bool IsSuccess { get; private init; }
        public PreflightError? Error { get; private init; }
        public RankingTimelinePlan? Plan { get; private init; }
        public DeterminismHash? Hash { get; private init; }

        public static RankingPreflightResult Success(RankingTimelinePlan plan, DeterminismHash hash)
            => new() { IsSuccess = true, Plan = plan, Hash = hash };

        public static RankingPreflightResult Fail(PreflightError error)
            => new() { IsSuccess = false, Error = error };
    }
}
