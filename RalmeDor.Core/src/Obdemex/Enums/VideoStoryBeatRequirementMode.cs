/*
 * Five named modes; Auto is last, and the default value is AllThree.
 */
namespace RalmeDor.Core.Obdemex.Enums
{
    public enum VideoStoryBeatRequirementMode
    {
        AllThree,
        Beat1And2,
        Beat1And3,
        AllowFallback,
        Auto
    }
}
