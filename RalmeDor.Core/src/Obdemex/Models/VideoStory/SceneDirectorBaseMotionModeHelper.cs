/*
 * Maps a story's base-motion mode to a normalized mode, a strength multiplier, fixed texts, cache
 * tokens and a set of effect parameters. The mode-based members pass the mode through Normalize
 * first, so an unknown enum value behaves as Smooth everywhere. Preview caching has two layers.
 * BuildPreviewInputFingerprint concatenates story timings and media-file facts into a text
 * fingerprint, and BuildPreviewCacheKey combines that fingerprint with the mode to index the
 * story's preview cache, which RememberCachedPreview writes and TryResolveCachedPreview reads.
 * ApplyToEffectParams rewrites a shared parameter dictionary in place. It either zeroes motion or
 * raises values to per-mode floors and clamps them to ceilings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Enums;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public static class SceneDirectorBaseMotionModeHelper
{
    /// <summary>
    /// First segment of every key from BuildPreviewCacheKey, so changing it makes every stored
    /// cache entry unreachable.
    /// </summary>
    public const string PreviewCacheGeneration = "SceneDirectorBaseMotionPreviewV7CleanCameraAntiGhost";
    /// <summary>
    /// First token of every fingerprint from BuildPreviewFingerprint;
    /// IsCurrentPreviewFingerprintForMode compares it exactly, so changing it marks all existing
    /// previews as not current.
    /// </summary>
    public const string PreviewFingerprintGeneration = "base-preview-v7-clean-camera-anti-ghost";
    /// <summary>
    /// Used for every number written into fingerprints, so decimals use '.' whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the four named non-Smooth modes to themselves. Every other value maps to Smooth,
    /// including Smooth itself and any integer cast to the enum without a named member, so an
    /// out-of-range stored value never throws and acts as Smooth.
    /// </summary>
    public static SceneDirectorBaseMotionMode Normalize(SceneDirectorBaseMotionMode mode)
    {
        return mode switch
        {
            SceneDirectorBaseMotionMode.Off => SceneDirectorBaseMotionMode.Off,
            SceneDirectorBaseMotionMode.Cinematic => SceneDirectorBaseMotionMode.Cinematic,
            SceneDirectorBaseMotionMode.MaxImpact => SceneDirectorBaseMotionMode.MaxImpact,
            SceneDirectorBaseMotionMode.DeepMotion => SceneDirectorBaseMotionMode.DeepMotion,
            _ => SceneDirectorBaseMotionMode.Smooth,
        };
    }

    /// <summary>
    /// Resolved motion mode for a story. Smooth is deliberately the default;
    /// Deep Motion is only active when explicitly selected.
    /// </summary>
    public static SceneDirectorBaseMotionMode Resolve(VideoStoryCardData? story)
    {
        // A missing story gets the Smooth default without any story state being read.
        if (story is null)
            return SceneDirectorBaseMotionMode.Smooth;

        // The stored value is normalized, so a story holding an unknown enum value resolves to
        // Smooth.
        return Normalize(story.SceneDirectorBaseMotionMode);
    }

    public static bool IsEnabled(SceneDirectorBaseMotionMode mode)
    {
        // Every mode except Off counts as enabled, including Deep Motion.
        return Normalize(mode) != SceneDirectorBaseMotionMode.Off;
    }

    /// <summary>
    /// The long Video Source static compositor is useful as a carrier for wipes,
    /// overlays, ghosts and audit charts. It must not be the sole reason a video
    /// segment stopped looking like source/original video; final rendered Obdemex
    /// video clips are passed through separately by the effect pipeline.
    /// </summary>
    public static bool ShouldEnableVideoSourceFinalRender(SceneDirectorBaseMotionMode mode)
    {
        // Unlike IsEnabled, this also returns false for Deep Motion, which matches
        // ApplyToEffectParams zeroing all motion for Deep Motion when videoSourceMode is true;
        // only Smooth, Cinematic and Max Impact return true.
        var normalized = Normalize(mode);
        return normalized != SceneDirectorBaseMotionMode.Off
            && normalized != SceneDirectorBaseMotionMode.DeepMotion;
    }

    public static bool IsDeepMotion(SceneDirectorBaseMotionMode mode)
    {
        return Normalize(mode) == SceneDirectorBaseMotionMode.DeepMotion;
    }

    public static double ResolveStrengthMultiplier(SceneDirectorBaseMotionMode mode)
    {
        // Smooth is the 1.0 baseline and Off yields 0. ApplyToEffectParams multiplies intensity
        // and strength by this value directly and uses a partial Lerp toward it for the other
        // amounts.
        return Normalize(mode) switch
        {
            SceneDirectorBaseMotionMode.Off => 0.0,
            SceneDirectorBaseMotionMode.Cinematic => 1.18,
            SceneDirectorBaseMotionMode.MaxImpact => 1.48,
            SceneDirectorBaseMotionMode.DeepMotion => 1.08,
            _ => 1.0,
        };
    }

    /// <summary>
    /// Display text for each normalized mode; unknown values show as Smooth.
    /// </summary>
    public static string GetLabel(SceneDirectorBaseMotionMode mode)
    {
        return Normalize(mode) switch
        {
            SceneDirectorBaseMotionMode.Off => "Off",
            SceneDirectorBaseMotionMode.Cinematic => "Cinematic",
            SceneDirectorBaseMotionMode.MaxImpact => "Max Impact",
            SceneDirectorBaseMotionMode.DeepMotion => "Deep Motion",
            _ => "Smooth",
        };
    }

    /// <summary>
    /// This token becomes the second segment of cache keys and the second token of preview
    /// fingerprints, and IsCurrentPreviewFingerprintForMode compares against it, so renaming a
    /// token orphans existing entries and fingerprints for that mode.
    /// </summary>
    public static string GetCacheToken(SceneDirectorBaseMotionMode mode)
    {
        return Normalize(mode) switch
        {
            SceneDirectorBaseMotionMode.Off => "off",
            SceneDirectorBaseMotionMode.Cinematic => "cinematic",
            SceneDirectorBaseMotionMode.MaxImpact => "max-impact",
            SceneDirectorBaseMotionMode.DeepMotion => "deep-motion",
            _ => "smooth",
        };
    }

    public static string GetDescription(SceneDirectorBaseMotionMode mode)
    {
        return Normalize(mode) switch
        {
            SceneDirectorBaseMotionMode.Off => "No automatic camera movement.",
            SceneDirectorBaseMotionMode.Cinematic => "Camera-like depth with anti-ghost protection.",
            SceneDirectorBaseMotionMode.MaxImpact => "Strong camera movement, still protected against double contours.",
            SceneDirectorBaseMotionMode.DeepMotion => "Clean 2.5D depth for still images; auto-tames risky shots.",
            _ => "Clean camera movement for most stories.",
        };
    }

    /// <summary>
    /// Status sentence per normalized mode; unknown values get the Smooth sentence.
    /// </summary>
    public static string GetRenderStatus(SceneDirectorBaseMotionMode mode)
    {
        return Normalize(mode) switch
        {
            SceneDirectorBaseMotionMode.Off => "Motion set to Off. Effects and transitions stay active.",
            SceneDirectorBaseMotionMode.Cinematic => "Motion set to Cinematic. Clean camera depth with anti-ghost protection.",
            SceneDirectorBaseMotionMode.MaxImpact => "Motion set to Max Impact. Stronger camera motion with anti-ghost clamps.",
            SceneDirectorBaseMotionMode.DeepMotion => "Deep Motion uses clean 2.5D depth and auto-tames risky images before render.",
            _ => "Motion set to Smooth. This is the safest clean-camera default.",
        };
    }

    /// <summary>
    /// Produces generation, mode token and fingerprint joined by '|'. A blank fingerprint becomes a
    /// fixed placeholder, so all callers without one share a single key per mode; otherwise the
    /// fingerprint is trimmed. Example: Cinematic with " abc " gives the generation constant
    /// followed by "|cinematic|abc".
    /// </summary>
    public static string BuildPreviewCacheKey(SceneDirectorBaseMotionMode mode, string inputFingerprint)
    {
        return string.Join("|",
            PreviewCacheGeneration,
            GetCacheToken(mode),
            string.IsNullOrWhiteSpace(inputFingerprint) ? "no-input-fingerprint" : inputFingerprint.Trim());
    }

    /// <summary>
    /// Joins tokens with ';'. The first two tokens are the generation and the mode token, which is
    /// exactly what IsCurrentPreviewFingerprintForMode checks. The input fingerprint and the size
    /// and write time of the preview and timing-map files follow, so regenerating either file
    /// changes the result.
    /// </summary>
    public static string BuildPreviewFingerprint(
        SceneDirectorBaseMotionMode mode,
        string inputFingerprint,
        string previewPath,
        string timingMapPath)
    {
        var parts = new List<string>
        {
            PreviewFingerprintGeneration,
            GetCacheToken(mode),
            string.IsNullOrWhiteSpace(inputFingerprint) ? "input:none" : "input:" + inputFingerprint.Trim()
        };

        AppendFileFingerprint(parts, "preview", previewPath);
        AppendFileFingerprint(parts, "timing", timingMapPath);
        return string.Join(";", parts);
    }

    /// <summary>
    /// Captures what shapes a preview: story timing values, the hook-motion-only flag, the
    /// narration file, and each media unit's metadata, source file and anchor file. A change in any
    /// of these gives a different string and therefore a different cache key. A null story yields a
    /// fixed marker instead of throwing.
    /// </summary>
    public static string BuildPreviewInputFingerprint(VideoStoryCardData? story, string? narrationAudioPath)
    {
        if (story is null)
            return "story:null";

        // Times use three decimals in the invariant culture, so 12.3456 becomes "12.346" on any
        // machine, and differences below half a millisecond leave the fingerprint unchanged.
        // Absent beats 2 and 3 get labelled placeholders, so a null stays distinct from 0.000.
        var parts = new List<string>
        {
            "inputs-v3-duration-truth",
            story.StoryEndSeconds.ToString("0.000", Invariant),
            story.NarrationDurationSeconds.ToString("0.000", Invariant),
            story.Beat1StartSeconds.ToString("0.000", Invariant),
            story.Beat2StartSeconds.HasValue ? story.Beat2StartSeconds.Value.ToString("0.000", Invariant) : "beat2:null",
            story.Beat3StartSeconds.HasValue ? story.Beat3StartSeconds.Value.ToString("0.000", Invariant) : "beat3:null",
            story.SceneDirectorBasePreviewUseHookMotionOnly ? "hookMotionOnly:1" : "hookMotionOnly:0"
        };

        AppendFileFingerprint(parts, "narration", narrationAudioPath);

        // Null units are dropped and the rest are sorted by OrderIndex. With distinct indexes the
        // result does not depend on enumeration order, while changing a unit's OrderIndex changes
        // the fingerprint.
        foreach (var unit in story.GetPreferredAdaptiveStoryMediaUnits()
                                  .Where(x => x is not null)
                                  .OrderBy(x => x.OrderIndex))
        {
            // ResolvedDurationSeconds reflects the trimmed segment, so moving segment bounds
            // changes the fingerprint even when the source file itself is unchanged.
            parts.Add($"unit:{unit.OrderIndex}:{unit.SourceType}:{unit.IsVideoClip}:{unit.SourceDurationSeconds.ToString("0.000", Invariant)}:{unit.ResolvedDurationSeconds.ToString("0.000", Invariant)}");
            AppendFileFingerprint(parts, "source", unit.SourcePath);
            // The anchor comes from the representative frame, the thumbnail or a still source;
            // when none exists, a null path records "anchor:empty".
            AppendFileFingerprint(parts, "anchor", unit.ResolveVisualAnchorPath());
        }

        return string.Join(";", parts);
    }

    /// <summary>
    /// Checks only the header. The first token must equal the generation constant exactly, and the
    /// second must match the mode token ignoring case; the input and file tokens are not compared.
    /// Tokens are trimmed and empty ones dropped first. A fingerprint built for Cinematic passes
    /// for Cinematic but fails for Max Impact.
    /// </summary>
    public static bool IsCurrentPreviewFingerprintForMode(string? fingerprint, SceneDirectorBaseMotionMode mode)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return false;

        var tokens = fingerprint.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Length >= 2
            && string.Equals(tokens[0], PreviewFingerprintGeneration, StringComparison.Ordinal)
            && string.Equals(tokens[1], GetCacheToken(mode), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when all of these hold: the story flags its preview as fresh, the preview and
    /// timing-map files both exist, and the stored fingerprint carries the current generation and
    /// the token of the story's own mode. Changing the story's mode therefore makes the preview
    /// stale even though the fresh flag stays set.
    /// </summary>
    public static bool HasCurrentFreshPreviewForMode(VideoStoryCardData? story)
    {
        if (story is null)
            return false;

        if (!story.SceneDirectorBasePreviewFresh)
            return false;

        if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath) || !File.Exists(story.SceneDirectorBasePreviewPath))
            return false;

        if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewTimingMapPath) || !File.Exists(story.SceneDirectorBasePreviewTimingMapPath))
            return false;

        return IsCurrentPreviewFingerprintForMode(story.SceneDirectorBasePreviewFingerprint, story.SceneDirectorBaseMotionMode);
    }

    /// <summary>
    /// Finds the entry by the key for mode and fingerprint, then re-checks the stored mode and the
    /// exact, case-sensitive input fingerprint. The re-check matters because the dictionary created
    /// by RememberCachedPreview ignores case in keys. Both files must also still exist.
    /// </summary>
    public static bool TryResolveCachedPreview(
        VideoStoryCardData? story,
        SceneDirectorBaseMotionMode mode,
        string? inputFingerprint,
        out SceneDirectorBaseMotionPreviewCacheEntry entry)
    {
        // Assigned before any check, so every false return leaves entry as a new empty instance
        // rather than null.
        entry = new SceneDirectorBaseMotionPreviewCacheEntry();

        if (story?.SceneDirectorBaseMotionPreviewCache is null || story.SceneDirectorBaseMotionPreviewCache.Count == 0)
            return false;

        // A null fingerprint is treated as empty, matching RememberCachedPreview, so both sides
        // land on the placeholder key.
        var key = BuildPreviewCacheKey(mode, inputFingerprint ?? string.Empty);
        if (!story.SceneDirectorBaseMotionPreviewCache.TryGetValue(key, out var cached) || cached is null)
            return false;

        if (Normalize(cached.Mode) != Normalize(mode))
            return false;

        if (!string.Equals(cached.InputFingerprint ?? string.Empty, inputFingerprint ?? string.Empty, StringComparison.Ordinal))
            return false;

        // An entry whose files were deleted counts as a miss but is left in the cache.
        if (string.IsNullOrWhiteSpace(cached.PreviewPath) || !File.Exists(cached.PreviewPath))
            return false;

        if (string.IsNullOrWhiteSpace(cached.TimingMapPath) || !File.Exists(cached.TimingMapPath))
            return false;

        entry = cached;
        return true;
    }

    /// <summary>
    /// Stores a preview under the key for the normalized mode and input fingerprint, replacing any
    /// earlier entry with that key. Calls with no story or with blank paths are ignored silently.
    /// File existence is not checked here; TryResolveCachedPreview checks it on lookup.
    /// </summary>
    public static void RememberCachedPreview(
        VideoStoryCardData? story,
        SceneDirectorBaseMotionMode mode,
        string? inputFingerprint,
        string previewPath,
        string timingMapPath,
        string summary)
    {
        if (story is null || string.IsNullOrWhiteSpace(previewPath) || string.IsNullOrWhiteSpace(timingMapPath))
            return;

        // Created on first use with case-insensitive keys; a dictionary that already exists keeps
        // its own comparer.
        story.SceneDirectorBaseMotionPreviewCache ??= new Dictionary<string, SceneDirectorBaseMotionPreviewCacheEntry>(StringComparer.OrdinalIgnoreCase);
        var normalized = Normalize(mode);
        // Stored untrimmed while the key uses the trimmed text. Lookup compares the stored text
        // with the caller's exact value, so the same string must be passed when resolving.
        var fingerprintText = inputFingerprint ?? string.Empty;
        var key = BuildPreviewCacheKey(normalized, fingerprintText);
        story.SceneDirectorBaseMotionPreviewCache[key] = new SceneDirectorBaseMotionPreviewCacheEntry
        {
            Mode = normalized,
            PreviewPath = previewPath,
            TimingMapPath = timingMapPath,
            InputFingerprint = fingerprintText,
            CreatedUtc = DateTime.UtcNow,
            Summary = summary ?? string.Empty
        };
    }

    /// <summary>
    /// Shared rule for image, clip, music and low-quality live-preview param objects.
    /// In Video Source mode the motion drives final source framing rather than a hidden underlay.
    /// Anti-ghost: keep camera drift separate from depth pressure and keep source-copy visible.
    /// </summary>
    public static void ApplyToEffectParams(
        IDictionary<string, double> values,
        SceneDirectorBaseMotionMode mode,
        bool videoSourceMode)
    {
        // A null dictionary is ignored.
        if (values is null)
            return;

        var normalized = Normalize(mode);
        // The mode is stored as its numeric enum value because the dictionary holds only doubles.
        values["sceneDirectorBaseMotionMode"] = (double)normalized;
        values["sceneDirectorBaseMotionMultiplier"] = ResolveStrengthMultiplier(normalized);

        // Off zeroes every base-motion amount and sets the force-off and underlay-suppressed
        // flags. Keys not listed here, such as centres and quality profile, keep their previous
        // values.
        if (normalized == SceneDirectorBaseMotionMode.Off)
        {
            values["baseMotionForceOff"] = 1;
            values["baseMotionUnderlaySuppressed"] = 1;
            values["baseMotionSelectorActive"] = 0;
            values["baseMotionIntensity"] = 0;
            values["baseMotionStrength"] = 0;
            values["baseMotionNoiseScale"] = 0;
            values["baseMotionSpeed"] = 0;
            values["baseMotionLifeAmount"] = 0;
            values["baseMotionSourceDrift"] = 0;
            values["baseMotionDestDrift"] = 0;
            values["baseMotionLightPulseAmount"] = 0;
            values["baseMotionShadowAmount"] = 0;
            values["sceneDirectorCarrierPreservedHookMotion"] = 0;
            values["sceneDirectorVideoSourceFinalBaseMotion"] = 0;
            values["sceneDirectorVideoSourceFinalMotionVisible"] = 0;
            return;
        }

        if (normalized == SceneDirectorBaseMotionMode.DeepMotion)
        {
            // Video Source Deep Motion must be clean. The Video Source carrier surface can
            // become a recursive/ghost candidate even at small offsets, so final video
            // MP4 clips keep their native motion and Deep Motion is not applied there.
            if (videoSourceMode)
            {
                // Same zeroing as Off, plus a flag recording that Deep Motion was skipped;
                // ShouldEnableVideoSourceFinalRender also returns false for this mode.
                values["baseMotionForceOff"] = 1;
                values["baseMotionUnderlaySuppressed"] = 1;
                values["baseMotionSelectorActive"] = 0;
                values["baseMotionIntensity"] = 0;
                values["baseMotionStrength"] = 0;
                values["baseMotionNoiseScale"] = 0;
                values["baseMotionSpeed"] = 0;
                values["baseMotionLifeAmount"] = 0;
                values["baseMotionSourceDrift"] = 0;
                values["baseMotionDestDrift"] = 0;
                values["baseMotionLightPulseAmount"] = 0;
                values["baseMotionShadowAmount"] = 0;
                values["sceneDirectorCarrierPreservedHookMotion"] = 0;
                values["sceneDirectorVideoSourceFinalBaseMotion"] = 0;
                values["sceneDirectorVideoSourceFinalMotionVisible"] = 0;
                values["sceneDirectorDeepMotionVideoSkipped"] = 1;
                return;
            }

            // Deep Motion on non-video sources uses fixed minimums instead of ScaleOrFloor:
            // existing values are raised and clamped, never multiplied. Example: an absent
            // intensity gives max(0, 0.34 × 1.08) = 0.3672, under the 0.88 ceiling, while an
            // existing 0.95 is clamped to 0.88.
            var deepMultiplier = ResolveStrengthMultiplier(normalized);
            values["baseMotionForceOff"] = 0;
            values["baseMotionUnderlaySuppressed"] = 0;
            values["baseMotionSelectorActive"] = 1;
            values["baseMotionPrimaryFamily"] = 1;
            values["baseMotionQualityProfile"] = 4;
            values["baseMotionCleanCameraPolicy"] = 1;
            values["baseMotionAntiGhostGate"] = 1;
            // Read returns 0 for absent or non-finite entries, so Math.Max here acts as a floor.
            values["baseMotionLifeProfile"] = Math.Max(Read(values, "baseMotionLifeProfile"), 0.24);
            // Positions prefer the base-motion key, then the generic key, then a fixed default; an
            // existing value is kept as it is.
            values["baseMotionCenterX"] = Read(values, "baseMotionCenterX", Read(values, "centerX", 0.5));
            values["baseMotionCenterY"] = Read(values, "baseMotionCenterY", Read(values, "centerY", 0.46));
            // Radius falls back to the generic radius and is then raised to at least 0.24; the
            // secondary radius works the same way with 0.16.
            values["baseMotionRadius"] = Math.Max(Read(values, "baseMotionRadius", Read(values, "radius")), 0.24);
            values["baseMotionSecondaryX"] = Read(values, "baseMotionSecondaryX", Read(values, "secondaryX", 0.56));
            values["baseMotionSecondaryY"] = Read(values, "baseMotionSecondaryY", Read(values, "secondaryY", 0.52));
            values["baseMotionSecondaryRadius"] = Math.Max(Read(values, "baseMotionSecondaryRadius", Read(values, "secondaryRadius")), 0.16);
            values["baseMotionIntensity"] = Clamp(Math.Max(Read(values, "baseMotionIntensity"), 0.34 * deepMultiplier), 0.0, 0.88);
            values["baseMotionStrength"] = Clamp(Math.Max(Read(values, "baseMotionStrength"), 0.30 * deepMultiplier), 0.0, 1.12);
            values["baseMotionNoiseScale"] = Clamp(Math.Max(Read(values, "baseMotionNoiseScale"), 0.52), 0.18, 1.20);
            values["baseMotionSpeed"] = Clamp(Math.Max(Read(values, "baseMotionSpeed"), 0.075), 0.02, 0.46);
            values["baseMotionLifeAmount"] = Clamp(Math.Max(Read(values, "baseMotionLifeAmount"), 0.22), 0.0, 0.74);
            values["baseMotionSourceDrift"] = Clamp(Math.Max(Read(values, "baseMotionSourceDrift"), 0.016), 0.0, 0.082);
            values["baseMotionDestDrift"] = Clamp(Math.Max(Read(values, "baseMotionDestDrift"), 0.020), 0.0, 0.092);
            values["baseMotionLightPulseAmount"] = Clamp(Math.Max(Read(values, "baseMotionLightPulseAmount"), 0.006), 0.0, 0.072);
            values["baseMotionShadowAmount"] = Clamp(Math.Max(Read(values, "baseMotionShadowAmount"), 0.008), 0.0, 0.078);
            values["sceneDirectorCarrierPreservedHookMotion"] = 0;
            values["sceneDirectorVideoSourceFinalBaseMotion"] = 0;
            values["sceneDirectorVideoSourceFinalMotionVisible"] = 1;
            values["sceneDirectorDeepMotionVideoSkipped"] = 0;
            return;
        }

        // Only Smooth, Cinematic and Max Impact reach this point, because Off and Deep Motion
        // returned above, so each `_` arm below applies only to Max Impact. Existing values are
        // multiplied, so a second call on the same dictionary scales them again, up to the
        // ceilings.
        var multiplier = ResolveStrengthMultiplier(normalized);
        values["baseMotionForceOff"] = 0;
        values["baseMotionUnderlaySuppressed"] = 0;
        values["baseMotionSelectorActive"] = 1;

        // Clean-camera floors are intentionally conservative:
        // Smooth/Cinematic should summon depth/parallax, not scroll the image, rebuild a subject, or add recursive side ghosts.
        var intensityFloor = videoSourceMode
            ? normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.44, SceneDirectorBaseMotionMode.Smooth => 0.34, _ => 0.54 }
            : normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.24, SceneDirectorBaseMotionMode.Smooth => 0.16, _ => 0.34 };
        var strengthFloor = videoSourceMode
            ? normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.76, SceneDirectorBaseMotionMode.Smooth => 0.52, _ => 1.02 }
            : normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.16, SceneDirectorBaseMotionMode.Smooth => 0.08, _ => 0.26 };
        var noiseScaleFloor = videoSourceMode
            ? normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.70, SceneDirectorBaseMotionMode.Smooth => 0.46, _ => 0.94 }
            : 0.0;
        var speedFloor = videoSourceMode
            ? normalized switch { SceneDirectorBaseMotionMode.Cinematic => 0.34, SceneDirectorBaseMotionMode.Smooth => 0.22, _ => 0.48 }
            : (normalized == SceneDirectorBaseMotionMode.Smooth ? 0.018 : 0.035);
        // For non-video sources the noise, life, drift, light and shadow floors are 0, so absent
        // values there stay 0; only intensity, strength and speed get a minimum.
        var lifeFloor = videoSourceMode ? 0.20 : 0.0;
        var sourceDriftFloor = videoSourceMode ? 0.014 : 0.0;
        var destDriftFloor = videoSourceMode ? 0.018 : 0.0;
        var lightFloor = videoSourceMode ? 0.014 : 0.0;
        var shadowFloor = videoSourceMode ? 0.018 : 0.0;

        // Example: Cinematic on a non-video source with intensity absent gives 0.24 × 1.18 =
        // 0.2832. An existing 0.3 becomes 0.354. Both stay under the 1.12 ceiling.
        ScaleOrFloor(values, "baseMotionIntensity", intensityFloor, multiplier, videoSourceMode ? 1.28 : 1.12);
        ScaleOrFloor(values, "baseMotionStrength", strengthFloor, multiplier, videoSourceMode ? 1.70 : 1.46);
        // The secondary amounts use a softened multiplier, since Lerp(1.0, m, t) moves only part
        // of the way from 1 toward the mode's multiplier. For Max Impact (1.48) with t = 0.42 this
        // gives 1 + 0.48 × 0.42 = 1.2016.
        ScaleOrFloor(values, "baseMotionNoiseScale", noiseScaleFloor, Lerp(1.0, multiplier, 0.42), videoSourceMode ? 1.46 : 1.18);
        ScaleOrFloor(values, "baseMotionSpeed", speedFloor, Lerp(1.0, multiplier, 0.36), videoSourceMode ? 0.76 : 0.54);
        ScaleOrFloor(values, "baseMotionLifeAmount", lifeFloor, Lerp(1.0, multiplier, 0.24), 0.78);
        ScaleOrFloor(values, "baseMotionSourceDrift", sourceDriftFloor, Lerp(1.0, multiplier, 0.30), 0.12);
        ScaleOrFloor(values, "baseMotionDestDrift", destDriftFloor, Lerp(1.0, multiplier, 0.30), 0.14);
        ScaleOrFloor(values, "baseMotionLightPulseAmount", lightFloor, Lerp(1.0, multiplier, 0.24), 0.16);
        ScaleOrFloor(values, "baseMotionShadowAmount", shadowFloor, Lerp(1.0, multiplier, 0.22), 0.18);
        // Smooth 1, Cinematic 2, Max Impact 3; the Deep Motion branch sets 4.
        values["baseMotionQualityProfile"] = normalized switch
        {
            SceneDirectorBaseMotionMode.Cinematic => 2,
            SceneDirectorBaseMotionMode.Smooth => 1,
            _ => 3,
        };
        values["baseMotionCleanCameraPolicy"] = 1;
        values["baseMotionAntiGhostGate"] = 1;

        // For non-video sources the centre and radius keys and the three sceneDirector motion
        // flags are left untouched, so they keep any value from the caller or an earlier call.
        if (videoSourceMode)
        {
            // Raised to at least 2; a higher existing value stays.
            values["baseMotionPrimaryFamily"] = Math.Max(Read(values, "baseMotionPrimaryFamily"), 2);
            values["baseMotionLifeProfile"] = Math.Max(Read(values, "baseMotionLifeProfile"), 0.28);
            // Uses 0.5 only when the key is absent or non-finite; unlike the Deep Motion branch,
            // it does not fall back to the generic centerX.
            values["baseMotionCenterX"] = Read(values, "baseMotionCenterX", 0.5);
            values["baseMotionCenterY"] = Read(values, "baseMotionCenterY", 0.47);
            values["baseMotionRadius"] = Math.Max(Read(values, "baseMotionRadius"), normalized == SceneDirectorBaseMotionMode.Smooth ? 0.28 : 0.32);
            values["baseMotionSecondaryX"] = Read(values, "baseMotionSecondaryX", 0.54);
            values["baseMotionSecondaryY"] = Read(values, "baseMotionSecondaryY", 0.52);
            values["baseMotionSecondaryRadius"] = Math.Max(Read(values, "baseMotionSecondaryRadius"), normalized == SceneDirectorBaseMotionMode.Smooth ? 0.20 : 0.24);
            values["sceneDirectorCarrierPreservedHookMotion"] = 1;
            values["sceneDirectorVideoSourceFinalBaseMotion"] = 1;
            values["sceneDirectorVideoSourceFinalMotionVisible"] = 1;
        }
    }

    /// <summary>
    /// Appends "label:empty" for a blank path, "label:missing:path" when the file does not exist,
    /// or "label:path:size:ticks" from the file's length and UTC last-write time. A rewrite that
    /// changes the size or write time therefore changes the token. The trimmed path is used both
    /// for the check and in the text.
    /// </summary>
    private static void AppendFileFingerprint(List<string> parts, string label, string? path)
    {
        if (parts is null)
            return;

        if (string.IsNullOrWhiteSpace(path))
        {
            parts.Add($"{label}:empty");
            return;
        }

        var trimmed = path.Trim();
        if (!File.Exists(trimmed))
        {
            parts.Add($"{label}:missing:{trimmed}");
            return;
        }

        var info = new FileInfo(trimmed);
        parts.Add($"{label}:{trimmed}:{info.Length}:{info.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>
    /// Values at or below 0.0001, absent or non-finite count as unset and become floor ×
    /// multiplier; other values are multiplied. The result is raised to at least the floor and then
    /// clamped to [0, ceiling]. Example: Smooth video strength of 0.4 gives 0.4 × 1.0 = 0.4, which
    /// is raised to the floor of 0.52.
    /// </summary>
    private static void ScaleOrFloor(IDictionary<string, double> values, string key, double floor, double multiplier, double ceiling)
    {
        var current = Read(values, key);
        var scaled = current > 0.0001 ? current * multiplier : floor * multiplier;
        values[key] = Clamp(Math.Max(floor, scaled), 0.0, ceiling);
    }

    /// <summary>
    /// Absent, NaN or infinite entries return the fallback, so malformed parameters never reach
    /// Math.Max or a multiplication.
    /// </summary>
    private static double Read(IDictionary<string, double> values, string key, double fallback = 0.0)
    {
        return values.TryGetValue(key, out var value) && !double.IsNaN(value) && !double.IsInfinity(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Non-finite input returns min, not max.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return min;

        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// t is clamped to [0, 1], so the result always lies between a and b.
    /// </summary>
    private static double Lerp(double a, double b, double t)
    {
        return a + (b - a) * Clamp(t, 0.0, 1.0);
    }
}
