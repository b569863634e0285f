using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Audition previews by cache key. Entries are cleared per card, or per card and target, when
/// the timeline, a target or the selection changes. Keys ignore case.
/// </summary>
public sealed class SceneDirectorPreviewCache
{
    private readonly object _sync = new();
    private readonly Dictionary<string, SceneDirectorPreviewState> _entries = new(StringComparer.OrdinalIgnoreCase);

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _entries.Count;
            }
        }
    }

    public bool TryGet(string cacheKey, out SceneDirectorPreviewState preview)
    {
        lock (_sync)
        {
            if (!string.IsNullOrWhiteSpace(cacheKey) && _entries.TryGetValue(cacheKey, out var found))
            {
                preview = found;
                return true;
            }
        }

        preview = null!;
        return false;
    }

    public void Store(string cacheKey, SceneDirectorPreviewState preview)
    {
        if (string.IsNullOrWhiteSpace(cacheKey) || preview == null)
        {
            return;
        }

        lock (_sync)
        {
            _entries[cacheKey] = preview;
        }
    }

    public int InvalidateByCard(string cardId)
    {
        return RemoveWhere(x => string.Equals(x.CardId ?? string.Empty, cardId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null target clears nothing; callers widen to the whole card themselves.
    /// </summary>
    public int InvalidateByTarget(string cardId, Guid? targetId)
    {
        if (targetId == null)
        {
            return 0;
        }

        return RemoveWhere(x =>
            string.Equals(x.CardId ?? string.Empty, cardId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
            (x.TargetId == targetId || x.PreviewTargetBinding?.TargetId == targetId));
    }

    private int RemoveWhere(Func<SceneDirectorPreviewState, bool> match)
    {
        lock (_sync)
        {
            var keys = _entries.Where(x => match(x.Value)).Select(x => x.Key).ToList();
            foreach (var key in keys)
            {
                _entries.Remove(key);
            }

            return keys.Count;
        }
    }
}
