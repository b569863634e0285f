using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace RalmeDor.Core.Licensing;

/// <summary>
/// Licensing files under the settings folder (%LOCALAPPDATA%/RalmeDor/license): the applied token,
/// the last-seen clock time and the local trial anchor. Every Try* call returns false instead of
/// throwing.
/// </summary>
public sealed class LicenseStore
{
    private const string TokenFileName = "license.token";
    private const string LastSeenFileName = "last-seen.txt";
    private const string LocalTrialFileName = "local-trial.json";

    private readonly string _dir;

    public LicenseStore()
    {
        _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "license");
    }

    public void EnsureDir() => Directory.CreateDirectory(_dir);

    public bool TryLoadToken(out string? token)
    {
        token = null;
        try
        {
            var path = Path.Combine(_dir, TokenFileName);
            if (!File.Exists(path))
                return false;
            token = File.ReadAllText(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TrySaveToken(string token)
    {
        try
        {
            EnsureDir();
            WriteAtomic(Path.Combine(_dir, TokenFileName), token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Removes the applied token only; the trial anchor and last-seen time stay.</summary>
    public void Clear()
    {
        // Unlike the Try* methods, an IO error here propagates to the caller.
        var path = Path.Combine(_dir, TokenFileName);
        if (File.Exists(path))
            File.Delete(path);
    }

    public bool TryLoadLastSeenUtc(out DateTime lastSeenUtc)
    {
        lastSeenUtc = DateTime.MinValue;
        try
        {
            var path = Path.Combine(_dir, LastSeenFileName);
            if (!File.Exists(path))
                return false;
            // AssumeUniversal with AdjustToUniversal reads a stamp without an offset as UTC and
            // returns Kind Utc, so comparisons are not shifted by the local time zone.
            if (!DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return false;
            lastSeenUtc = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the latest time seen: an earlier time does not replace a later one, so a clock set
    /// back stays detected until it passes the stored time again.
    /// </summary>
    public bool TrySaveLastSeenUtc(DateTime nowUtc)
    {
        try
        {
            var value = nowUtc.ToUniversalTime();
            // An earlier time leaves the file unchanged, and that still counts as success.
            if (TryLoadLastSeenUtc(out var stored) && stored > value)
                return true;
            EnsureDir();
            // The "O" format keeps full ticks and the Z suffix, so the parse above reads back the
            // same instant.
            WriteAtomic(Path.Combine(_dir, LastSeenFileName), value.ToString("O", CultureInfo.InvariantCulture));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryLoadLocalTrial(out LicenseLocalTrialState? state)
    {
        state = null;
        try
        {
            var path = Path.Combine(_dir, LocalTrialFileName);
            if (!File.Exists(path))
                return false;
            // A file holding JSON null deserializes to null and is reported as not found.
            state = JsonSerializer.Deserialize<LicenseLocalTrialState>(File.ReadAllText(path));
            return state != null;
        }
        catch
        {
            state = null;
            return false;
        }
    }

    public bool TrySaveLocalTrial(LicenseLocalTrialState state)
    {
        try
        {
            EnsureDir();
            WriteAtomic(Path.Combine(_dir, LocalTrialFileName), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteAtomic(string path, string content)
    {
        // The content is written to a sibling .tmp file and then moved over the target. A reader
        // sees the old or the complete new content, never a half-written file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
