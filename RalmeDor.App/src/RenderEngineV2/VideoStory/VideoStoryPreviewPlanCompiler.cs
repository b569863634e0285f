using System;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    /// <summary>
    /// One entry point for the plans that previews and renders use: the effect plan of the card,
    /// with the committed Scene Director events merged in and the render gate applied, so a
    /// preview and the final render see the same plan. A story the reveal session takes
    /// (ShouldUseNlrs) gets its plan through the reveal mappers, which keep it on the session as
    /// its preview or render plan.
    /// </summary>
    public static class VideoStoryPreviewPlanCompiler
    {
        private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "VideoStoryPreviewPlanCompiler");

        public static VideoStoryEffectPlan BuildFullRenderPlan(VideoStoryCardData story, double masterTimelineSeconds)
            => Compile(story, masterTimelineSeconds, renderPlan: true, mode: "FullRender");

        public static VideoStoryEffectPlan BuildFullPreviewPlan(VideoStoryCardData story, double masterTimelineSeconds)
            => Compile(story, masterTimelineSeconds, renderPlan: false, mode: "FullPreview");

        /// <summary>
        /// The plan of the story's full timeline, for a preview of its first headSeconds; the
        /// caller cuts the windows at the head. A story without a known length is planned over
        /// the head alone.
        /// </summary>
        public static VideoStoryEffectPlan BuildHeadPlan(VideoStoryCardData story, double headSeconds)
        {
            double head = Math.Max(0.001, headSeconds);
            double storySeconds = Math.Max(story?.StoryEndSeconds ?? 0, story?.NarrationDurationSeconds ?? 0);
            return Compile(story, Math.Max(head, storySeconds), renderPlan: false, mode: "HeadPreview");
        }

        private static VideoStoryEffectPlan Compile(VideoStoryCardData? story, double masterTimelineSeconds, bool renderPlan, string mode)
        {
            story ??= new VideoStoryCardData();
            var reveal = StoryRevealIntegrationService.Shared;
            VideoStoryEffectPlan plan = !reveal.ShouldUseNlrs(story, masterTimelineSeconds)
                ? VideoStoryEffectPlanBuilder.Build(story, masterTimelineSeconds)
                : renderPlan
                    ? StoryRevealRenderMapper.Map(story, reveal.GetOrBuild(story, masterTimelineSeconds), masterTimelineSeconds)
                    : StoryRevealPreviewMapper.MapInternal(story, reveal.GetOrBuild(story, masterTimelineSeconds), masterTimelineSeconds, forRender: false);
            bool overlayApplied = SceneDirectorPlanOverlayService.TryApply(story, plan, renderPlan);
            VideoStoryRenderGate.Apply(story, plan, renderPlan, mode);
            Log.Debug(
                "[VS_PLAN_COMPILED] Mode={Mode} Total={Total:F3} Segments={Segments} SceneDirectorOverlay={Overlay}",
                mode,
                plan.TotalDurationSeconds,
                plan.Segments.Count,
                overlayApplied);
            return plan;
        }
    }
}
