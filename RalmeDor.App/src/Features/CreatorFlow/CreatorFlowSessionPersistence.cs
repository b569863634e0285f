using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.CreatorFlow;

/// <summary>
/// Per-card creator-flow session state (chosen style preset, wizard mode, preferred step, auto
/// guide switch), kept in one JSON file under %LOCALAPPDATA%\RalmeDor\creator-flow. All instances
/// share one in-memory table, loaded on first use; every change is written through.
/// </summary>
public sealed class CreatorFlowSessionPersistence
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<CreatorFlowSessionPersistence>();
    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first Entries() call loads the file.
    /// </summary>
    private static ConcurrentDictionary<Guid, CreatorFlowSessionEntry>? _entries;

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeDor",
        "creator-flow",
        "sessions.json");

    public string GetPresetKey(Guid cardId) => Find(cardId)?.PresetKey ?? string.Empty;

    public void SetPresetKey(Guid cardId, string? presetKey) => Update(cardId, e => e.PresetKey = presetKey?.Trim() ?? string.Empty);

    /// <summary>
    /// A card with no entry reads as Expert mode, with no preset and no preferred step.
    /// </summary>
    public CreatorFlowWizardMode GetMode(Guid cardId) => Find(cardId)?.Mode ?? CreatorFlowWizardMode.Expert;

    public void SetMode(Guid cardId, CreatorFlowWizardMode mode) => Update(cardId, e => e.Mode = mode);

    public string GetPreferredStepKey(Guid cardId) => Find(cardId)?.PreferredStepKey ?? string.Empty;

    /// <summary>
    /// The step key and the exact flag are written together, so one save holds both.
    /// </summary>
    public void SetPreferredStep(Guid cardId, string? stepKey, bool preferExact)
    {
        Update(cardId, e =>
        {
            e.PreferredStepKey = stepKey ?? string.Empty;
            e.PreferExactStep = preferExact;
        });
    }

    public bool ShouldPreferExactStep(Guid cardId) => Find(cardId)?.PreferExactStep ?? false;

    public void ClearExactPreference(Guid cardId) => Update(cardId, e => e.PreferExactStep = false);

    public bool IsAutoGuideSuppressed(Guid cardId) => Find(cardId)?.AutoGuideSuppressed ?? false;

    public void SetAutoGuideSuppressed(Guid cardId, bool suppressed) => Update(cardId, e => e.AutoGuideSuppressed = suppressed);

    private static CreatorFlowSessionEntry? Find(Guid cardId)
    {
        return Entries().TryGetValue(cardId, out var entry) ? entry : null;
    }

    private static void Update(Guid cardId, Action<CreatorFlowSessionEntry> change)
    {
        // Monitor locks are reentrant, so Entries() taking Gate again inside this lock does not
        // deadlock.
        lock (Gate)
        {
            var entry = Entries().GetOrAdd(cardId, _ => new CreatorFlowSessionEntry());
            change(entry);
            // Saving inside the lock keeps writes in order, so the file ends with the latest
            // change.
            Save();
        }
    }

    private static ConcurrentDictionary<Guid, CreatorFlowSessionEntry> Entries()
    {
        // Double-checked: after the first load, reads skip the lock.
        if (_entries is not null)
        {
            return _entries;
        }

        lock (Gate)
        {
            if (_entries is not null)
            {
                return _entries;
            }

            var loaded = new ConcurrentDictionary<Guid, CreatorFlowSessionEntry>();
            try
            {
                if (File.Exists(FilePath))
                {
                    var stored = JsonSerializer.Deserialize<Dictionary<Guid, CreatorFlowSessionEntry>>(File.ReadAllText(FilePath));
                    if (stored is not null)
                    {
                        foreach (var pair in stored)
                        {
                            // Null entries in the file become default entries rather than nulls in
                            // the table.
                            loaded[pair.Key] = pair.Value ?? new CreatorFlowSessionEntry();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A damaged file starts an empty table rather than blocking the card.
                Log.Warning(ex, "[CREATOR_FLOW_SESSION_LOAD_FAILED] Path={Path}", FilePath);
            }

            _entries = loaded;
            return loaded;
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var snapshot = Entries().ToDictionary(p => p.Key, p => p.Value);
            // Writing a temp file and then moving it over the old one means an interrupted write
            // leaves the previous file whole.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(snapshot));
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the change stays in memory for this session.
            Log.Warning(ex, "[CREATOR_FLOW_SESSION_SAVE_FAILED] Path={Path}", FilePath);
        }
    }

    internal sealed class CreatorFlowSessionEntry
    {
        public string PresetKey { get; set; } = string.Empty;
        public CreatorFlowWizardMode Mode { get; set; } = CreatorFlowWizardMode.Expert;
        public string PreferredStepKey { get; set; } = string.Empty;
        public bool PreferExactStep { get; set; }
        public bool AutoGuideSuppressed { get; set; }
    }
}
