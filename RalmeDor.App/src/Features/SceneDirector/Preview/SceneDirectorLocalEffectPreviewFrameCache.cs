/*
 * Caches rendered local-effect previews by render key, expiring each entry three minutes after its
 * CreatedUtc and holding at most 18 entries once pruning has run. TryGet drops an expired entry
 * when it is read. Store replaces any entry under the same key, then prunes. Pruning first removes
 * every expired entry, then evicts the oldest by CreatedUtc until the count is back at the cap.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorLocalEffectPreviewFrameCache
{
    private const int MaxEntries = 18;
    private static readonly ILogger Log = global::Serilog.Log.ForContext("Component", "SceneDirectorLocalEffectPreviewFrameCache");
    private static readonly TimeSpan EntryTtl = TimeSpan.FromMinutes(3);
    private readonly ConcurrentDictionary<string, SceneDirectorRenderedLocalEffectPreview> _entries =
        new(StringComparer.Ordinal);

    public int Count => _entries.Count;

    public bool TryGet(string renderKey, out SceneDirectorRenderedLocalEffectPreview renderedPreview)
    {
        renderedPreview = null;
        if (string.IsNullOrWhiteSpace(renderKey))
        {
            return false;
        }

        // A stored null counts as a miss, although Store itself refuses null previews.
        if (!_entries.TryGetValue(renderKey, out var entry) || entry == null)
        {
            return false;
        }

        // Age comes from the preview's own CreatedUtc, not from when it was stored, so re-storing
        // an old preview does not give it a fresh three minutes.
        var age = DateTime.UtcNow - entry.CreatedUtc;
        if (age > EntryTtl)
        {
            _entries.TryRemove(renderKey, out _);
            Log.Verbose("[SD_LOCAL_EFFECT_PREVIEW_FRAME_CACHE_EXPIRED] AgeMs={AgeMs:F0} TtlMs={TtlMs:F0} Remaining={Remaining}",
                age.TotalMilliseconds,
                EntryTtl.TotalMilliseconds,
                _entries.Count);
            return false;
        }

        renderedPreview = entry;
        return true;
    }

    public void Store(string renderKey, SceneDirectorRenderedLocalEffectPreview renderedPreview)
    {
        if (string.IsNullOrWhiteSpace(renderKey) || renderedPreview == null)
        {
            Log.Warning("[SD_LOCAL_EFFECT_PREVIEW_FRAME_CACHE_STORE_SKIPPED] RenderKey={RenderKey} HasPreview={HasPreview} Entries={Entries}",
                renderKey ?? "<none>",
                renderedPreview != null,
                _entries.Count);
            return;
        }

        // Keys are compared ordinally, so they are case-sensitive, and a repeated key overwrites
        // the earlier preview.
        _entries[renderKey] = renderedPreview;
        Log.Verbose("[SD_LOCAL_EFFECT_PREVIEW_FRAME_CACHE_STORED] Effect={EffectId} Frames={Frames} Size={Width}x{Height} Fps={Fps:F1} Entries={Entries}",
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
        // The stale keys are collected into a list first and only then removed one by one.
        foreach (var staleKey in _entries.Where(x => now - x.Value.CreatedUtc > EntryTtl).Select(x => x.Key).ToList())
        {
            _entries.TryRemove(staleKey, out _);
        }

        if (_entries.Count <= MaxEntries)
        {
            return;
        }

        // For example, 21 entries left after the expiry pass give Take(3), which evicts the three
        // oldest. Math.Max stops the count going negative if the dictionary shrank after the
        // check.
        var removeKeys = _entries
            .OrderBy(x => x.Value.CreatedUtc)
            .Take(Math.Max(0, _entries.Count - MaxEntries))
            .Select(x => x.Key)
            .ToList();

        var removed = 0;
        foreach (var key in removeKeys)
        {
            // A key removed elsewhere in the meantime fails here and is not counted.
            if (_entries.TryRemove(key, out _))
            {
                removed++;
            }
        }

        if (removed > 0)
        {
            Log.Verbose("[SD_LOCAL_EFFECT_PREVIEW_FRAME_CACHE_PRUNED] Removed={Removed} Remaining={Remaining}", removed, _entries.Count);
        }
    }
}
