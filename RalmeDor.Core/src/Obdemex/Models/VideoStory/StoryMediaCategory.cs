namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>
/// The slot a story media unit fills. Unassigned is 0, so a unit with no set category is not
/// taken for a video slot.
/// </summary>
public enum StoryMediaCategory
{
    Unassigned = 0,
    LoopingVideo1 = 1
}
