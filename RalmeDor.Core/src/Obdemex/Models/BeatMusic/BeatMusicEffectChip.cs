/*
 * Describes one beat-synced effect placed on a music timeline. The positional values give its
 * name, id, start time, duration, intensity and accent colour. Init-only properties add match
 * scores, dance direction, user placement and render settings. The two-argument constructor
 * accepts a free-form name and derives the rest: Normalize folds the name into a lowercase key,
 * ResolveDisplayName maps that key to a display name, and the id, duration and accent lookups are
 * all keyed by that display name. Adding an effect therefore needs a matching entry in all four
 * switches, or it falls through to the Beat Punch defaults.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.BeatMusic
{
    /// <summary>
    /// Values passed straight to this positional constructor are stored as given with no checking;
    /// only the name-based constructor guarantees a known id, a duration from the table and a
    /// "#RRGGBB" accent.
    /// </summary>
    public sealed record BeatMusicEffectChip(
        string Name,
        string EffectId,
        double TimeSeconds,
        double DurationSeconds,
        double Intensity,
        string AccentHex)
    {
        /// <summary>
        /// The init-only properties below default to empty strings, zero or false, and the
        /// name-based constructor sets none of them, so callers add them through an object
        /// initializer or a with-expression.
        /// </summary>
        public string MatchedBeatKind { get; init; } = string.Empty;

        public string MatchedRole { get; init; } = string.Empty;

        public double MatchConfidence { get; init; }

        public string Reason { get; init; } = string.Empty;

        /// <summary>
        /// Unlike the other string properties, this one has no default, so it stays null unless
        /// set.
        /// </summary>
        public string MatchedSourcePath { get; init; }

        public double EffectFitScore { get; init; }

        public double EffectSceneSupportScore { get; init; }

        public double EffectQuotaPenalty { get; init; }

        public string EffectFitFamily { get; init; } = string.Empty;

        public string EffectFitReason { get; init; } = string.Empty;

        public bool EffectSuppressed { get; init; }

        public string DanceTargetRegion { get; init; } = string.Empty;

        public double DanceDirectionX { get; init; }

        public double DanceDirectionY { get; init; }

        public bool IsUserOwned { get; init; }

        public bool UserLocked { get; init; }

        public string UserPlacementId { get; init; } = string.Empty;

        public string UserSourceVariant { get; init; } = string.Empty;

        public string UserSourcePreviewPath { get; init; } = string.Empty;

        /// <summary>
        /// Null means no placement time has been recorded.
        /// </summary>
        public DateTime? UserPlacedAtUtc { get; init; }

        public string BeatLabAnchorTarget { get; init; } = string.Empty;

        public string BeatLabRenderScope { get; init; } = string.Empty;

        public string BeatLabTriggerMode { get; init; } = string.Empty;

        public bool BeatLabMotionRequired { get; init; }

        public double BeatLabCooldownSeconds { get; init; }

        /// <summary>
        /// Each resolver normalizes the name again on its own, and intensity is fixed at 1.0; for
        /// example ("bass-blur", 2.0) becomes Bass Blur, VS|SD.Beat.BassBlur, 2.0 s, 0.48 s, 1.0,
        /// #A76BFF.
        /// </summary>
        public BeatMusicEffectChip(string name, double timeSeconds)
            : this(
                ResolveDisplayName(name),
                ResolveEffectId(name),
                timeSeconds,
                ResolveDuration(name),
                1.0,
                ResolveAccent(name))
        {
        }

        /// <summary>
        /// Accepts short aliases as well as full ids, because Normalize strips the id prefix:
        /// "VS|SD.Beat.BeatZoom" round-trips to Beat Zoom. Several keys share one name; "shake",
        /// "impactshake" and "camerasnap" all give Camera Snap, and "colortrail" gives Color Trail
        /// Pro. Unknown, null or blank input gives Beat Punch.
        /// </summary>
        private static string ResolveDisplayName(string name)
        {
            return Normalize(name) switch
            {
                "flash" or "impactflash" => "Impact Flash",
                "shake" or "impactshake" => "Camera Snap",
                "blur" or "bassblur" => "Bass Blur",
                "hold" or "freezehit" => "Freeze Hit",
                "pull" or "pullback" => "Pullback",
                "dropslam" => "Drop Slam",
                "camerasnap" => "Camera Snap",
                "beatzoom" => "Beat Zoom",
                "basswarp" => "Bass Warp",
                "echotrail" => "Echo Trail",
                "neontrace" => "Neon Trace",
                "chromaticsplit" => "Chromatic Split",
                "glitchtear" => "Glitch Tear",
                "framechop" => "Frame Chop",
                "colorpulse" => "Color Pulse",
                "vignetteslam" => "Vignette Slam",
                "lenspush" => "Lens Push",
                "directionalsmear" => "Directional Smear",
                "shadowpop" => "Shadow Pop",
                "scenepop" => "Scene Pop",
                "colortrailpro" or "colortrail" => "Color Trail Pro",
                "hipcolortrail" => "Hip Color Trail",
                "coreorbitglow" => "Core Orbit Glow",
                "footstepspark" => "Foot Step Spark",
                "armswipetrail" => "Arm Swipe Trail",
                "bodybounceslam" => "Body Bounce Slam",
                "cleanposeglow" => "Clean Pose Glow",
                _ => "Beat Punch"
            };
        }

        /// <summary>
        /// Keyed by display name, so every alias collapses to one id. Beat Punch has no case of its
        /// own and takes the default. "VS|SD.Beat.Punch" normalizes to "punch", which matches no
        /// alias, so it still resolves through Beat Punch back to VS|SD.Beat.Punch.
        /// </summary>
        private static string ResolveEffectId(string name)
        {
            return ResolveDisplayName(name) switch
            {
                "Impact Flash" => "VS|SD.Beat.ImpactFlash",
                "Bass Blur" => "VS|SD.Beat.BassBlur",
                "Pullback" => "VS|SD.Beat.Pullback",
                "Freeze Hit" => "VS|SD.Beat.FreezeHit",
                "Drop Slam" => "VS|SD.Beat.DropSlam",
                "Camera Snap" => "VS|SD.Beat.CameraSnap",
                "Beat Zoom" => "VS|SD.Beat.BeatZoom",
                "Bass Warp" => "VS|SD.Beat.BassWarp",
                "Echo Trail" => "VS|SD.Beat.EchoTrail",
                "Neon Trace" => "VS|SD.Beat.NeonTrace",
                "Chromatic Split" => "VS|SD.Beat.ChromaticSplit",
                "Glitch Tear" => "VS|SD.Beat.GlitchTear",
                "Frame Chop" => "VS|SD.Beat.FrameChop",
                "Color Pulse" => "VS|SD.Beat.ColorPulse",
                "Vignette Slam" => "VS|SD.Beat.VignetteSlam",
                "Lens Push" => "VS|SD.Beat.LensPush",
                "Directional Smear" => "VS|SD.Beat.DirectionalSmear",
                "Shadow Pop" => "VS|SD.Beat.ShadowPop",
                "Scene Pop" => "VS|SD.Beat.ScenePop",
                "Color Trail Pro" => "VS|SD.Beat.ColorTrailPro",
                "Hip Color Trail" => "VS|SD.Beat.HipColorTrail",
                "Core Orbit Glow" => "VS|SD.Beat.CoreOrbitGlow",
                "Foot Step Spark" => "VS|SD.Beat.FootStepSpark",
                "Arm Swipe Trail" => "VS|SD.Beat.ArmSwipeTrail",
                "Body Bounce Slam" => "VS|SD.Beat.BodyBounceSlam",
                "Clean Pose Glow" => "VS|SD.Beat.CleanPoseGlow",
                _ => "VS|SD.Beat.Punch"
            };
        }

        /// <summary>
        /// Lengths in seconds, from 0.24 for Glitch Tear up to 0.72 for Color Trail Pro. Unmatched
        /// names, including Beat Punch, get 0.34.
        /// </summary>
        private static double ResolveDuration(string name)
        {
            return ResolveDisplayName(name) switch
            {
                "Impact Flash" => 0.28,
                "Bass Blur" => 0.48,
                "Pullback" => 0.56,
                "Freeze Hit" => 0.34,
                "Drop Slam" => 0.52,
                "Camera Snap" => 0.32,
                "Beat Zoom" => 0.44,
                "Bass Warp" => 0.46,
                "Echo Trail" => 0.58,
                "Neon Trace" => 0.42,
                "Chromatic Split" => 0.30,
                "Glitch Tear" => 0.24,
                "Frame Chop" => 0.26,
                "Color Pulse" => 0.38,
                "Vignette Slam" => 0.44,
                "Lens Push" => 0.38,
                "Directional Smear" => 0.40,
                "Shadow Pop" => 0.36,
                "Scene Pop" => 0.34,
                "Color Trail Pro" => 0.72,
                "Hip Color Trail" => 0.46,
                "Core Orbit Glow" => 0.54,
                "Foot Step Spark" => 0.30,
                "Arm Swipe Trail" => 0.44,
                "Body Bounce Slam" => 0.38,
                "Clean Pose Glow" => 0.42,
                _ => 0.34
            };
        }

        /// <summary>
        /// Returns "#RRGGBB" strings, and several effects share one colour; for example Color Trail
        /// Pro and Hip Color Trail both use #FF4FD8. Unmatched names get #FFB45E.
        /// </summary>
        private static string ResolveAccent(string name)
        {
            return ResolveDisplayName(name) switch
            {
                "Impact Flash" => "#FFE17A",
                "Bass Blur" => "#A76BFF",
                "Pullback" => "#FF76C8",
                "Freeze Hit" => "#77F0B7",
                "Drop Slam" => "#FF7A37",
                "Camera Snap" => "#79B8FF",
                "Beat Zoom" => "#6FEFFF",
                "Bass Warp" => "#B96BFF",
                "Echo Trail" => "#8CF6FF",
                "Neon Trace" => "#50FFCA",
                "Chromatic Split" => "#FF5DF6",
                "Glitch Tear" => "#55E8FF",
                "Frame Chop" => "#E7FF76",
                "Color Pulse" => "#FF7BD5",
                "Vignette Slam" => "#B079FF",
                "Lens Push" => "#73D7FF",
                "Directional Smear" => "#7DA7FF",
                "Shadow Pop" => "#9D77FF",
                "Scene Pop" => "#FFFFFF",
                "Color Trail Pro" => "#FF4FD8",
                "Hip Color Trail" => "#FF4FD8",
                "Core Orbit Glow" => "#8CF6FF",
                "Foot Step Spark" => "#FFE17A",
                "Arm Swipe Trail" => "#7DA7FF",
                "Body Bounce Slam" => "#FF7A37",
                "Clean Pose Glow" => "#B6F7FF",
                _ => "#FFB45E"
            };
        }

        /// <summary>
        /// Null, empty or whitespace input returns an empty key, which matches no case and so leads
        /// to the Beat Punch defaults.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // The prefix is removed without regard to case and wherever it occurs; then spaces,
            // hyphens and underscores are dropped and the result is lowercased. For example "
            // Impact_Flash " gives "impactflash" and "vs|sd.beat.Drop Slam" gives "dropslam".
            return value
                .Trim()
                .Replace("VS|SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();
        }
    }
}
