/*
 * Holds the last luma grid and anchor field for each stream key, so a later frame with the same
 * grid size can be compared against it. Store clones the luma array, but TryGetPrevious returns
 * the stored array itself. Keys compare case-insensitively and one lock guards every access. A
 * read refreshes the entry's access time, and once there are more than 24 entries the least
 * recently used are dropped.
 */
namespace RalmeDor.App.Effects.Gpu.MotionAnchor;

internal static class GpuMotionAnchorTemporalCache
{
    private const int MaxEntries = 24;
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);

    public static bool TryGetPrevious(string streamKey, int cols, int rows, out double[] luma, out GpuMotionAnchorFrameField? field)
    {
        luma = null!;
        field = null;
        if (string.IsNullOrWhiteSpace(streamKey)) return false;
        lock (Sync)
        {
            if (!Entries.TryGetValue(streamKey, out var entry)) return false;
            // A grid size change is a miss, and the entry stays until the next Store replaces it.
            if (entry.Columns != cols || entry.Rows != rows || entry.Luma.Length != cols * rows) return false;
            entry.LastAccessUtc = DateTime.UtcNow;
            luma = entry.Luma;
            field = entry.Field;
            return true;
        }
    }

    public static void Store(string streamKey, int cols, int rows, double[] luma, GpuMotionAnchorFrameField field)
    {
        if (string.IsNullOrWhiteSpace(streamKey) || luma is null || luma.Length != cols * rows) return;
        lock (Sync)
        {
            // The clone lets the caller reuse its buffer. The new timestamp keeps this entry safe
            // from the trim that follows.
            Entries[streamKey] = new Entry(cols, rows, (double[])luma.Clone(), field, DateTime.UtcNow);
            TrimIfNeeded();
        }
    }

    private static void TrimIfNeeded()
    {
        if (Entries.Count <= MaxEntries) return;
        foreach (var stale in Entries.OrderBy(x => x.Value.LastAccessUtc).Take(Entries.Count - MaxEntries).Select(x => x.Key).ToList())
            Entries.Remove(stale);
    }

    private sealed class Entry
    {
        public Entry(int columns, int rows, double[] luma, GpuMotionAnchorFrameField field, DateTime lastAccessUtc)
        {
            Columns = columns;
            Rows = rows;
            Luma = luma;
            Field = field;
            LastAccessUtc = lastAccessUtc;
        }

        public int Columns { get; }
        public int Rows { get; }
        public double[] Luma { get; }
        public GpuMotionAnchorFrameField Field { get; }
        public DateTime LastAccessUtc { get; set; }
    }
}
