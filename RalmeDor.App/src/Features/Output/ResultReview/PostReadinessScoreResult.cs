/*
 * The outcome of a post-readiness score: a number, a grade that reads "Draft" until set,
 * summaries, per-category scores, highlights and warnings. The lists start as empty arrays rather
 * than null.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.Output.ResultReview
{
    public sealed class PostReadinessScoreResult
    {
        public int Score { get; set; }

        public string Grade { get; set; } = "Draft";

        /// <summary>
        /// For example, Score 72 with the default grade reads "72/100 - Draft".
        /// </summary>
        public string ScoreLabel => $"{Score}/100 - {Grade}";

        public string Summary { get; set; } = string.Empty;

        public string UploadSummary { get; set; } = string.Empty;

        public IReadOnlyList<PostReadinessScoreCategory> Categories { get; set; } = System.Array.Empty<PostReadinessScoreCategory>();

        public IReadOnlyList<string> Highlights { get; set; } = System.Array.Empty<string>();

        public IReadOnlyList<string> Warnings { get; set; } = System.Array.Empty<string>();
    }
}
