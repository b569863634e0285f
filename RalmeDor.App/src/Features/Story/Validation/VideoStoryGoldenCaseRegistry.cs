/*
 * Holds the fixed set of golden cases as one static array, built once when the class is
 * initialized. Ten cases list expected action families, with minimum truth scores between 64 and
 * 74. The two Unsupported cases expect no family and have a minimum of 0. Each entry sets only the
 * values that differ from the case class defaults, so script-only support stays on and detection
 * evidence and dedicated executor stay off unless the entry says otherwise. Ids and categories are
 * distinct across all twelve entries.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Validation;

/// <summary>
/// Apart from All, the class has no state, so every caller reads the same case objects. Those
/// objects expose only init accessors, so their properties cannot be reassigned after this
/// initializer runs.
/// </summary>
public static class VideoStoryGoldenCaseRegistry
{
    /// <summary>
    /// Across the entries, seven require a dedicated visible executor: fighter, drive, bomb, laser,
    /// multi-impact, fog and sabotage. Two turn the script-only route off, drive and bomb, and both
    /// of them also need the executor. Only climb-grip-release requires detection evidence. Climb
    /// and drive have the strictest threshold at 74, and head-turn has the loosest non-zero one at
    /// 64. Some keywords are multi-word phrases, such as "close call" or "scarred elder god",
    /// rather than single words.
    /// </summary>
    public static IReadOnlyList<VideoStoryGoldenCase> All { get; } = new[]
    {
        new VideoStoryGoldenCase
        {
            // As an example of the defaults, this entry raises MinimumTruthScore from 70 to 72 and
            // sets RequiresDedicatedVisibleExecutor to true. SupportsScriptOnlyRoute stays true
            // and RequiresDetectionEvidence stays false from the class defaults. Like every other
            // id here, it is lowercase and hyphenated, and its expected families are listed in
            // array order with Locomotion first.
            Id = "fighter-entrance-slide",
            Title = "Fighter entrance/slide",
            Category = VideoStoryGoldenCaseCategory.FighterEntranceSlide,
            Keywords = new[] { "fighter", "entrance", "slide", "jet", "plane" },
            ExpectedFamilies = new[] { GmadActionFamily.Locomotion, GmadActionFamily.ProjectedMotion },
            MinimumTruthScore = 72.0,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "Stage-and-slide motions should prefer locomotion, projected motion, or a dedicated choreography family over a generic pose tag."
        },
        new VideoStoryGoldenCase
        {
            Id = "climb-grip-release",
            Title = "Climb grip/release",
            Category = VideoStoryGoldenCaseCategory.ClimbGripRelease,
            Keywords = new[] { "climb", "ladder", "grip", "release", "hang" },
            ExpectedFamilies = new[] { GmadActionFamily.Choreography, GmadActionFamily.Locomotion },
            MinimumTruthScore = 74.0,
            RequiresDetectionEvidence = true,
            Notes = "Attachment → ascent → release is the cleanest stress test for campaign/contact fidelity."
        },
        new VideoStoryGoldenCase
        {
            Id = "drive-push-pull-object",
            Title = "Drive / push-pull object",
            Category = VideoStoryGoldenCaseCategory.DrivePushPullObject,
            Keywords = new[] { "drive", "push", "pull", "tow", "carry", "object" },
            ExpectedFamilies = new[] { GmadActionFamily.Choreography, GmadActionFamily.ProjectedMotion, GmadActionFamily.Locomotion },
            MinimumTruthScore = 74.0,
            SupportsScriptOnlyRoute = false,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "Contact-bearing actions must degrade honestly when the dedicated executor is still missing."
        },
        new VideoStoryGoldenCase
        {
            Id = "bomb-drop-punch-through",
            Title = "Bomb drop + punch-through",
            Category = VideoStoryGoldenCaseCategory.BombDropPunchThrough,
            Keywords = new[] { "bomb", "drop", "punch", "through", "obstacle" },
            ExpectedFamilies = new[] { GmadActionFamily.PunchThrough, GmadActionFamily.ToolUse },
            MinimumTruthScore = 70.0,
            SupportsScriptOnlyRoute = false,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "The validator should make it obvious when strike choreography still depends on placeholder/projected behavior."
        },
        new VideoStoryGoldenCase
        {
            Id = "laser-cut-open",
            Title = "Laser cut/open",
            Category = VideoStoryGoldenCaseCategory.LaserCutOpen,
            Keywords = new[] { "laser", "cut", "open", "beam", "door" },
            ExpectedFamilies = new[] { GmadActionFamily.ToolUse, GmadActionFamily.PunchThrough },
            MinimumTruthScore = 72.0,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "Beam/tool work needs stronger visible targeting than a generic glow or fallback motion."
        },
        new VideoStoryGoldenCase
        {
            Id = "multi-impact-close-call",
            Title = "Multi-impact close-call",
            Category = VideoStoryGoldenCaseCategory.MultiImpactCloseCall,
            Keywords = new[] { "multi", "close call", "near miss", "impact", "scatter" },
            ExpectedFamilies = new[] { GmadActionFamily.ImpactResponse, GmadActionFamily.Choreography },
            MinimumTruthScore = 70.0,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "The system must sequence more than one impact honestly instead of inventing certainty."
        },
        new VideoStoryGoldenCase
        {
            Id = "fog-blackout",
            Title = "Fog wall / visibility collapse",
            Category = VideoStoryGoldenCaseCategory.FogBlackout,
            Keywords = new[] { "fog", "smoke", "blackout", "whiteout", "visibility", "fog wall" },
            ExpectedFamilies = new[] { GmadActionFamily.Fog, GmadActionFamily.EnvironmentalWeather },
            MinimumTruthScore = 72.0,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "Spatial obscuration should route into visibility directly when environmental evidence exists."
        },
        new VideoStoryGoldenCase
        {
            Id = "ambient-breath",
            Title = "Ambient breath/eye reaction",
            Category = VideoStoryGoldenCaseCategory.AmbientBreath,
            Keywords = new[] { "breath", "pant", "sigh", "blink", "ambient" },
            ExpectedFamilies = new[] { GmadActionFamily.Ambient, GmadActionFamily.Facial },
            MinimumTruthScore = 68.0,
            Notes = "Ambient/subpixel behavior should remain honestly narrow and never masquerade as a full-body story beat."
        },
        new VideoStoryGoldenCase
        {
            Id = "sabotage-suspect-people",
            Title = "Sabotage / suspect people reaction",
            Category = VideoStoryGoldenCaseCategory.SabotageSuspectPeople,
            Keywords = new[] { "people", "witness", "crowd", "suspect", "sabotage", "observer" },
            ExpectedFamilies = new[] { GmadActionFamily.Ambient, GmadActionFamily.Choreography, GmadActionFamily.Locomotion },
            MinimumTruthScore = 70.0,
            RequiresDedicatedVisibleExecutor = true,
            Notes = "Observer coverage should land on dedicated witness choreography or moderator-resolved field semantics."
        },
        new VideoStoryGoldenCase
        {
            Id = "head-turn-follow",
            Title = "Head turn / follow",
            Category = VideoStoryGoldenCaseCategory.HeadTurnFollow,
            Keywords = new[] { "head", "face", "observe", "track", "follow", "look" },
            ExpectedFamilies = new[] { GmadActionFamily.Facial, GmadActionFamily.Ambient },
            MinimumTruthScore = 64.0,
            SupportsScriptOnlyRoute = true,
            Notes = "This should prefer facial or ambient presence paths when targeted detail directive evidence exists."
        },
        new VideoStoryGoldenCase
        {
            Id = "unsupported-state-hint",
            Title = "Unsupported state hint",
            Category = VideoStoryGoldenCaseCategory.UnsupportedStateHint,
            Keywords = new[] { "crystalline", "torn apart", "melt", "shatter" },
            ExpectedFamilies = new GmadActionFamily[0],
            MinimumTruthScore = 0.0,
            Notes = "State-hint routes are outside the supported GMAD-A1 action envelope and should not be required to resolve."
        },
        new VideoStoryGoldenCase
        {
            Id = "unsupported-ancient-god",
            Title = "Unsupported scarred ancient god",
            Category = VideoStoryGoldenCaseCategory.UnsupportedAncientGod,
            Keywords = new[] { "ancient god", "knee", "scarred knee", "martial history", "scarred body", "scarred elder god" },
            ExpectedFamilies = new GmadActionFamily[0],
            MinimumTruthScore = 0.0,
            Notes = "Lore-heavy body-history descriptions are outside the supported GMAD-A1 action envelope and should not be graded as a failure."
        }
    };
}
