/*
 * Holds immutable descriptions of a dance move and of an analysed source clip; the clip record
 * turns its duration and score values into yes/no checks and a one-line text summary.
 */
namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatMusicDanceMotionProfile(
    BeatMusicDanceMoveKind Kind,
    string DisplayName,
    BeatMusicDanceTargetRegion TargetRegion,
    bool IsFastRepeatable,
    bool AllowsCameraImpact,
    string CreatorIntent);

internal sealed record BeatMusicDanceSourceProfile(
    string SourcePath,
    double SourceStartSeconds,
    double DurationSeconds,
    bool ModelBacked,
    double SubjectVisibilityScore,
    double FootVisibilityScore,
    double CoreMotionScore,
    double UpperMotionScore,
    double SingleTakeConfidence)
{
    /// <summary>
    /// Both limits are inclusive, so a 22-second clip with confidence 0.54 qualifies.
    /// </summary>
    public bool IsShortSingleTakeDance => DurationSeconds <= 22 && SingleTakeConfidence >= 0.54;
    public bool FootworkAllowed => FootVisibilityScore >= 0.42;
    public string Summary => $"single={SingleTakeConfidence:0.00}; foot={FootVisibilityScore:0.00}; core={CoreMotionScore:0.00}; upper={UpperMotionScore:0.00}; subject={SubjectVisibilityScore:0.00}; pose={ModelBacked}";
}
