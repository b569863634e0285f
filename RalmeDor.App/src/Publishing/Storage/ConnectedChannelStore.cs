using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Storage;

/// <summary>
/// Saved YouTube channel profiles in %LOCALAPPDATA%/RalmeDor/publish/youtube-channels.json. At most
/// one profile is active; it is the one uploads go to.
/// </summary>
public sealed class ConnectedChannelStore
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeDor",
        "publish",
        "youtube-channels.json");

    /// <summary>
    /// The active profile, or null when none is saved or none is active.
    /// </summary>
    public async Task<ConnectedChannel?> LoadAsync()
    {
        var all = await LoadAllAsync().ConfigureAwait(false);
        return all.FirstOrDefault(x => x.IsActive);
    }

    public async Task<IReadOnlyList<ConnectedChannel>> LoadAllAsync()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return ReadUnlocked();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Adds the profile or replaces the one with the same ProfileId. Saving an active profile makes
    /// every other profile inactive.
    /// </summary>
    public async Task SaveAsync(ConnectedChannel channel)
    {
        if (channel is null) throw new ArgumentNullException(nameof(channel));
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var all = ReadUnlocked();
            all.RemoveAll(x => string.Equals(x.ProfileId, channel.ProfileId, StringComparison.Ordinal));
            if (channel.IsActive)
            {
                foreach (var other in all) other.IsActive = false;
            }
            all.Add(channel);
            WriteUnlocked(all);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Returns null and changes nothing when no profile has the id.
    /// </summary>
    public async Task<ConnectedChannel?> SetActiveAsync(string profileId)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var all = ReadUnlocked();
            var target = all.FirstOrDefault(x => string.Equals(x.ProfileId, profileId, StringComparison.Ordinal));
            if (target is null)
                return null;
            foreach (var channel in all) channel.IsActive = ReferenceEquals(channel, target);
            WriteUnlocked(all);
            return target;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Removing the active profile makes the most recently connected remaining profile active.
    /// </summary>
    public async Task RemoveAsync(string profileId)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var all = ReadUnlocked();
            var removedActive = all.Any(x => x.IsActive && string.Equals(x.ProfileId, profileId, StringComparison.Ordinal));
            all.RemoveAll(x => string.Equals(x.ProfileId, profileId, StringComparison.Ordinal));
            if (removedActive && all.Count > 0)
            {
                all.OrderByDescending(x => x.ConnectedAtUtc).First().IsActive = true;
            }
            WriteUnlocked(all);
        }
        finally
        {
            Gate.Release();
        }
    }

    private List<ConnectedChannel> ReadUnlocked()
    {
        if (!File.Exists(_path))
            return new List<ConnectedChannel>();
        var json = File.ReadAllText(_path);
        if (string.IsNullOrWhiteSpace(json))
            return new List<ConnectedChannel>();
        return JsonSerializer.Deserialize<List<ConnectedChannel>>(json) ?? new List<ConnectedChannel>();
    }

    private void WriteUnlocked(List<ConnectedChannel> channels)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(channels, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
    }
}
