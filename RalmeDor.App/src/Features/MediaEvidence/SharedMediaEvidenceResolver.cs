/*
 * Turns a media file into a MediaEvidenceMap by choosing an analyzer from the file extension, with
 * results cached under a fingerprint built from the file and an analyzer version string.
 * AnalyzeMedia handles whole images, videos and audio, while AnalyzeVideoSegment handles a time
 * range of one video under its own version string. After analysis both run the same finishing
 * steps in order: stamp source and schema fields, build shared targets, clamp scores, fill probe
 * data, then write the cache and the debug output. Exceptions thrown during analysis are logged
 * and replaced by fallback maps carrying a reason string.
 */
using System.IO;
using RalmeDor.App.Features.SceneUnderstanding.Semantic;
using RalmeDor.App.Features.Vision;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class SharedMediaEvidenceResolver
{
    /// <summary>
    /// Passed into every fingerprint and recorded in each map's diagnostics. Segment analysis
    /// extends it with the requested time range.
    /// </summary>
    private const string AnalyzerVersion = "SharedMediaEvidenceV4.LocalPoseV2B";
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<SharedMediaEvidenceResolver>();
    private readonly VisualEvidenceOpenCvAnalyzer _stillAnalyzer = new();
    private readonly LocalSemanticSceneProbe _semanticProbe = new();
    private readonly MediaEvidenceVideoSamplerBridge _videoBridge = new();
    private readonly MediaEvidenceDerivedScoreBuilder _scoreBuilder = new();
    private readonly MediaEvidenceCacheStore _cache = new();
    private readonly MediaEvidenceDebugWriter _debug = new();
    private readonly SharedTargetEvidenceBuilder _targetBuilder = new();
    /// <summary>
    /// One shared instance reused across callers, so its analyzer, cache and debug helpers are
    /// shared as well.
    /// </summary>
    public static SharedMediaEvidenceResolver Shared { get; } = new();

    public MediaEvidenceMap AnalyzeMedia(string sourcePath, int nodeIndex = 0, string? storyText = null, bool forceRefresh = false)
    {
        // A missing path returns early without any finishing steps, so nothing is cached or
        // written to debug output.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return Fallback(sourcePath ?? string.Empty, MediaEvidenceSourceKind.Unknown, "MissingSourcePath");
        }

        var fingerprint = MediaEvidenceFingerprint.FromFile(sourcePath, AnalyzerVersion);
        // forceRefresh skips only the read; the fresh result is still written back to the cache
        // further down.
        if (!forceRefresh && _cache.TryRead(fingerprint, out var cached))
        {
            // Cached maps are returned as stored, without re-running targets, clamping or probe
            // filling.
            return cached!;
        }

        var sourceKind = ResolveKind(sourcePath);
        MediaEvidenceMap map;
        try
        {
            // Unknown extensions become an UnsupportedMediaType fallback but still pass through
            // every finishing step below, including the cache write.
            map = sourceKind switch
            {
                MediaEvidenceSourceKind.Image => AnalyzeImage(sourcePath, nodeIndex, storyText),
                MediaEvidenceSourceKind.Video => AnalyzeVideo(sourcePath, nodeIndex),
                MediaEvidenceSourceKind.Audio => AnalyzeAudio(sourcePath),
                _ => Fallback(sourcePath, sourceKind, "UnsupportedMediaType")
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MEDIA_EVIDENCE_FALLBACK] Path={Path} Kind={Kind}", sourcePath, sourceKind);
            map = Fallback(sourcePath, sourceKind, "AnalyzeFailed:" + ex.GetType().Name);
        }

        // Replaces the path the analyzers stored with its absolute form.
        map.SourcePath = Path.GetFullPath(sourcePath);
        map.SourceKind = sourceKind;
        map.SourceFingerprint = fingerprint.CacheKey;
        map.SchemaVersion = 3;
        map.Diagnostics.AnalyzerVersions.Add(AnalyzerVersion);
        map.Diagnostics.CreatedUtc = DateTime.UtcNow;
        // Targets are built before Clamp and FillProbe run, so the target builder sees unclamped
        // scores and an unfilled probe.
        BuildSharedTargets(map);
        map.Scores.Clamp();
        FillProbe(map, sourcePath);
        // Fallback maps from the catch block are handed to the cache as well.
        _cache.Write(fingerprint, map);
        _debug.Write(map);
        return map;
    }


    public MediaEvidenceMap AnalyzeVideoSegment(string sourcePath, int nodeIndex, double startSeconds, double endSeconds, bool forceRefresh = false)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return Fallback(sourcePath ?? string.Empty, MediaEvidenceSourceKind.Video, "MissingSourcePath");
        }

        // The raw request values, formatted to three decimals, separate segments in the cache. For
        // example, 2 to 6.5 gives ":segment:2.000-6.500". Starts of -1 and 0 therefore get
        // different keys even though the bridge clamps both to 0.
        var analyzerVersion = $"{AnalyzerVersion}:segment:{startSeconds:0.000}-{endSeconds:0.000}";
        var fingerprint = MediaEvidenceFingerprint.FromFile(sourcePath, analyzerVersion);
        if (!forceRefresh && _cache.TryRead(fingerprint, out var cached))
        {
            return cached!;
        }

        MediaEvidenceMap map;
        try
        {
            // The bridge may clamp the start and replace a too-short end with the full duration,
            // so the analyzed range can differ from the key.
            var video = _videoBridge.AnalyzeSegment(sourcePath, nodeIndex, startSeconds, endSeconds);
            var visual = video.RepresentativeVisualEvidence ?? EmptyVisual(sourcePath, nodeIndex, "VideoVisualUnavailable");
            // Base scores come from the visual map and are then blended with the video profile's
            // motion data.
            map = new MediaEvidenceMap
            {
                SourcePath = sourcePath,
                SourceKind = MediaEvidenceSourceKind.Video,
                Quality = visual.HasRealEvidence ? MediaEvidenceQuality.PartialReal : MediaEvidenceQuality.Fallback,
                Visual = visual,
                Video = video,
                Scores = _scoreBuilder.BlendVideoMotion(_scoreBuilder.Build(visual, null), video)
            };
            map.Diagnostics.Notes.Add($"Video segment evidence Wave4: {startSeconds:0.000}-{endSeconds:0.000}s with motion curve/action peaks.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MEDIA_EVIDENCE_SEGMENT_FALLBACK] Path={Path}", sourcePath);
            map = Fallback(sourcePath, MediaEvidenceSourceKind.Video, "AnalyzeSegmentFailed:" + ex.GetType().Name);
        }

        map.SourcePath = Path.GetFullPath(sourcePath);
        map.SourceKind = MediaEvidenceSourceKind.Video;
        map.SourceFingerprint = fingerprint.CacheKey;
        map.SchemaVersion = 3;
        map.Diagnostics.AnalyzerVersions.Add(analyzerVersion);
        map.Diagnostics.CreatedUtc = DateTime.UtcNow;
        BuildSharedTargets(map);
        map.Scores.Clamp();
        FillProbe(map, sourcePath);
        _cache.Write(fingerprint, map);
        _debug.Write(map);
        return map;
    }

    /// <summary>
    /// Failures are contained here, so a map still gets an empty target profile and continues to
    /// the cache.
    /// </summary>
    private void BuildSharedTargets(MediaEvidenceMap map)
    {
        try
        {
            map.TargetEvidence = _targetBuilder.Build(map);
            // The note is written only when targets are usable; otherwise the built profile is
            // kept silently.
            if (map.TargetEvidence.HasUsableTargets)
            {
                map.Diagnostics.Notes.Add($"Shared target evidence V1: targets={map.TargetEvidence.Targets.Count}, events={map.TargetEvidence.Events.Count}.");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MEDIA_TARGET_EVIDENCE_FALLBACK] Path={Path}", map.SourcePath);
            map.TargetEvidence = new MediaTargetEvidenceProfile();
            map.Diagnostics.Notes.Add("Shared target evidence failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The semantic probe runs after the visual pass and receives its result together with the
    /// optional story text. Quality depends only on the visual result.
    /// </summary>
    private MediaEvidenceMap AnalyzeImage(string path, int nodeIndex, string? storyText)
    {
        var visual = _stillAnalyzer.AnalyzeStillImage(path, nodeIndex);
        var semantic = _semanticProbe.AnalyzeStillImage(path, nodeIndex, visual, storyText);
        return new MediaEvidenceMap
        {
            SourcePath = path,
            SourceKind = MediaEvidenceSourceKind.Image,
            Quality = visual.HasRealEvidence ? MediaEvidenceQuality.LocalSemanticOrVisualReal : MediaEvidenceQuality.Fallback,
            Visual = visual,
            Semantic = semantic,
            Scores = _scoreBuilder.Build(visual, semantic),
            Diagnostics = { Notes = { "Image evidence built from OpenCV visual evidence plus optional local semantic probe." } }
        };
    }

    /// <summary>
    /// Covers the whole clip, from 0 to the probed duration.
    /// </summary>
    private MediaEvidenceMap AnalyzeVideo(string path, int nodeIndex)
    {
        var video = _videoBridge.Analyze(path, nodeIndex);
        var visual = video.RepresentativeVisualEvidence ?? EmptyVisual(path, nodeIndex, "VideoVisualUnavailable");
        return new MediaEvidenceMap
        {
            SourcePath = path,
            SourceKind = MediaEvidenceSourceKind.Video,
            Quality = visual.HasRealEvidence ? MediaEvidenceQuality.PartialReal : MediaEvidenceQuality.Fallback,
            Visual = visual,
            Video = video,
            Scores = _scoreBuilder.BlendVideoMotion(_scoreBuilder.Build(visual, null), video),
            Diagnostics = { Notes = { "Video evidence Wave4 is probe + representative visual evidence + clip motion/action peaks." } }
        };
    }

    /// <summary>
    /// Audio maps carry default scores and no visual or video data, and their quality level is
    /// chosen from the analyzer's fallback flag.
    /// </summary>
    private static MediaEvidenceMap AnalyzeAudio(string path)
    {
        var audio = MediaEvidenceAudioAnalyzerBridge.Analyze(path, 24);
        return new MediaEvidenceMap
        {
            SourcePath = path,
            SourceKind = MediaEvidenceSourceKind.Audio,
            Quality = audio.FallbackUsed ? MediaEvidenceQuality.PartialReal : MediaEvidenceQuality.LocalSemanticOrVisualReal,
            Audio = audio,
            Scores = new MediaEvidenceScores(),
            Diagnostics = new MediaEvidenceDiagnostics { FallbackUsed = audio.FallbackUsed, FallbackReason = audio.FallbackUsed ? "AudioAnalysisFallback" : string.Empty }
        };
    }

    /// <summary>
    /// A visual placeholder is attached only for image and video kinds, always at node 0. Audio and
    /// unknown kinds get null.
    /// </summary>
    private static MediaEvidenceMap Fallback(string path, MediaEvidenceSourceKind kind, string reason)
    {
        return new MediaEvidenceMap
        {
            SourcePath = path,
            SourceKind = kind,
            Quality = MediaEvidenceQuality.Fallback,
            Visual = kind is MediaEvidenceSourceKind.Image or MediaEvidenceSourceKind.Video ? EmptyVisual(path, 0, reason) : null,
            Scores = new MediaEvidenceScores().Clamp(),
            Diagnostics = new MediaEvidenceDiagnostics { FallbackUsed = true, FallbackReason = reason },
            TargetEvidence = new MediaTargetEvidenceProfile()
        };
    }

    /// <summary>
    /// A negative node index is clamped, so -3 gives NodeIndex 0 and NodeKey "Node:0".
    /// </summary>
    private static VisualEvidenceMap EmptyVisual(string path, int nodeIndex, string reason) => new VisualEvidenceMap
    {
        NodeIndex = Math.Max(0, nodeIndex),
        NodeKey = $"Node:{Math.Max(0, nodeIndex)}",
        SourcePath = path ?? string.Empty,
        FullFrame = VisualEvidenceSnapshot.Empty(reason),
        Summary = "Visual evidence unavailable: " + reason
    };

    /// <summary>
    /// Only the lowercased extension is checked, so "CLIP.MP4" maps to Video and file contents are
    /// never examined.
    /// </summary>
    private static MediaEvidenceSourceKind ResolveKind(string path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        return ext switch
        {
            ".png" or ".jpg" or ".bmp" or ".jpeg" or ".webp" => MediaEvidenceSourceKind.Image,
            ".mp4" or ".mov" or ".mkv" or ".m4v" or ".avi" or ".webm" => MediaEvidenceSourceKind.Video,
            ".wav" or ".mp3" or ".m4a" or ".wma" or ".aac" or ".flac" => MediaEvidenceSourceKind.Audio,
            _ => MediaEvidenceSourceKind.Unknown
        };
    }

    /// <summary>
    /// Audio data is applied before video data, so if a map has both, the video's duration and
    /// HasAudio win.
    /// </summary>
    private static void FillProbe(MediaEvidenceMap map, string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A file removed since analysis gets a size of 0 instead of throwing.
            map.Probe.FileSizeBytes = info.Exists ? info.Length : 0;
            if (map.Audio is not null)
            {
                map.Probe.DurationSeconds = map.Audio.DurationSeconds;
                map.Probe.HasAudio = true;
            }
            if (map.Video is not null)
            {
                map.Probe.DurationSeconds = map.Video.DurationSeconds;
                map.Probe.Fps = map.Video.Fps;
                map.Probe.Width = map.Video.Width;
                map.Probe.Height = map.Video.Height;
                map.Probe.HasAudio = map.Video.HasAudio;
            }
            if (map.SourceKind == MediaEvidenceSourceKind.Image && File.Exists(path))
            {
                // Image dimensions come from decoding the file again; an empty result leaves the
                // width and height unchanged.
                using var bitmap = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Unchanged);
                if (!bitmap.Empty())
                {
                    map.Probe.Width = bitmap.Width;
                    map.Probe.Height = bitmap.Height;
                }
            }
        }
        catch (Exception ex)
        {
            // Probe errors become warnings, so the map is still cached and returned.
            map.Diagnostics.Warnings.Add("ProbeFillFailed:" + ex.GetType().Name);
        }
    }
}
