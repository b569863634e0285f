/*
 * Keeps rendered transition previews in memory, keyed by render key, for up to three minutes each
 * and at most twelve once a store has pruned. TryGet drops an expired entry when it is read, while
 * Store writes the entry and then prunes expired entries followed by the oldest ones by
 * CreatedUtc. Age is measured from each preview's own CreatedUtc, not from when it was stored.
 */
using Serilog;
using System.Collections.Concurrent;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// In-memory cache for Scene Director transition-preview frame sequences.
/// </summary>
public sealed class SceneDirectorTransitionPreviewFrameCache
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorTransitionPreviewFrameCache");
    /// <summary>
    /// Keys match exactly (ordinal, case-sensitive); the concurrent map lets callers on different
    /// threads read and store without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, SceneDirectorRenderedTransitionPreview> _entries =
        new(StringComparer.Ordinal);

    private const int MaxEntries = 12;
    private static readonly TimeSpan EntryTtl = TimeSpan.FromMinutes(3);

    public int Count => _entries.Count;

    public bool TryGet(string renderKey, out SceneDirectorRenderedTransitionPreview? renderedPreview)
    {
        renderedPreview = null;

        if (string.IsNullOrWhiteSpace(renderKey))
        {
            return false;
        }

        if (!_entries.TryGetValue(renderKey, out var cached) ||
            cached == null)
        {
            return false;
        }

        // Expiry is lazy: a stale entry is removed only when it is requested here or when a later
        // Store prunes.
        var age = DateTime.UtcNow - cached.CreatedUtc;
        if (age > EntryTtl)
        {
            _entries.TryRemove(renderKey, out _);
            Log.Verbose(
                "[SD_TRANSITION_PREVIEW_FRAME_CACHE_EXPIRED] AgeMs={AgeMs:F0} TtlMs={TtlMs:F0} Remaining={Remaining}",
                age.TotalMilliseconds,
                EntryTtl.TotalMilliseconds,
                _entries.Count);
            return false;
        }

        renderedPreview = cached;
        return true;
    }

    public void Store(string renderKey, SceneDirectorRenderedTransitionPreview renderedPreview)
    {
        if (string.IsNullOrWhiteSpace(renderKey) || renderedPreview == null)
        {
            Log.Warning(
                "[SD_TRANSITION_PREVIEW_FRAME_CACHE_STORE_SKIPPED] RenderKey={RenderKey} HasPreview={HasPreview} Entries={Entries}",
                renderKey ?? "<none>",
                renderedPreview != null,
                _entries.Count);
            return;
        }

        // Indexer assignment replaces any preview already held under the same key instead of
        // failing.
        _entries[renderKey] = renderedPreview;

        Log.Verbose(
            "[SD_TRANSITION_PREVIEW_FRAME_CACHE_STORED] Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} Entries={Entries}",
            renderedPreview.EffectId,
            renderedPreview.FrameCount,
            renderedPreview.Width,
            renderedPreview.Height,
            renderedPreview.FrameRate,
            _entries.Count);

        PruneIfNeeded();
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private void PruneIfNeeded()
    {
        var now = DateTime.UtcNow;

        // Expired keys are collected into a list first and removed afterwards, so removal happens
        // outside the LINQ enumeration.
        var expiredKeys = _entries
            .Where(x => now - x.Value.CreatedUtc > EntryTtl)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            _entries.TryRemove(key, out _);
        }

        if (_entries.Count <= MaxEntries)
        {
            return;
        }

        // Math.Max keeps the count non-negative if entries vanished since the check. With 14 fresh
        // entries, 2 are removed, earliest CreatedUtc first; that can include the preview just
        // stored if it was created earliest.
        var removeCount = Math.Max(0, _entries.Count - MaxEntries);

        var oldestKeys = _entries
            .OrderBy(x => x.Value.CreatedUtc)
            .Take(removeCount)
            .Select(x => x.Key)
            .ToList();

        var removed = 0;
        foreach (var key in oldestKeys)
        {
            // Only successful removals are counted, since another thread may already have removed
            // a key.
            if (_entries.TryRemove(key, out _))
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            Log.Verbose(
                "[SD_TRANSITION_PREVIEW_FRAME_CACHE_PRUNED] Removed={Removed} Remaining={Remaining}",
                removed,
                _entries.Count);
        }
    }
}
