/*
 * Holds profiles in a process-wide concurrent map, looked up by channel, source file and time
 * window. Keys join the trimmed channel, the absolute path, the file's last-write ticks and the
 * window rounded to two decimals. Keys are compared case-insensitively.
 */
using RalmeDor.Core.Media.Evidence;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalmeDor.App.Features.MediaEvidence;

internal static class SharedTargetEvidenceRegistry
{
    private static readonly ConcurrentDictionary<string, MediaTargetEvidenceProfile> Profiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores the normalized profile and replaces any earlier profile under the same key. A blank
    /// path or a null profile is ignored.
    /// </summary>
    public static void Publish(string channel, string sourcePath, double startSeconds, double durationSeconds, MediaTargetEvidenceProfile profile)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || profile is null) return;
        Profiles[BuildKey(channel, sourcePath, startSeconds, durationSeconds)] = profile.Normalize();
    }

    public static bool TryRead(string channel, string sourcePath, double startSeconds, double durationSeconds, out MediaTargetEvidenceProfile profile)
    {
        profile = new MediaTargetEvidenceProfile();
        if (string.IsNullOrWhiteSpace(sourcePath)) return false;
        return Profiles.TryGetValue(BuildKey(channel, sourcePath, startSeconds, durationSeconds), out profile!);
    }

    /// <summary>
    /// Returns up to 12 profiles for any window of this channel and file. Dictionary enumeration
    /// order is not defined, so which 12 are returned, and in what order, may vary.
    /// </summary>
    public static IReadOnlyList<MediaTargetEvidenceProfile> ReadProfiles(string channel, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)) return Array.Empty<MediaTargetEvidenceProfile>();

        var prefix = BuildPrefix(channel, sourcePath);
        return Profiles
            .Where(x => x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Value)
            .Where(x => x is not null)
            .Take(12)
            .ToList();
    }

    private static string BuildKey(string channel, string sourcePath, double startSeconds, double durationSeconds)
        => BuildPrefix(channel, sourcePath) + "|" + Math.Round(startSeconds, 2) + "|" + Math.Round(durationSeconds, 2);

    /// <summary>
    /// The write stamp is part of the key, so rewriting the file leaves older entries unmatched. A
    /// missing file uses stamp 0.
    /// </summary>
    private static string BuildPrefix(string channel, string sourcePath)
    {
        var full = Path.GetFullPath(sourcePath);
        var stamp = File.Exists(full) ? File.GetLastWriteTimeUtc(full).Ticks : 0L;
        return string.Join("|", channel.Trim(), full, stamp);
    }
}
