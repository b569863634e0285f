/*
 * Inputs to a post-readiness score: which upload targets are wanted, which accounts are connected,
 * and whether comparison and showcase material exist. YouTube is wanted by default.
 */
namespace RalmeDor.App.Features.Output.ResultReview
{
    public sealed class PostReadinessScoreOptions
    {
        public bool WantsYouTube { get; set; } = true;

        public bool WantsTikTok { get; set; }

        public bool HasConnectedYouTubeChannel { get; set; }

        public bool HasConnectedTikTokAccount { get; set; }

        public bool HasBeforeComparison { get; set; }

        public bool HasShowcaseClip { get; set; }

        public string? ShowcaseClipPath { get; set; }
    }
}
