/*
 * One labelled scoring category, with its earned score and maximum, that makes up a post-readiness
 * score.
 */
namespace RalmeDor.App.Features.Output.ResultReview
{
    public sealed class PostReadinessScoreCategory
    {
        public string Name { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public int Score { get; set; }

        public int MaxScore { get; set; }
    }
}
