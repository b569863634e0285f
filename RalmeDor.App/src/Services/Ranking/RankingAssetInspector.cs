/*
 * Classifies ranking slots by source type and file extension, then writes derived fields back onto
 * the slot: media kind, image trim window, display duration, badge text and state. NormalizeSlot
 * relies on DetectKind, and PromoteUsableLocalSlotToReady runs NormalizeSlot before choosing a
 * state, so promoting also refreshes kind and badge. The two text builders only read a slot.
 * RankingAssetLockService flips a slot's lock flag and decides whether its asset may be replaced.
 */
using System;
using System.IO;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public static class RankingAssetInspector
{
    /// <summary>
    /// Only the extension is compared, lower-cased so "PHOTO.JPG" matches; a null or extensionless
    /// path gives an empty extension and returns false.
    /// </summary>
    public static bool IsImagePath(string? path)
    {
        var ext = Path.GetExtension(path ?? string.Empty)?.ToLowerInvariant() ?? string.Empty;
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp";
    }

    public static bool IsVideoPath(string? path)
    {
        var ext = Path.GetExtension(path ?? string.Empty)?.ToLowerInvariant() ?? string.Empty;
        return ext is ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm";
    }

    /// <summary>
    /// Order matters: a YouTube source is a clip whatever its text ends with, and the image test
    /// runs before the video test; other extensions and a null slot give Unsupported.
    /// </summary>
    public static RankingMediaKind DetectKind(RankingSlot? slot)
    {
        if (slot == null)
        {
            return RankingMediaKind.Unsupported;
        }

        if (slot.SourceType == RankingSourceType.Youtube)
        {
            return RankingMediaKind.StagedClip;
        }

        if (IsImagePath(slot.SourcePathOrUrl))
        {
            return RankingMediaKind.Image;
        }

        if (IsVideoPath(slot.SourcePathOrUrl))
        {
            return RankingMediaKind.StagedClip;
        }

        return RankingMediaKind.Unsupported;
    }

    public static void NormalizeSlot(RankingSlot? slot, RankingHeader? header = null)
    {
        if (slot == null)
        {
            return;
        }

        slot.MediaKind = DetectKind(slot);
        if (slot.MediaKind == RankingMediaKind.Image)
        {
            // A still has no natural length, so an empty or inverted trim window becomes 0 to the
            // header's still duration, or 2.6 seconds when there is no header or it is not
            // positive; e.g. trims 0/0 with no header become 0/2.6.
            if (slot.TrimEndSeconds <= slot.TrimStartSeconds)
            {
                var fallback = header != null && header.DefaultStillDurationSeconds > 0
                    ? header.DefaultStillDurationSeconds
                    : 2.6;
                slot.TrimStartSeconds = 0;
                slot.TrimEndSeconds = fallback;
            }

            if (slot.SuggestedDisplayDurationSeconds <= 0)
            {
                // A suggestion already set is kept; otherwise the trim length is used, floored at
                // 0.2 seconds, so a 0.1-second window gives 0.2.
                slot.SuggestedDisplayDurationSeconds = Math.Max(0.2, slot.TrimEndSeconds - slot.TrimStartSeconds);
            }

            slot.AssetBadgeText = "Still";
            return;
        }

        if (slot.MediaKind == RankingMediaKind.StagedClip)
        {
            if (slot.SourceType == RankingSourceType.File && File.Exists(slot.SourcePathOrUrl))
            {
                slot.AssetBadgeText = "Clip";
            }
            else if (slot.SourceType == RankingSourceType.Youtube)
            {
                slot.AssetBadgeText = "URL";
            }
            else
            {
                slot.AssetBadgeText = "Clip";
            }

            return;
        }

        slot.AssetBadgeText = "Missing";
    }

    public static void PromoteUsableLocalSlotToReady(RankingSlot? slot)
    {
        if (slot == null)
        {
            return;
        }

        // No header is passed, so an image without a valid trim window falls back to 2.6 seconds
        // here.
        NormalizeSlot(slot);
        if (slot.SourceType == RankingSourceType.File && File.Exists(slot.SourcePathOrUrl))
        {
            slot.State = RankingSlot.RankingSlotState.Ready;
            slot.LastErrorCode = null;
            slot.LastErrorMessage = null;
            return;
        }

        // A non-blank YouTube address is left Pending; unlike the Ready path, its error fields are
        // not cleared.
        if (slot.SourceType == RankingSourceType.Youtube && !string.IsNullOrWhiteSpace(slot.SourcePathOrUrl))
        {
            slot.State = RankingSlot.RankingSlotState.Pending;
            return;
        }

        slot.State = RankingSlot.RankingSlotState.Missing;
    }

    public static string BuildNarrationFallback(RankingSlot? slot, string? globalTitle)
    {
        if (slot == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(slot.NarrationText))
        {
            return slot.NarrationText!;
        }

        // The spoken name prefers the trimmed title, then the source file name without extension,
        // then "Rank N"; rank 3 from "falcon.mp4" with global title "Top Birds" gives "Top Birds.
        // Number 3: falcon."
        var slotName = !string.IsNullOrWhiteSpace(slot.OptionalTitle)
            ? slot.OptionalTitle!.Trim()
            : !string.IsNullOrWhiteSpace(slot.SourcePathOrUrl)
                ? Path.GetFileNameWithoutExtension(slot.SourcePathOrUrl)
                : $"Rank {slot.RankNumber}";

        if (string.IsNullOrWhiteSpace(globalTitle))
        {
            return $"Number {slot.RankNumber}: {slotName}.";
        }

        return $"{globalTitle}. Number {slot.RankNumber}: {slotName}.";
    }

    public static string BuildStatusText(RankingSlot? slot)
    {
        if (slot == null)
        {
            return "Unknown";
        }

        return slot.State switch
        {
            RankingSlot.RankingSlotState.Missing => "Missing asset",
            RankingSlot.RankingSlotState.Pending => "Waiting",
            RankingSlot.RankingSlotState.Downloading => "Downloading",
            RankingSlot.RankingSlotState.Ready => "Ready",
            RankingSlot.RankingSlotState.Failed => "Error",
            RankingSlot.RankingSlotState.Cancelled => "Cancelled",
            _ => slot.State.ToString()
        };
    }
}

public sealed class RankingAssetLockService
{
    public bool ToggleLock(RankingSlot? slot)
    {
        if (slot == null)
        {
            return false;
        }

        slot.LockedAssetFlag = !slot.LockedAssetFlag;
        return slot.LockedAssetFlag;
    }

    public bool CanOverwrite(RankingSlot? slot)
    {
        // Overwriting is refused only when the slot is locked and also reports a usable local
        // source; a null slot can never be overwritten.
        return slot != null && (!slot.LockedAssetFlag || !slot.HasUsableLocalSource);
    }
}
