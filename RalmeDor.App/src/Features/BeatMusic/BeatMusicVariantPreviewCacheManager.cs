/*
 * Keeps an on-disk cache of rendered preview videos for each variant of a beat-music card, stored
 * in a per-card folder under the application base directory. BuildFingerprint hashes the card's
 * settings, the variant's strategy and the write time and size of every source clip and image into
 * a short key that names a subfolder, so different inputs land in different folders instead of
 * overwriting each other. Callers can look up a preview by exact fingerprint or scan all
 * fingerprint folders for a reusable one. New renders are written to a pending path and then
 * swapped into place. A JSON manifest records the tiles of the last build, and once EnsureHooked
 * has run, the card's whole folder is deleted when the card is unregistered.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantPreviewCacheManager
{
    /// <summary>
    /// Shared by TryLoadManifest and WriteManifest, so the manifest is read with the same options
    /// it was written with, and written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Guards CacheReuseBlockLogKeys, a static set shared by every caller of
    /// TryFindReusablePreview.
    /// </summary>
    private static readonly object CacheReuseBlockLogLock = new();
    /// <summary>
    /// Holds the keys built by ShouldLogCacheReuseBlocked that have already been logged. Keys
    /// compare case-insensitively, so keys differing only in case count as one.
    /// </summary>
    private static readonly HashSet<string> CacheReuseBlockLogKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set after the first subscription, so later EnsureHooked calls add no second handler and a
    /// card's cache is deleted once per unregistration.
    /// </summary>
    private static bool _hooked;

    public static void EnsureHooked()
    {
        if (_hooked) return;
        GlobalCardStorage.CardUnregistered += OnCardUnregistered;
        _hooked = true;
    }

    /// <summary>
    /// Catches every exception, so a failed delete is only logged and does not reach the code that
    /// raised CardUnregistered.
    /// </summary>
    private static void OnCardUnregistered(Guid cardId)
    {
        try
        {
            DeleteCardCache(cardId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_CACHE_DELETE_FAIL] Card={CardId}", cardId);
        }
    }

    public static string GetCardRoot(Guid cardId)
    {
        // The "N" format writes the Guid as 32 hex digits with no hyphens, giving a folder name
        // with no separator characters.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "BeatMusicPreview", cardId.ToString("N"));
    }

    public static string GetOverlayRoot(Guid cardId)
    {
        return Path.Combine(GetCardRoot(cardId), "VariantOverlay");
    }

    public static string GetManifestPath(Guid cardId)
    {
        return Path.Combine(GetOverlayRoot(cardId), "beat_variant_preview_manifest.json");
    }

    /// <summary>
    /// Builds a path of the form &lt;card&gt;/VariantOverlay/&lt;fingerprint&gt;/&lt;sanitized
    /// name&gt;.mp4. For example, variant " Hype Drop " becomes Hype_Drop.mp4.
    /// </summary>
    public static string GetVariantPreviewPath(Guid cardId, string fingerprint, string variantName)
    {
        string safe = Sanitize(variantName);
        return Path.Combine(GetOverlayRoot(cardId), fingerprint, safe + ".mp4");
    }

    public static string BuildFingerprint(BeatMusicCardData data, string variantName)
    {
        // Runs before any field is read, so the key reflects the data as it stands after this
        // call.
        data.EnsureFixDeckDefaults();
        // The ToString calls use the invariant culture with three decimals, so the key does not
        // change with the user's locale. For example, 1.5 always becomes "1.500".
        var parts = new List<string>
        {
            "BeatPreviewDeckV2_ContinuousLookDeck_NoCut_VisibleAutoFx_v16_4VarLowResCompositeSafety",
            data.BuildBeatMediaSourceFingerprint(),
            data.MusicAudioPath ?? string.Empty,
            data.MusicSegmentStartSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            data.MusicSegmentEndSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            data.TargetShortDurationSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            data.SelectedMusicMomentKind ?? string.Empty,
            data.SelectedStrength ?? string.Empty,
            string.Join(",", data.VariantPlans.Select(x => $"{x.Name}:{x.Recipe}:{x.Impact:0.000}:{x.Flash:0.000}:{x.CutDensity:0.000}")),
            data.ImpactBoost.ToString("0.000", CultureInfo.InvariantCulture),
            data.FlashAmount.ToString("0.000", CultureInfo.InvariantCulture),
            data.CutDensityBoost.ToString("0.000", CultureInfo.InvariantCulture),
            data.HoldBoost.ToString("0.000", CultureInfo.InvariantCulture),
            data.VariationGeneration.ToString(CultureInfo.InvariantCulture),
            data.SceneRerollSeed.ToString(CultureInfo.InvariantCulture),
            data.EffectRerollSeed.ToString(CultureInfo.InvariantCulture),
            data.RhythmRerollSeed.ToString(CultureInfo.InvariantCulture),
            data.VariationIntent ?? string.Empty,
            string.Join(",", (data.EffectChips ?? new List<BeatMusicEffectChip>()).Select(x => $"{x.EffectId}:{x.TimeSeconds:0.000}:{x.DurationSeconds:0.000}:{x.Intensity:0.000}:{x.DanceTargetRegion}:{x.DanceDirectionX:0.000}:{x.DanceDirectionY:0.000}:user={x.IsUserOwned}:lock={x.UserLocked}:{x.UserPlacementId}")),
            string.Join(",", (data.MediaSlots ?? new List<BeatMusicMediaSlot>()).Select(x => $"{x.SourcePath}:{x.StartSeconds:0.000}-{x.EndSeconds:0.000}@{x.SourceOffsetSeconds:0.000}")),
            "VariantLookDeckV1=continuous-source-scene-no-cuts-v15-4VarFirstClassKernelPreview-HeroFxBlocked-NoProxyFallback",
            variantName ?? string.Empty,
        };
        // The resolved strategy's settings are part of the key, so a change to a variant's
        // strategy yields a new folder even when the card data is unchanged.
        var strategy = BeatMusicVariantStrategy.Resolve(variantName);
        parts.Add($"strategy={strategy.CreatorLabel}:{strategy.Intent}:{strategy.Impact:0.000}:{strategy.Flash:0.000}:{strategy.Density:0.000}:{strategy.Hold:0.000}:{strategy.SourceStartRatio:0.000}-{strategy.SourceEndRatio:0.000}:{strategy.PreviewFrameRate}");
        // Each clip and image adds its full path plus write-time ticks and byte length, so
        // replacing or editing a source file changes the key. A file that does not exist adds
        // "@missing", and a path that GetFullPath rejects is added trimmed as it is.
        foreach (string path in data.ClipPaths.Concat(data.ImagePaths))
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            try
            {
                string full = Path.GetFullPath(path.Trim());
                if (File.Exists(full))
                {
                    var info = new FileInfo(full);
                    string stamp = info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "#" + info.Length.ToString(CultureInfo.InvariantCulture);
                    parts.Add(full + "@" + stamp);
                }
                else parts.Add(full + "@missing");
            }
            catch { parts.Add(path.Trim()); }
        }

        // Joins the parts with '|' and hashes them with SHA-256. The 32-byte hash becomes 64
        // lowercase hex characters, and only the first 16 are kept as the folder name.
        using var sha = SHA256.Create();
        byte[] bytes = Encoding.UTF8.GetBytes(string.Join("|", parts));
        return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// The out manifest is never null. The method returns false if the file is missing or cannot be
    /// read or parsed. A file holding JSON null yields an empty manifest and true.
    /// </summary>
    public static bool TryLoadManifest(Guid cardId, out BeatMusicVariantPreviewManifest manifest)
    {
        string path = GetManifestPath(cardId);
        manifest = new BeatMusicVariantPreviewManifest();
        if (!File.Exists(path)) return false;
        try
        {
            string json = File.ReadAllText(path);
            manifest = JsonSerializer.Deserialize<BeatMusicVariantPreviewManifest>(json, JsonOptions) ?? new BeatMusicVariantPreviewManifest();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Creates the overlay folder if needed and overwrites any earlier manifest. Each tile becomes
    /// one entry, in the order the tiles are enumerated.
    /// </summary>
    public static void WriteManifest(Guid cardId, string fingerprint, string selectedVariant, IEnumerable<BeatMusicVariantPreviewTileViewModel> tiles)
    {
        string root = GetOverlayRoot(cardId);
        Directory.CreateDirectory(root);
        var manifest = new BeatMusicVariantPreviewManifest
        {
            CardId = cardId,
            Fingerprint = fingerprint,
            BuiltAtUtc = DateTime.UtcNow,
            SelectedVariant = selectedVariant ?? string.Empty,
            Entries = tiles.Select(x => new BeatMusicVariantPreviewManifestEntry
            {
                VariantName = x.Name,
                Recipe = x.Recipe,
                PreviewPath = x.PreviewPath,
                Status = x.StatusText,
                IsReady = x.IsReady,
                AutoFxCount = x.AutoFxCount,
                AutoFxSummary = x.AutoFxSummary,
                ProductBadge = x.ProductBadge,
                ProductSummary = x.ProductSummary,
                EffectFamilySummary = x.EffectFamilySummary,
            }).ToArray()
        };
        File.WriteAllText(GetManifestPath(cardId), JsonSerializer.Serialize(manifest, JsonOptions));
    }

    /// <summary>
    /// Removes the whole card folder, overlay included. IO and access errors, such as a preview
    /// file still open, are only logged. Other exceptions propagate, and OnCardUnregistered catches
    /// those.
    /// </summary>
    public static void DeleteCardCache(Guid cardId)
    {
        string root = GetCardRoot(cardId);
        if (!Directory.Exists(root)) return;
        try { Directory.Delete(root, recursive: true); }
        catch (IOException ex)
        {
            Log.Warning(ex, "[BEAT_CARD_CACHE_DELETE_LOCKED] Card={CardId} Root={Root}", cardId, root);
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Warning(ex, "[BEAT_CARD_CACHE_DELETE_LOCKED] Card={CardId} Root={Root}", cardId, root);
        }
    }

    /// <summary>
    /// Deletes only the VariantOverlay subfolder, so anything else in the card folder stays. Errors
    /// are handled the same way as in DeleteCardCache.
    /// </summary>
    public static void InvalidateOverlayCache(Guid cardId)
    {
        string root = GetOverlayRoot(cardId);
        if (!Directory.Exists(root)) return;
        try { Directory.Delete(root, recursive: true); }
        catch (IOException ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_CACHE_DELETE_LOCKED] Card={CardId} Root={Root}", cardId, root);
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_CACHE_DELETE_LOCKED] Card={CardId} Root={Root}", cardId, root);
        }
    }

    /// <summary>
    /// Sets previewPath even when it returns false, so the caller can render to that exact path.
    /// </summary>
    public static bool TryGetCachedPreview(Guid cardId, string fingerprint, string variantName, out string previewPath)
    {
        previewPath = GetVariantPreviewPath(cardId, fingerprint, variantName);
        return File.Exists(previewPath);
    }

    public static bool TryFindReusablePreview(Guid cardId, string variantName, out string previewPath)
    {
        return TryFindReusablePreview(cardId, variantName, null, out previewPath);
    }

    /// <summary>
    /// Unlike TryGetCachedPreview, this ignores the current fingerprint and accepts a matching file
    /// from any fingerprint folder of the card.
    /// </summary>
    public static bool TryFindReusablePreview(Guid cardId, string variantName, BeatMusicCardData? data, out string previewPath)
    {
        previewPath = string.Empty;
        // An explicit fresh reroll never reuses a cached file. The log line is deduplicated per
        // card, variant, intent and generation.
        if (BeatVariantRerollFreshness.IsExplicitFreshReroll(data))
        {
            string variant = BeatMusicVariantStrategy.Normalize(variantName);
            if (ShouldLogCacheReuseBlocked(cardId, variant, data))
            {
                Log.Information("[BEAT_VARIANT_PREVIEW_CACHE_REUSE_BLOCKED] Card={CardId} Variant={Variant} Intent={Intent} Generation={Generation} Reason=ExplicitRerollMustShowFreshFX",
                    cardId, variant, data?.VariationIntent, data?.VariationGeneration ?? 0);
            }
            return false;
        }
        string root = GetOverlayRoot(cardId);
        if (!Directory.Exists(root)) return false;
        string safe = Sanitize(variantName);
        // Matches any .mp4 whose name starts with the sanitized variant name, pending files
        // included, in any subfolder. It skips audio-sync temp files, files of 4096 bytes or less,
        // and files with no usable auto-FX manifest. The exact name <safe>.mp4 ranks first and
        // newer files win ties, so an older Hype_Drop.mp4 beats a newer
        // Hype_Drop.pending.<guid>.mp4.
        FileInfo? found = Directory.EnumerateFiles(root, safe + "*.mp4", SearchOption.AllDirectories)
            .Where(x => !x.Contains(".audiosync.tmp", StringComparison.OrdinalIgnoreCase))
            .Select(x => new FileInfo(x))
            .Where(x => x.Exists && x.Length > 4096 && BeatMusicVariantAutoFxManifestStore.HasUsableManifest(x.FullName, variantName))
            .OrderByDescending(x => string.Equals(Path.GetFileName(x.FullName), safe + ".mp4", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenByDescending(x => x.LastWriteTimeUtc)
            .FirstOrDefault();
        if (found is null) return false;
        previewPath = found.FullName;
        Log.Information("[BEAT_VARIANT_PREVIEW_CACHE_HIT_VARIANT_SCAN] Card={CardId} Variant={Variant} Out={Out} Bytes={Bytes} Reason=ReusableManifestCarrierFoundAcrossFingerprintFolders", cardId, BeatMusicVariantStrategy.Normalize(variantName), previewPath, found.Length);
        return true;
    }

    /// <summary>
    /// Uses a new Guid on each call, so concurrent renders of one variant get separate files. For
    /// example, .../Hype_Drop.mp4 becomes .../Hype_Drop.pending.&lt;32 hex&gt;.mp4.
    /// </summary>
    public static string GetPendingVariantPreviewPath(string finalPath)
    {
        string dir = Path.GetDirectoryName(finalPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        string name = Path.GetFileNameWithoutExtension(finalPath);
        return Path.Combine(dir, name + ".pending." + Guid.NewGuid().ToString("N") + ".mp4");
    }

    /// <summary>
    /// If the pending file is gone, returns finalPath unchanged. Otherwise it replaces an existing
    /// final file through a uniquely named backup, or moves the pending file in without
    /// overwriting. If the final file is locked, or appears between the existence check and the
    /// move, the IO or access error returns pendingPath so the caller plays that file instead. The
    /// backup is deleted in every case.
    /// </summary>
    public static string PublishVariantPreviewAtomically(Guid cardId, string variantName, string pendingPath, string finalPath)
    {
        if (string.IsNullOrWhiteSpace(pendingPath) || !File.Exists(pendingPath)) return finalPath;
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath) ?? AppDomain.CurrentDomain.BaseDirectory);
        string backup = finalPath + ".old." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (File.Exists(finalPath))
            {
                File.Replace(pendingPath, finalPath, backup, ignoreMetadataErrors: true);
                TryDelete(backup);
            }
            else
            {
                File.Move(pendingPath, finalPath, overwrite: false);
            }
            Log.Information("[BEAT_VARIANT_PREVIEW_ATOMIC_REPLACE_OK] Card={CardId} Variant={Variant} Pending={Pending} Final={Final}", cardId, BeatMusicVariantStrategy.Normalize(variantName), pendingPath, finalPath);
            return finalPath;
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_PREVIEW_ATOMIC_REPLACE_LOCKED_KEEP_PENDING] Card={CardId} Variant={Variant} Pending={Pending} Final={Final} Reason=FinalCarrierBusy; using pending carrier instead of blocking UI.",
                cardId, BeatMusicVariantStrategy.Normalize(variantName), pendingPath, finalPath);
            return pendingPath;
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_PREVIEW_ATOMIC_REPLACE_LOCKED_KEEP_PENDING] Card={CardId} Variant={Variant} Pending={Pending} Final={Final} Reason=FinalCarrierUnauthorizedOrBusy; using pending carrier instead of blocking UI.",
                cardId, BeatMusicVariantStrategy.Normalize(variantName), pendingPath, finalPath);
            return pendingPath;
        }
        finally
        {
            TryDelete(backup);
        }
    }

    /// <summary>
    /// Swallows every error, because callers use it only for best-effort cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// A blank name becomes "variant". Characters the platform rejects in file names, and spaces,
    /// become '_' after trimming, so the result can be used both as a file name and in the
    /// EnumerateFiles pattern.
    /// </summary>
    private static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "variant";
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (char ch in value.Trim())
        {
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }
        return sb.ToString().Replace(' ', '_');
    }

    private static bool ShouldLogCacheReuseBlocked(Guid cardId, string variantName, BeatMusicCardData? data)
    {
        // Two calls with the same card, variant, intent and generation produce the same key, so
        // the blocked-reuse message is logged once per reroll generation.
        string key = string.Join("|", cardId.ToString("N"), variantName ?? string.Empty, data?.VariationIntent ?? string.Empty, (data?.VariationGeneration ?? 0).ToString(CultureInfo.InvariantCulture));
        lock (CacheReuseBlockLogLock)
        {
            if (CacheReuseBlockLogKeys.Contains(key)) return false;
            // Once the set holds more than 256 keys it is emptied, which caps memory but lets
            // previously logged keys log again.
            if (CacheReuseBlockLogKeys.Count > 256) CacheReuseBlockLogKeys.Clear();
            CacheReuseBlockLogKeys.Add(key);
            return true;
        }
    }

    /// <summary>
    /// Shadows the static Serilog Log inside this class, tagging every entry with this type. A new
    /// contextual logger is created on each access.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicVariantPreviewCacheManager));
}
