/*
 * Keeps preview frame lists in memory by ordinal string key, with a four-minute lifetime and a cap
 * of 28 entries. Store stamps each entry with the current UTC time and then prunes. TryGet drops
 * an entry it finds expired and logs that through a throttled gate. Age counts from the last Store
 * of a key, so storing the same key again restarts it.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using RalmeDor.App.Features.SceneDirector.Diagnostics;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionPreviewCache
{
    private const int MaxEntries = 28;
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorLookAuditionPreviewCache");
    private static readonly TimeSpan EntryTtl = TimeSpan.FromMinutes(4);
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.Ordinal);

    public bool TryGet(string key, out IReadOnlyList<ImageSource> frames)
    {
        frames = Array.Empty<ImageSource>();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (!_entries.TryGetValue(key, out var entry))
        {
            return false;
        }

        // Pruning runs only inside Store, so expiry is also checked here on read. An entry is
        // refused once more than four minutes have passed since it was stored.
        if (DateTime.UtcNow - entry.CreatedUtc > EntryTtl)
        {
            _entries.Remove(key);
            LogThrottled("SD_LOOK_AUDITION_CACHE_EXPIRED", key, "Expired preview tile frames.");
            return false;
        }

        frames = entry.Frames;
        return frames.Count > 0;
    }

    public void Store(string key, IReadOnlyList<ImageSource> frames)
    {
        if (string.IsNullOrWhiteSpace(key) || frames == null || frames.Count == 0)
        {
            return;
        }

        _entries[key] = new CacheEntry(frames, DateTime.UtcNow);
        PruneIfNeeded();
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private void PruneIfNeeded()
    {
        var now = DateTime.UtcNow;
        // ToList collects the keys before any removal, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var expired in _entries
                     .Where(x => now - x.Value.CreatedUtc > EntryTtl)
                     .Select(x => x.Key)
                     .ToList())
        {
            _entries.Remove(expired);
        }

        if (_entries.Count <= MaxEntries)
        {
            return;
        }

        // Expired entries are removed first, so this cap only evicts live ones. For example, with
        // 30 live entries the 2 with the oldest CreatedUtc are removed.
        foreach (var stale in _entries
                     .OrderBy(x => x.Value.CreatedUtc)
                     .Take(_entries.Count - MaxEntries)
                     .Select(x => x.Key)
                     .ToList())
        {
            _entries.Remove(stale);
        }
    }

    private static void LogThrottled(string tag, string key, string message)
    {
        // The same 12-second window is passed to both gate calls. A summary of held-back messages
        // is written just before the current message.
        var gate = SceneDirectorLogGate.ShouldLog(tag, key, TimeSpan.FromSeconds(12), out var suppressed);
        if (!gate)
        {
            return;
        }

        SceneDirectorLogGate.WriteSuppressedSummary(Log, tag, key, suppressed, TimeSpan.FromSeconds(12));
        Log.Debug("[{Tag}] Key={Key} Message={Message}", tag, key, message);
    }

    private sealed class CacheEntry
    {
        public CacheEntry(IReadOnlyList<ImageSource> frames, DateTime createdUtc)
        {
            Frames = frames;
            CreatedUtc = createdUtc;
        }

        public IReadOnlyList<ImageSource> Frames { get; }
        public DateTime CreatedUtc { get; }
    }
}
