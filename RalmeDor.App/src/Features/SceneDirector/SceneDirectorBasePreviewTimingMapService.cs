/*
 * Builds, writes and reads a timing map for a base preview render: each slide with a positive
 * duration becomes a node laid end to end from time zero, and every pair of neighboring nodes gets
 * a boundary at the later node's start. WriteTimingMap computes the map from a render job and
 * stores it as indented JSON at the path ResolveTimingMapPath derives beside the preview. TryLoad
 * reads it back from such a path, accepting only maps with at least two nodes and one boundary.
 */
using System.IO;
using System.Text.Json;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorBasePreviewTimingMap
{
    public string Format { get; set; } = "RalmeDor.SceneDirector.BasePreviewTimingMap";

    public int Version { get; set; } = 1;

    public Guid CardId { get; set; }

    public string PreviewPath { get; set; } = string.Empty;

    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    public double TotalDurationSeconds { get; set; }

    /// <summary>
    /// Node order is playback order; BuildTimingMap produces one boundary fewer than there are
    /// nodes.
    /// </summary>
    public List<SceneDirectorBasePreviewNodeTiming> Nodes { get; set; } = new();

    public List<SceneDirectorBasePreviewBoundaryTiming> Boundaries { get; set; } = new();
}

public sealed class SceneDirectorBasePreviewNodeTiming
{
    public string Token { get; set; } = string.Empty;

    public int OrderIndex { get; set; }

    public string SlideId { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }

    public double DurationSeconds { get; set; }
}

public sealed class SceneDirectorBasePreviewBoundaryTiming
{
    public int OrderIndex { get; set; }

    public string StartToken { get; set; } = string.Empty;

    public string EndToken { get; set; } = string.Empty;

    public double BoundaryTimeSeconds { get; set; }
}

public static class SceneDirectorBasePreviewTimingMapService
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorBasePreviewTimingMapService");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string ResolveTimingMapPath(string previewPath)
    {
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            return string.Empty;
        }

        // With no directory part the result is a bare file name, so clips/a.mp4 maps to
        // clips/a.timing.json and a.mp4 to a.timing.json.
        var directory = Path.GetDirectoryName(previewPath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(previewPath);
        return Path.Combine(directory, stem + ".timing.json");
    }

    public static string WriteTimingMap(Guid cardId, string previewPath, RenderJob job)
    {
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            throw new ArgumentException("Preview path is required.", nameof(previewPath));
        }

        if (job is null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        var map = BuildTimingMap(cardId, previewPath, job);
        var path = ResolveTimingMapPath(previewPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppDomain.CurrentDomain.BaseDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(map, JsonOptions));
        Log.Information(
            "[SD_BASE_PREVIEW_TIMING_MAP_WRITTEN] Card={CardId} Path={Path} Nodes={Nodes} Boundaries={Boundaries} Duration={Duration:F3}s",
            cardId,
            path,
            map.Nodes.Count,
            map.Boundaries.Count,
            map.TotalDurationSeconds);
        return path;
    }

    public static bool TryLoad(string mapPath, out SceneDirectorBasePreviewTimingMap map)
    {
        // map is set to an empty instance before any check, so callers get a non-null map even
        // when false is returned.
        map = new SceneDirectorBasePreviewTimingMap();
        if (string.IsNullOrWhiteSpace(mapPath) || !File.Exists(mapPath))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(mapPath);
            var loaded = JsonSerializer.Deserialize<SceneDirectorBasePreviewTimingMap>(json, JsonOptions);
            // A map from a single slide has one node and no boundary, so it is refused here even
            // though WriteTimingMap can produce it.
            if (loaded is null || loaded.Boundaries.Count == 0 || loaded.Nodes.Count < 2)
            {
                return false;
            }

            map = loaded;
            return true;
        }
        catch (Exception ex)
        {
            // Read and parse errors are logged as a warning and reported as false rather than
            // thrown.
            Log.Warning(ex, "[SD_BASE_PREVIEW_TIMING_MAP_LOAD_FAIL] Path={Path}", mapPath);
            return false;
        }
    }

    private static SceneDirectorBasePreviewTimingMap BuildTimingMap(Guid cardId, string previewPath, RenderJob job)
    {
        var map = new SceneDirectorBasePreviewTimingMap
        {
            CardId = cardId,
            PreviewPath = previewPath,
            GeneratedAtUtc = DateTime.UtcNow
        };

        var cursor = 0d;
        // Slides that are null or last 0.001 seconds or less are left out before indexing, so
        // OrderIndex and the Node token count only the kept slides.
        var slides = job.Slides?.Where(x => x is not null && Math.Max(0, x.DurationSeconds) > 0.001).ToList() ?? new List<SlideRenderInfo>();
        for (var i = 0; i < slides.Count; i++)
        {
            var slide = slides[i];
            // The 0.001 floor never changes a kept slide, since the filter above already requires
            // a longer duration.
            var duration = Math.Max(0.001, slide.DurationSeconds);
            var start = cursor;
            var end = start + duration;
            map.Nodes.Add(new SceneDirectorBasePreviewNodeTiming
            {
                OrderIndex = i,
                Token = $"Node:{i}",
                SlideId = slide.Id ?? string.Empty,
                SourcePath = slide.PrimarySource?.PhysicalPath ?? string.Empty,
                StartSeconds = start,
                EndSeconds = end,
                DurationSeconds = duration
            });
            // Each node starts where the previous one ended; for durations 2.0, 0 and 3.5 the
            // nodes are Node:0 from 0 to 2 and Node:1 from 2 to 5.5, and the total is 5.5.
            cursor = end;
        }

        map.TotalDurationSeconds = cursor;
        // Stops one short of the last node, giving Nodes.Count - 1 boundaries; the example above
        // yields one boundary, from Node:0 to Node:1, at 2 seconds.
        for (var i = 0; i < map.Nodes.Count - 1; i++)
        {
            var current = map.Nodes[i];
            var next = map.Nodes[i + 1];
            map.Boundaries.Add(new SceneDirectorBasePreviewBoundaryTiming
            {
                OrderIndex = i,
                StartToken = current.Token,
                EndToken = next.Token,
                BoundaryTimeSeconds = next.StartSeconds
            });
        }

        return map;
    }
}
