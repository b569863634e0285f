/*
 * Edits the card's ordered list of reveal videos through drag-and-drop onto slot borders, a remove
 * drop zone, context-menu items, inspector buttons and file-picker buttons. Each edit copies the
 * story's current ordered primary video paths, builds a new list with one of the static list
 * helpers, and passes a lambda calling SetOrderedPrimaryVideoPaths to PickVideoInto together with
 * a log action string. _selectedRevealVideoIndex is shared state that handlers set around each
 * edit so the selection follows the added or moved item. Drag data comes in two forms: an internal
 * index under RevealVideoIndexDataFormat, meaning a reorder of existing items, and external file
 * paths from a media-drag JSON payload or a file drop.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RalmeDor.App.Interop;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using UserControl = System.Windows.Controls.UserControl;

namespace RalmeDor.App.ObdemexCanvas.Views;

public partial class VideoStoryCardView : UserControl
{
    /// <summary>
    /// Routes a drop by the target border's Tag: "video:N" swaps with or replaces slot N,
    /// "insert:N" moves or inserts before N, and "append" adds at the end. Because
    /// isInternalReorder is tested first in every branch, an internal index wins whenever both
    /// kinds of payload are present.
    /// </summary>
    private void OnRevealVideoSlotDrop(object sender, DragEventArgs e)
    {
        try
        {
            // UpdateRevealVideoSlotDragState returns at once for a null border, so on this path
            // only the remove zone is actually hidden.
            if (sender is not Border target)
            {
                UpdateRevealVideoSlotDragState(null, false, false);
                SetRevealVideoRemoveZoneVisible(false);
                return;
            }

            // Slot highlight and remove zone are reset before any edit, so the visual state is
            // restored even when the tag matches no branch.
            UpdateRevealVideoSlotDragState(target, false, false);
            SetRevealVideoRemoveZoneVisible(false);
            var tag = target.Tag?.ToString() ?? string.Empty;

            // Both payloads are read up front; the branches below pick which one applies.
            var isInternalReorder = TryExtractRevealVideoInternalIndex(e, out var fromIndex);
            var droppedPaths = TryExtractDroppedVideoPaths(e);

            // TryGetRevealVideoIndex rejects a non-numeric or negative suffix, so a tag such as
            // "video:x" falls through every branch and the drop changes nothing.
            if (tag.StartsWith("video:", StringComparison.OrdinalIgnoreCase) &&
                TryGetRevealVideoIndex(tag, "video:", out var videoIndex))
            {
                if (isInternalReorder)
                {
                    // A swap leaves _selectedRevealVideoIndex unchanged.
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(SwapOrderedVideoNodes(story, fromIndex, videoIndex)),
                        $"SwapVideoNode{fromIndex}With{videoIndex}");
                }
                else if (droppedPaths.Count > 0)
                {
                    // Selection moves to the slot that receives the first dropped path.
                    _selectedRevealVideoIndex = videoIndex;
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(ReplaceAndInsertOrderedVideoNodes(story, videoIndex, droppedPaths)),
                        $"ReplaceVideoNode{videoIndex}WithDrop:{droppedPaths.Count}");
                }
            }
            else if (tag.StartsWith("insert:", StringComparison.OrdinalIgnoreCase) &&
                     TryGetRevealVideoIndex(tag, "insert:", out var insertIndex))
            {
                if (isInternalReorder)
                {
                    // Selection is clamped to the last index of the list before the move; with no
                    // Story the count defaults to 1, giving 0. Example: 4 items dropped on
                    // "insert:4" gives Min(4, 3) = 3.
                    _selectedRevealVideoIndex = Math.Min(insertIndex, Math.Max(0, (Story?.GetOrderedPrimaryVideoPaths(false).Count ?? 1) - 1));
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(MoveOrderedVideoNode(story, fromIndex, insertIndex)),
                        $"MoveVideoNode{fromIndex}To{insertIndex}");
                }
                else if (droppedPaths.Count > 0)
                {
                    _selectedRevealVideoIndex = insertIndex;
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(InsertOrderedVideoNodes(story, insertIndex, droppedPaths)),
                        $"InsertVideoDropAt{insertIndex}:{droppedPaths.Count}");
                }
            }
            else if (string.Equals(tag, "append", StringComparison.OrdinalIgnoreCase))
            {
                if (isInternalReorder)
                {
                    // Selection takes the same int.MaxValue sentinel that MoveOrderedVideoNode
                    // reads as "after the last item", not a real index.
                    _selectedRevealVideoIndex = int.MaxValue;
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(MoveOrderedVideoNode(story, fromIndex, int.MaxValue)),
                        $"MoveVideoNode{fromIndex}ToEnd");
                }
                else if (droppedPaths.Count > 0)
                {
                    // The count before appending equals the index of the first appended path.
                    // Example: 3 items plus a 2-file drop selects index 3.
                    _selectedRevealVideoIndex = Story?.GetOrderedPrimaryVideoPaths(false).Count ?? 0;
                    PickVideoInto(
                        story => story.SetOrderedPrimaryVideoPaths(AppendOrderedVideoNodes(story, droppedPaths)),
                        $"DropAppendVideos:{droppedPaths.Count}");
                }
            }

            // The drop is marked handled even when no branch matched.
            e.Handled = true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so a bad drop never escapes the event handler.
            RevealVideoUiLog.Error(ex, "[VS_UI][REVEAL_VIDEO_DROP_FAIL] Fix=Check video payload and slot wiring.");
            e.Handled = true;
        }
    }

    /// <summary>
    /// The remove zone accepts only internal reorder drags; external files get None, and the zone's
    /// highlight reflects that.
    /// </summary>
    private void OnRevealVideoRemoveZoneDragEnter(object sender, DragEventArgs e)
    {
        var valid = IsRevealVideoInternalDrag(e);
        e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        UpdateRevealVideoRemoveZoneState(valid, true);
    }

    /// <summary>
    /// Leaving the zone returns it to its resting look.
    /// </summary>
    private void OnRevealVideoRemoveZoneDragLeave(object sender, DragEventArgs e)
    {
        UpdateRevealVideoRemoveZoneState(false, false);
        e.Handled = true;
    }

    private void OnRevealVideoRemoveZoneDragOver(object sender, DragEventArgs e)
    {
        var valid = IsRevealVideoInternalDrag(e);
        e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        UpdateRevealVideoRemoveZoneState(valid, true);
    }

    /// <summary>
    /// Removes the dragged item by its internal index; external file drops are ignored here. The
    /// zone is hidden on success and on failure.
    /// </summary>
    private void OnRevealVideoRemoveZoneDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (TryExtractRevealVideoInternalIndex(e, out var index))
            {
                RemoveRevealVideo(index, $"DropRemoveVideoNode{index}");
            }

            SetRevealVideoRemoveZoneVisible(false);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            SetRevealVideoRemoveZoneVisible(false);
            RevealVideoUiLog.Error(ex, "[VS_UI][REVEAL_VIDEO_REMOVE_DROP_FAIL] Fix=Check internal video timeline drag payload.");
            e.Handled = true;
        }
    }

    /// <summary>
    /// True when there is an internal index or at least one usable file; the file check runs the
    /// full extraction, including File.Exists on each path.
    /// </summary>
    private bool HasRevealVideoDropPayload(DragEventArgs e)
    {
        return IsRevealVideoInternalDrag(e) || TryExtractDroppedVideoPaths(e).Count > 0;
    }

    private bool IsRevealVideoInternalDrag(DragEventArgs e)
    {
        return TryExtractRevealVideoInternalIndex(e, out _);
    }

    /// <summary>
    /// Copy is returned for everything not internal, even drags with no usable payload, so callers
    /// check HasRevealVideoDropPayload separately.
    /// </summary>
    private DragDropEffects ResolveRevealVideoDropEffect(DragEventArgs e)
    {
        return IsRevealVideoInternalDrag(e) ? DragDropEffects.Move : DragDropEffects.Copy;
    }

    /// <summary>
    /// Reads the index as text and parses it. On false the out value is not always -1: a failed
    /// parse leaves 0 and a negative number leaves that number, so callers use it only when the
    /// method returns true.
    /// </summary>
    private bool TryExtractRevealVideoInternalIndex(DragEventArgs e, out int index)
    {
        index = -1;
        try
        {
            if (!e.Data.GetDataPresent(RevealVideoIndexDataFormat))
            {
                return false;
            }

            return int.TryParse(e.Data.GetData(RevealVideoIndexDataFormat)?.ToString(), out index) && index >= 0;
        }
        catch
        {
            // Errors from the data object are treated as "no internal index".
            index = -1;
            return false;
        }
    }

    /// <summary>
    /// Collects candidate video paths from the media-drag JSON payload first, then from a file
    /// drop. Each path must be non-blank, exist on disk and pass MediaExtensions.IsVideo. Any
    /// exception yields an empty list, which callers read as "no payload".
    /// </summary>
    private static System.Collections.Generic.List<string> TryExtractDroppedVideoPaths(DragEventArgs e)
    {
        try
        {
            var paths = new System.Collections.Generic.List<string>();

            if (e.Data.GetDataPresent("application/x-mediadrag"))
            {
                var raw = e.Data.GetData("application/x-mediadrag") as string;
                // Data that is not a string gives a null raw value and skips JSON parsing.
                var internalPayload = raw == null ? null : MediaDragPayload.FromJson(raw);
                if (internalPayload is not null &&
                    internalPayload.Type == MediaKind.Video &&
                    !string.IsNullOrWhiteSpace(internalPayload.Path) &&
                    File.Exists(internalPayload.Path) &&
                    MediaExtensions.IsVideo(internalPayload.Path))
                {
                    paths.Add(internalPayload.Path);
                }
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                {
                    foreach (var file in files)
                    {
                        // Files failing any check are skipped, so a mixed drop keeps only the
                        // existing video files.
                        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) || !MediaExtensions.IsVideo(file))
                        {
                            continue;
                        }

                        paths.Add(file);
                    }
                }
            }

            // Duplicates are removed case-insensitively, so a file offered by both sources counts
            // once.
            return paths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>
    /// Does nothing while RevealVideoRemoveDropZone is null.
    /// </summary>
    private void SetRevealVideoRemoveZoneVisible(bool visible)
    {
        if (RevealVideoRemoveDropZone is null)
        {
            return;
        }

        RevealVideoRemoveDropZone.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The highlight brush pair is used only when the zone is both active and valid; every other
    /// combination gets the resting pair. New brushes are created on each call.
    /// </summary>
    private void UpdateRevealVideoRemoveZoneState(bool valid, bool active)
    {
        if (RevealVideoRemoveDropZone is null)
        {
            return;
        }

        RevealVideoRemoveDropZone.BorderBrush = active && valid
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9BB0"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B8A"));
        RevealVideoRemoveDropZone.Background = active && valid
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A1620"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B1218"));
    }

    /// <summary>
    /// Same rule as the remove zone, applied to a slot border; a null border is ignored.
    /// </summary>
    private static void UpdateRevealVideoSlotDragState(Border? border, bool valid, bool active)
    {
        if (border is null)
        {
            return;
        }

        border.BorderBrush = active && valid
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6EF1D3"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#284B6A"));
        border.Background = active && valid
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#183754"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#142133"));
    }

    /// <summary>
    /// Walks up the visual tree from the event source looking for a Border whose Tag is one of the
    /// three slot forms the drop handler routes, so a drop inside a slot can be told apart from one
    /// on the surrounding card.
    /// </summary>
    private static bool IsRevealVideoDropOnChildSlot(DependencyObject source)
    {
        try
        {
            DependencyObject? current = source;
            while (current is not null)
            {
                if (current is Border border)
                {
                    var tag = border.Tag?.ToString() ?? string.Empty;
                    if (tag.StartsWith("video:", StringComparison.OrdinalIgnoreCase) ||
                        tag.StartsWith("insert:", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tag, "append", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // VisualTreeHelper.GetParent throws for objects that are not Visual or Visual3D,
                // such as text content elements; the catch below turns that into false.
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }
        catch
        {
            // Keep this workflow card forgiving.
        }

        return false;
    }

    /// <summary>
    /// A cancelled or non-video pick returns without changes. Otherwise the count before appending
    /// becomes the new item's index and is selected.
    /// </summary>
    private void OnRevealVideoAddClick(object sender, RoutedEventArgs e)
    {
        var path = PickVideoPath("Choose another reveal video");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        _selectedRevealVideoIndex = Story?.GetOrderedPrimaryVideoPaths(false).Count ?? 0;
        PickVideoInto(story => story.SetOrderedPrimaryVideoPaths(AppendOrderedVideoNode(story, path)), "AppendVideoNode");
    }

    /// <summary>
    /// Nothing happens without a story or without a sequence (reserve slot excluded), and the user
    /// must confirm with Yes before the list is emptied and the selection cleared to -1.
    /// </summary>
    private void OnRevealVideoClearAllClick(object sender, RoutedEventArgs e)
    {
        var story = Story;
        if (story is null || !story.HasOrderedPrimaryVideoSequence(includeReserveSlot: false))
        {
            return;
        }

        if (System.Windows.MessageBox.Show(
                "Remove all videos from this Video Sequence?",
                "Clear video sequence",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _selectedRevealVideoIndex = -1;
        PickVideoInto(s => s.SetOrderedPrimaryVideoPaths(Array.Empty<string>()), "ClearAllVideoNodes");
    }

    /// <summary>
    /// The index comes from the button's Tag; a negative or out-of-range value reaches
    /// RemoveOrderedVideoNode, which leaves the list unchanged.
    /// </summary>
    private void OnRevealVideoRemoveCardClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button ||
            !int.TryParse(button.Tag?.ToString(), out var index))
        {
            return;
        }

        RemoveRevealVideo(index, $"RemoveVideoNode{index}");
    }

    /// <summary>
    /// Acts only while a video is selected; the dialog title shows the index one-based.
    /// </summary>
    private void OnRevealVideoInspectorReplaceClick(object sender, RoutedEventArgs e)
    {
        if (_selectedRevealVideoIndex >= 0)
        {
            ReplaceRevealVideoFromPicker(_selectedRevealVideoIndex, $"Replace video {_selectedRevealVideoIndex + 1}");
        }
    }

    private void OnRevealVideoInspectorRemoveClick(object sender, RoutedEventArgs e)
    {
        if (_selectedRevealVideoIndex >= 0)
        {
            RemoveRevealVideo(_selectedRevealVideoIndex, $"InspectorRemoveVideoNode{_selectedRevealVideoIndex}");
        }
    }

    /// <summary>
    /// With no selection (-1), ElementAtOrDefault yields null and RevealVideoInExplorer returns
    /// without doing anything.
    /// </summary>
    private void OnRevealVideoInspectorRevealClick(object sender, RoutedEventArgs e)
    {
        RevealVideoInExplorer(_selectedRevealVideoIndex);
    }

    private void OnRevealVideoContextReplaceClick(object sender, RoutedEventArgs e)
    {
        if (TryGetRevealVideoMenuIndex(sender, out var index))
        {
            ReplaceRevealVideoFromPicker(index, $"Replace video {index + 1}");
        }
    }

    private void OnRevealVideoContextRemoveClick(object sender, RoutedEventArgs e)
    {
        if (TryGetRevealVideoMenuIndex(sender, out var index))
        {
            RemoveRevealVideo(index, $"ContextRemoveVideoNode{index}");
        }
    }

    private void OnRevealVideoContextMoveToStartClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetRevealVideoMenuIndex(sender, out var index))
        {
            return;
        }

        // The moved item ends up at index 0, so the selection follows it there.
        _selectedRevealVideoIndex = 0;
        PickVideoInto(
            story => story.SetOrderedPrimaryVideoPaths(MoveOrderedVideoNode(story, index, 0)),
            $"MoveVideoNode{index}ToStart");
    }

    private void OnRevealVideoContextMoveToEndClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetRevealVideoMenuIndex(sender, out var index))
        {
            return;
        }

        _selectedRevealVideoIndex = int.MaxValue;
        PickVideoInto(
            story => story.SetOrderedPrimaryVideoPaths(MoveOrderedVideoNode(story, index, int.MaxValue)),
            $"MoveVideoNode{index}ToEnd");
    }

    private void OnRevealVideoContextRevealInExplorerClick(object sender, RoutedEventArgs e)
    {
        if (TryGetRevealVideoMenuIndex(sender, out var index))
        {
            RevealVideoInExplorer(index);
        }
    }

    /// <summary>
    /// Parses the number after a case-insensitive prefix. Example: "Insert:2" with prefix "insert:"
    /// gives 2; "video:-1" returns false.
    /// </summary>
    private bool TryGetRevealVideoIndex(object tag, string prefix, out int index)
    {
        index = -1;
        var raw = tag?.ToString() ?? string.Empty;
        if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(raw[prefix.Length..], out index) && index >= 0;
    }

    /// <summary>
    /// Only a MenuItem with a non-negative integer Tag yields an index.
    /// </summary>
    private static bool TryGetRevealVideoMenuIndex(object sender, out int index)
    {
        index = -1;
        return sender is MenuItem menuItem &&
               int.TryParse(menuItem.Tag?.ToString(), out index) &&
               index >= 0;
    }

    /// <summary>
    /// Cancelling the picker leaves the list and selection untouched; otherwise the chosen path is
    /// written into the given slot, padding the list if the slot does not exist yet.
    /// </summary>
    private void ReplaceRevealVideoFromPicker(int index, string title)
    {
        var path = PickVideoPath(title);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        _selectedRevealVideoIndex = index;
        PickVideoInto(story => story.SetOrderedPrimaryVideoPaths(ReplaceOrderedVideoNode(story, index, path)), $"ReplaceVideoNode{index}");
    }

    /// <summary>
    /// The count is reread from Story after the edit, then the selection is clamped into range.
    /// Example: 3 items, selection 2, remove index 2 → count 2 → selection 1. A selection below the
    /// removed index is left as is.
    /// </summary>
    private void RemoveRevealVideo(int index, string logAction)
    {
        PickVideoInto(story => story.SetOrderedPrimaryVideoPaths(RemoveOrderedVideoNode(story, index)), logAction);
        var count = Story?.GetOrderedPrimaryVideoPaths(false).Count ?? 0;
        if (count == 0)
        {
            _selectedRevealVideoIndex = -1;
        }
        else if (_selectedRevealVideoIndex >= count)
        {
            _selectedRevealVideoIndex = count - 1;
        }
    }

    /// <summary>
    /// Opens Explorer with the file selected; an index with no entry, a blank path or a missing
    /// file returns silently, and a launch failure is logged as a warning.
    /// </summary>
    private void RevealVideoInExplorer(int index)
    {
        try
        {
            var path = Story?.GetOrderedPrimaryVideoPaths(false).ElementAtOrDefault(index);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            RevealVideoUiLog.Warning(ex, "[VS_UI][REVEAL_VIDEO_REVEAL_EXPLORER_FAIL] Fix=Check file path and shell access.");
        }
    }

    /// <summary>
    /// The start, middle and end buttons map to fixed indexes 0, 1 and 2; picking for a slot past
    /// the end pads the list with empty entries.
    /// </summary>
    private void OnRevealVideoBrowseStart(object sender, RoutedEventArgs e)
    {
        ReplaceRevealVideoFromPicker(0, "Choose hook/start video");
    }

    private void OnRevealVideoBrowseMid(object sender, RoutedEventArgs e)
    {
        ReplaceRevealVideoFromPicker(1, "Choose build/middle video");
    }

    private void OnRevealVideoBrowseEnd(object sender, RoutedEventArgs e)
    {
        ReplaceRevealVideoFromPicker(2, "Choose payoff/end video");
    }

    /// <summary>
    /// Clearing removes the entry, so later videos shift down one index rather than leaving a gap.
    /// </summary>
    private void OnRevealVideoClearStart(object sender, RoutedEventArgs e)
    {
        RemoveRevealVideo(0, "ClearVideoNode0");
    }

    private void OnRevealVideoClearMid(object sender, RoutedEventArgs e)
    {
        RemoveRevealVideo(1, "ClearVideoNode1");
    }

    private void OnRevealVideoClearEnd(object sender, RoutedEventArgs e)
    {
        RemoveRevealVideo(2, "ClearVideoNode2");
    }

    /// <summary>
    /// Pads with empty strings up to the index, then sets it. Example: [A] with index 2 gives [A,
    /// "", path]. A blank path is stored as an empty string.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> ReplaceOrderedVideoNode(VideoStoryCardData? story, int index, string path)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        while (list.Count <= index)
        {
            list.Add(string.Empty);
        }

        list[index] = string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim();
        return list;
    }

    /// <summary>
    /// The first path replaces the slot and the rest are inserted right after it in order. Example:
    /// A,B,C at index 1 with X,Y gives A,X,Y,C. Paths here are not filtered for blanks; the drop
    /// extraction has already done that.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> ReplaceAndInsertOrderedVideoNodes(
        VideoStoryCardData? story,
        int index,
        System.Collections.Generic.IReadOnlyList<string> paths)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (paths is null || paths.Count == 0)
        {
            return list;
        }

        while (list.Count <= index)
        {
            list.Add(string.Empty);
        }

        list[index] = paths[0].Trim();
        for (var i = 1; i < paths.Count; i++)
        {
            list.Insert(index + i, paths[i].Trim());
        }

        return list;
    }

    /// <summary>
    /// A blank path leaves a copy of the list unchanged.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> AppendOrderedVideoNode(VideoStoryCardData? story, string path)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(path))
        {
            list.Add(path.Trim());
        }

        return list;
    }

    /// <summary>
    /// Appends each non-blank path in order; a null list returns the current list unchanged.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> AppendOrderedVideoNodes(VideoStoryCardData? story, System.Collections.Generic.IReadOnlyList<string> paths)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (paths is null)
        {
            return list;
        }

        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                list.Add(path.Trim());
            }
        }

        return list;
    }

    private static System.Collections.Generic.IEnumerable<string> InsertOrderedVideoNodes(VideoStoryCardData? story, int insertIndex, System.Collections.Generic.IReadOnlyList<string> paths)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (paths is null || paths.Count == 0)
        {
            return list;
        }

        // The index is clamped to [0, count], so an index past the end appends.
        insertIndex = Math.Max(0, Math.Min(insertIndex, list.Count));
        // Inserting in reverse at one fixed index keeps the dropped order. Example: A,B at 1 with
        // X,Y: Y gives A,Y,B, then X gives A,X,Y,B.
        foreach (var path in paths.Reverse())
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                list.Insert(insertIndex, path.Trim());
            }
        }

        return list;
    }

    /// <summary>
    /// An out-of-range index returns an unchanged copy.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> RemoveOrderedVideoNode(VideoStoryCardData? story, int index)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (index >= 0 && index < list.Count)
        {
            list.RemoveAt(index);
        }

        return list;
    }

    /// <summary>
    /// Removes then reinserts; an insertIndex past fromIndex is shifted down by one because the
    /// removal moved later items left. Example: list A,B,C,D, move 0 to slot 3 removes A (B,C,D), 3
    /// becomes 2, giving B,C,A,D. int.MaxValue means "after the last item" and first becomes the
    /// pre-removal count, which the shift brings to the end.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> MoveOrderedVideoNode(VideoStoryCardData? story, int fromIndex, int insertIndex)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        // An invalid source index returns an unchanged copy.
        if (fromIndex < 0 || fromIndex >= list.Count)
        {
            return list;
        }

        var value = list[fromIndex];
        list.RemoveAt(fromIndex);

        if (insertIndex == int.MaxValue)
        {
            insertIndex = list.Count + 1;
        }

        if (insertIndex > fromIndex)
        {
            insertIndex--;
        }

        // After the shift, the target is clamped so a large index appends and a negative one goes
        // first.
        insertIndex = Math.Max(0, Math.Min(insertIndex, list.Count));
        list.Insert(insertIndex, value);
        return list;
    }

    /// <summary>
    /// Swaps two entries. Example: A,B,C with 0 and 2 gives C,B,A. An out-of-range or equal pair
    /// returns an unchanged copy.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SwapOrderedVideoNodes(VideoStoryCardData? story, int firstIndex, int secondIndex)
    {
        var list = story?.GetOrderedPrimaryVideoPaths(false)?.Cast<string>().ToList() ?? new System.Collections.Generic.List<string>();
        if (firstIndex < 0 || secondIndex < 0 || firstIndex >= list.Count || secondIndex >= list.Count || firstIndex == secondIndex)
        {
            return list;
        }

        (list[firstIndex], list[secondIndex]) = (list[secondIndex], list[firstIndex]);
        return list;
    }

    /// <summary>
    /// Shows a single-file open dialog and returns the trimmed path, or null on cancel, a blank
    /// name, a missing or non-video file, or an exception (which is logged).
    /// </summary>
    private static string? PickVideoPath(string title)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = "Videos|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.flv;*.3gp;*.ts;*.mts;*.m2ts|All files|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            var ok = dialog.ShowDialog();
            if (ok != true)
            {
                return null;
            }

            var path = dialog.FileName;
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = path.Trim();
            // Rechecked because the "All files" filter lets any file through the dialog.
            if (!File.Exists(path) || !MediaExtensions.IsVideo(path))
            {
                return null;
            }

            return path;
        }
        catch (Exception ex)
        {
            RevealVideoUiLog.Error(ex, "[VS_UI][REVEAL_VIDEO_PICK_FAIL] Fix=Check file permissions or try another folder.");
            return null;
        }
    }
}
