using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public partial class VideoStoryCardData
{
    public GmadCardSettings? Gmad { get; set; }
}
