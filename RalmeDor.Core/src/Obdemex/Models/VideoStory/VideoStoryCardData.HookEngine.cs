using RalmeDor.Core.Obdemex.HookEngine;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public partial class VideoStoryCardData
{
    public HookEngineState HookEngine { get; set; } = new();
}
