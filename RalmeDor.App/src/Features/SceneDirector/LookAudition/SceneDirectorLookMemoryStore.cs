/*
 * Remembers favorite and recently used looks across sessions in a JSON file under the per-user
 * local application data folder. All store instances share one static cache and one lock. The file
 * is read on first access, and each change updates the cache and rewrites the whole file. Look ids
 * are trimmed before use as keys. Failures to read fall back to an empty memory, and failures to
 * write are ignored.
 */
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookMemoryEntry
{
    public string LookId { get; set; } = string.Empty;
    public string ToyId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AccentHex { get; set; } = "#47DEFF";
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastUsedUtc { get; set; } = DateTime.UtcNow;
    public int UseCount { get; set; }
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Builds a fresh entry from the item with UseCount 0, and callers then update it.
    /// </summary>
    public static SceneDirectorLookMemoryEntry FromItem(SceneDirectorLookAuditionItem item, bool favorite) => new()
    {
        LookId = item.LookId,
        ToyId = item.ToyId,
        DisplayName = item.DisplayName,
        AccentHex = item.AccentHex,
        IsFavorite = favorite,
        SavedUtc = DateTime.UtcNow,
        LastUsedUtc = DateTime.UtcNow
    };
}

public sealed class SceneDirectorLookMemoryStore
{
    /// <summary>
    /// Static, so every store instance shares this lock and the cached file below.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static MemoryFile? _cache;

    public IReadOnlySet<string> LoadFavoriteIds()
    {
        lock (Gate)
        {
            // Builds a new set on each call, skipping entries with blank ids and comparing ids
            // without regard to case.
            return EnsureLoaded().Looks.Values
                .Where(x => x.IsFavorite && !string.IsNullOrWhiteSpace(x.LookId))
                .Select(x => x.LookId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    public bool IsFavorite(string? lookId)
    {
        lock (Gate)
        {
            return EnsureLoaded().Looks.TryGetValue(Normalize(lookId), out var entry) && entry.IsFavorite;
        }
    }

    public bool ToggleFavorite(SceneDirectorLookAuditionItem item)
    {
        lock (Gate)
        {
            var file = EnsureLoaded();
            var key = Normalize(item.LookId);
            // A missing entry, or a null one read from the file, starts unfavorited, so the toggle
            // below turns it into a favorite.
            if (!file.Looks.TryGetValue(key, out var entry) || entry is null)
            {
                entry = SceneDirectorLookMemoryEntry.FromItem(item, favorite: false);
            }

            entry.IsFavorite = !entry.IsFavorite;
            entry.LastUsedUtc = DateTime.UtcNow;
            // The display fields are refreshed from the item on each toggle, so the stored values
            // follow the item's current ones.
            entry.DisplayName = item.DisplayName;
            entry.ToyId = item.ToyId;
            entry.AccentHex = item.AccentHex;
            file.Looks[key] = entry;
            Save(file);
            return entry.IsFavorite;
        }
    }

    public void MarkUsed(SceneDirectorLookAuditionItem item)
    {
        lock (Gate)
        {
            var file = EnsureLoaded();
            var key = Normalize(item.LookId);
            if (!file.Looks.TryGetValue(key, out var entry))
            {
                entry = SceneDirectorLookMemoryEntry.FromItem(item, favorite: false);
            }

            entry.LastUsedUtc = DateTime.UtcNow;
            // Math.Max keeps a negative count read from the file from carrying over: -3 becomes 0,
            // then 1.
            entry.UseCount = Math.Max(0, entry.UseCount) + 1;
            entry.DisplayName = item.DisplayName;
            entry.ToyId = item.ToyId;
            entry.AccentHex = item.AccentHex;
            file.Looks[key] = entry;
            Save(file);
        }
    }

    private static MemoryFile EnsureLoaded()
    {
        // Once set, the cache is never reread in this process, so edits made to the file elsewhere
        // are not seen.
        if (_cache is not null)
        {
            return _cache;
        }

        try
        {
            // A file holding JSON null becomes an empty memory, and unreadable or malformed
            // content goes to the catch below.
            _cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<MemoryFile>(File.ReadAllText(FilePath), JsonOptions) ?? new MemoryFile()
                : new MemoryFile();
        }
        catch
        {
            _cache = new MemoryFile();
        }

        return _cache;
    }

    private static void Save(MemoryFile file)
    {
        try
        {
            // The folder is created first because WriteAllText needs it to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonOptions));
        }
        catch
        {
            // Memory is a convenience, not a hard dependency for previewing looks.
        }
    }

    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim();

    /// <summary>
    /// Resolved again on each access under the per-user local application data folder.
    /// </summary>
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "SceneDirector",
            "look-memory.json");

    private sealed class MemoryFile
    {
        public Dictionary<string, SceneDirectorLookMemoryEntry> Looks { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
