using RalmeDor.App.Features.Story.Guidance;
using Xunit;

namespace RalmeDor.Tests.Story;

public class StoryCardRepairRouteTests
{
    [Theory]
    [InlineData("open_story", StoryCardRepairRoute.StoryEditor)]
    [InlineData("open_narration", StoryCardRepairRoute.StoryEditor)]
    [InlineData("open_video_source", StoryCardRepairRoute.ImagesTab)]
    [InlineData("open_assets", StoryCardRepairRoute.ImagesTab)]
    [InlineData("open_assets_images", StoryCardRepairRoute.ImagesTab)]
    [InlineData("open_assets_clip", StoryCardRepairRoute.ImagesTab)]
    [InlineData("open_assets_ambient", StoryCardRepairRoute.VoiceTab)]
    [InlineData("open_voice", StoryCardRepairRoute.VoiceTab)]
    [InlineData("open_preset", StoryCardRepairRoute.Preset)]
    [InlineData("open_captions", StoryCardRepairRoute.Captions)]
    [InlineData("open_scene_director", StoryCardRepairRoute.SceneDirector)]
    [InlineData("open_hook", StoryCardRepairRoute.HookEngine)]
    [InlineData("rebuild_preview", StoryCardRepairRoute.RebuildPreview)]
    [InlineData("open_preview", StoryCardRepairRoute.PlayPreview)]
    [InlineData("open_render", StoryCardRepairRoute.Render)]
    [InlineData(" Ready_Render ", StoryCardRepairRoute.Render)]
    [InlineData("open_settings", StoryCardRepairRoute.Settings)]
    [InlineData("enter_guided", StoryCardRepairRoute.None)]
    public void Each_builder_action_key_routes_to_its_card_action(string key, StoryCardRepairRoute expected)
    {
        // Keys are matched after trimming and regardless of case, as " Ready_Render " shows. Asset
        // keys go to the images tab except ambient, which goes to the voice tab, and enter_guided
        // gives None.
        Assert.Equal(expected, StoryCardRepairRoutes.Resolve(key));
    }
}
