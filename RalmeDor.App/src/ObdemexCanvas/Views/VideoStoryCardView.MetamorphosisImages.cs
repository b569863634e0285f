/*
 * Pauses the clip preview when the card is hidden and resumes it when the card is shown again. It
 * also edits the card's ordered still-image sequence, through picker buttons, clear buttons and
 * drag-and-drop onto a timeline, its slots and a remove zone. Each edit calls PickImageInto with a
 * lambda that builds a new list from a copy of the current one, using one of the static list
 * helpers, and hands it to SetOrderedStillImagePaths. PickImageInto then sets
 * MetamorphosisEnabled, clamps the selected index, queues a timeline rebuild, mirrors the images
 * into card slides and logs the result. Paths from the picker and from drops pass through
 * NormalizeImagePaths before they reach the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalmeDor.App.Interop;
using RalmeDor.App.ObdemexCanvas.Preview.VideoStory;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;
using System.Windows.Documents;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Cleanup on unload is delegated to CleanupCardTemp, tagged with the reason "unloaded".
        /// </summary>
        private void OnRootUnloaded(object sender, RoutedEventArgs e) 
        { 
            CleanupCardTemp("unloaded"); 
        }

        /// <summary>
        /// Hiding records where playback was and stops the preview. Showing again restores the
        /// recorded clip and restarts playback, either directly or through the warm transition.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (!IsVisible)
                {
                    OnCreatorRoadmapCardVisibilityChanged(false);
                    var story = Story;
                    if (story != null && _clipPlayer != null)
                    {
                        // The resume clip index defaults to 0 when no clip is selected or the
                        // selected clip is no longer in the story's list.
                        _resumeSeconds = _clipPlayer.PositionSeconds;
                        _resumeClipIndex = 0;
                        if (_selectedClip != null && story.Clips != null)
                        {
                            var idx = story.Clips.IndexOf(_selectedClip);
                            if (idx >= 0) _resumeClipIndex = idx;
                        }
                        // A resume is only armed when both a story and a clip player exist, so a
                        // card hidden without a player does not restart playback when shown.
                        _resumePending = true;
                    }
                    // The preview is stopped even when no resume point was recorded.
                    StopPreviewInternal("Minimized/Hidden");
                    return;
                }

                OnCreatorRoadmapCardVisibilityChanged(true);

                if (_resumePending)
                {
                    var story = Story;
                    if (story != null && story.Clips != null && story.Clips.Count > 0)
                    {
                        // The clip list may have changed while the card was hidden, so the saved
                        // index is clamped into range. For example, index 4 with 3 clips becomes
                        // 2.
                        if (_resumeClipIndex < 0) _resumeClipIndex = 0;
                        if (_resumeClipIndex >= story.Clips.Count) _resumeClipIndex = story.Clips.Count - 1;
                        _selectedClip = story.Clips[_resumeClipIndex];
                        // The returned task is discarded, so failures are caught and logged inside
                        // the callback rather than surfacing here.
                        _ = Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                // The warm-transition path initializes the clip player before
                                // running the transition. Otherwise the selected clip is played
                                // directly.
                                if (Story?.ActionWarmTransition == true)
                                {
                                    await InitializeClipPlayerAsync();
                                    await RunActionWarmTransitionAsync("RestoreFromMinimized");
                                }
                                else
                                {
                                    await PlaySelectedAsync();
                                }
                            }
                            catch (Exception ex) { Log.Warning(ex, "[VS_UI][RESUME_PLAY_FAIL]"); }
                        });
                    }
                    // The flag is cleared even when the story has no clips, so a stale resume
                    // cannot fire on a later show.
                    _resumePending = false;
                }
            }
            catch (Exception ex) { Log.Warning(ex, "[VS_UI][VISIBILITY_CHANGED_FAIL]"); }
        }
        /// <summary>
        /// The three fixed buttons address ordered positions 0, 1 and 2. Additional slots start at
        /// position 3.
        /// </summary>
        private void OnMetamorphosisBrowseStartImage(object sender, RoutedEventArgs e)
        {
            ReplaceMetamorphosisImageFromPicker(0, "Choose opening image");
        }

        private void OnMetamorphosisBrowseMidImage(object sender, RoutedEventArgs e)
        {
            ReplaceMetamorphosisImageFromPicker(1, "Choose sequence image");
        }

        private void OnMetamorphosisBrowseEndImage(object sender, RoutedEventArgs e)
        {
            ReplaceMetamorphosisImageFromPicker(2, "Choose reveal image");
        }

        private void OnMetamorphosisClearStartImage(object sender, RoutedEventArgs e)
        {
            RemoveMetamorphosisImage(0, "ClearNode0");
        }

        private void OnMetamorphosisClearMidImage(object sender, RoutedEventArgs e)
        {
            RemoveMetamorphosisImage(1, "ClearNode1");
        }

        private void OnMetamorphosisClearEndImage(object sender, RoutedEventArgs e)
        {
            RemoveMetamorphosisImage(2, "ClearNode2");
        }

        private void OnMetamorphosisAddImageClick(object sender, RoutedEventArgs e)
        {
            var paths = PickImagePaths("Choose images for the reveal sequence");
            if (paths.Count == 0)
                return;

            // All picked images are appended after the existing entries, and the count goes into
            // the log action.
            PickImageInto(story => story.SetOrderedStillImagePaths(AppendOrderedNodes(story, paths)), $"AppendNodes:{paths.Count}");
        }

        /// <summary>
        /// The button Tag holds a zero-based index among the additional slots. It is offset by 3 to
        /// reach the ordered position, and the title shows the one-based position: Tag "0" becomes
        /// ordered index 3, titled "image 4".
        /// </summary>
        private void OnMetamorphosisBrowseAdditionalImage(object sender, RoutedEventArgs e)
        {
            // Senders that are not buttons, and tags that are missing, non-numeric or negative,
            // are ignored.
            if (sender is not Button button ||
                !int.TryParse(button.Tag?.ToString(), out var imageIndex) ||
                imageIndex < 0)
            {
                return;
            }

            ReplaceMetamorphosisImageFromPicker(
                imageIndex + 3,
                $"Choose sequence image {imageIndex + 4}");
        }

        private void OnMetamorphosisClearAdditionalImage(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button ||
                !int.TryParse(button.Tag?.ToString(), out var imageIndex) ||
                imageIndex < 0)
            {
                return;
            }

            // Uses the same +3 offset as the browse handler, so Tag "1" removes ordered index 4.
            RemoveMetamorphosisImage(
                imageIndex + 3,
                $"ClearNode{imageIndex + 3}");
        }

        /// <summary>
        /// Asks for confirmation before clearing. With no story or an empty sequence it returns
        /// without showing the prompt.
        /// </summary>
        private void OnMetamorphosisClearAllImagesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var story = Story;
                var count = story?.GetOrderedStillImageCount(false) ?? 0;
                if (story == null || count == 0)
                    return;

                var prompt = $"Remove all {count} images from this reveal sequence?";
                var result = MessageBox.Show(prompt, "Clear image sequence", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                    return;

                // Clearing goes through PickImageInto like any other edit, so MetamorphosisEnabled
                // becomes false and the selection resets to -1.
                PickImageInto(
                    s => s.SetOrderedStillImagePaths(Array.Empty<string>()),
                    "ClearAllNodes");
            }
            catch (Exception ex)
            {
                MetaUiLog.Warning(ex, "[VS_UI][METAMORPHOSIS_CLEAR_ALL_FAIL] Fix=Check image sequence state.");
            }
        }

        /// <summary>
        /// The dialog allows multiple selection, but only the first normalized path is used for a
        /// single-slot replace.
        /// </summary>
        private void ReplaceMetamorphosisImageFromPicker(int orderedIndex, string title)
        {
            var paths = PickImagePaths(title);
            if (paths.Count == 0)
                return;

            var path = paths[0];
            PickImageInto(
                story => story.SetOrderedStillImagePaths(ReplaceOrderedNode(story, orderedIndex, path)),
                $"ReplaceNode{orderedIndex}");
        }

        private void RemoveMetamorphosisImage(int orderedIndex, string logAction)
        {
            PickImageInto(
                story => story.SetOrderedStillImagePaths(RemoveOrderedNode(story, orderedIndex)),
                logAction);
        }

        /// <summary>
        /// Pads the list with empty strings until the index exists. For example, a 2-item list with
        /// index 4 grows to 5 entries, and positions 2 and 3 stay empty. A blank path stores an
        /// empty string, and the path is trimmed but not checked on disk.
        /// </summary>
        private static IEnumerable<string> ReplaceOrderedNode(VideoStoryCardData? story, int index, string path)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            while (ordered.Count <= index)
                ordered.Add(string.Empty);
            ordered[index] = string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim();
            return ordered;
        }

        /// <summary>
        /// Adds one trimmed path at the end and ignores blank input. Unlike AppendOrderedNodes, it
        /// does no file or extension check.
        /// </summary>
        private static IEnumerable<string> AppendOrderedNode(VideoStoryCardData? story, string path)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            if (!string.IsNullOrWhiteSpace(path))
                ordered.Add(path.Trim());
            return ordered;
        }

        /// <summary>
        /// Incoming paths are deduplicated among themselves by NormalizeImagePaths but not against
        /// entries already in the list.
        /// </summary>
        private static IEnumerable<string> AppendOrderedNodes(VideoStoryCardData? story, IEnumerable<string> paths)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            foreach (var path in NormalizeImagePaths(paths))
                ordered.Add(path);
            return ordered;
        }

        /// <summary>
        /// An out-of-range insert index is clamped to the list bounds. For example, index 10 on a
        /// 3-item list inserts at 3. If no path survives normalization, an unchanged copy is
        /// returned.
        /// </summary>
        private static IEnumerable<string> InsertOrderedNodes(VideoStoryCardData? story, int insertIndex, IEnumerable<string> paths)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            var normalized = NormalizeImagePaths(paths).ToList();
            if (normalized.Count == 0)
                return ordered;

            insertIndex = Math.Clamp(insertIndex, 0, ordered.Count);
            ordered.InsertRange(insertIndex, normalized);
            return ordered;
        }

        /// <summary>
        /// An out-of-range index returns an unchanged copy, so a stale index from a drag does
        /// nothing.
        /// </summary>
        private static IEnumerable<string> RemoveOrderedNode(VideoStoryCardData? story, int index)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            if (index < 0 || index >= ordered.Count)
                return ordered;
            ordered.RemoveAt(index);
            return ordered;
        }

        /// <summary>
        /// Out-of-range or equal indices return the list unchanged. Otherwise the two entries trade
        /// places and no other entry moves.
        /// </summary>
        private static IEnumerable<string> SwapOrderedNodes(VideoStoryCardData? story, int fromIndex, int toIndex)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            if (fromIndex < 0 || fromIndex >= ordered.Count || toIndex < 0 || toIndex >= ordered.Count || fromIndex == toIndex)
                return ordered;

            var temp = ordered[fromIndex];
            ordered[fromIndex] = ordered[toIndex];
            ordered[toIndex] = temp;
            return ordered;
        }

        /// <summary>
        /// The item is removed first, and the insert index is then clamped against the shortened
        /// list. For example, [A,B,C] moved from 0 to 2 becomes [B,C] and then [B,C,A].
        /// int.MaxValue always lands at the end.
        /// </summary>
        private static IEnumerable<string> MoveOrderedNode(VideoStoryCardData? story, int fromIndex, int insertIndex)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            if (fromIndex < 0 || fromIndex >= ordered.Count)
                return ordered;

            var image = ordered[fromIndex];
            ordered.RemoveAt(fromIndex);
            insertIndex = Math.Clamp(insertIndex, 0, ordered.Count);
            ordered.Insert(insertIndex, image);
            return ordered;
        }

        /// <summary>
        /// The first dropped path overwrites the slot, and the rest are inserted right after it.
        /// For example, [A,B,C] with replaceIndex 1 and [X,Y] becomes [A,X,Y,C]. The list is padded
        /// with empty strings when the index is past the end.
        /// </summary>
        private static IEnumerable<string> ReplaceAndInsertOrderedNodes(VideoStoryCardData? story, int replaceIndex, IEnumerable<string> paths)
        {
            var ordered = (story?.GetOrderedStillImagePaths(false) ?? new List<string>())?.ToList() ?? new List<string>();
            var normalized = NormalizeImagePaths(paths).ToList();
            if (normalized.Count == 0)
                return ordered;

            while (ordered.Count <= replaceIndex)
                ordered.Add(string.Empty);

            ordered[replaceIndex] = normalized[0];
            if (normalized.Count > 1)
                ordered.InsertRange(replaceIndex + 1, normalized.Skip(1));

            return ordered;
        }

        /// <summary>
        /// Trims each path and skips blanks, files that do not exist and non-image extensions.
        /// Duplicates are dropped case-insensitively, keeping the first spelling and the input
        /// order. Null input yields an empty list.
        /// </summary>
        private static List<string> NormalizeImagePaths(IEnumerable<string>? paths)
        {
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (paths == null)
                return output;

            foreach (var raw in paths)
            {
                var path = raw?.Trim();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !MediaExtensions.IsImage(path))
                    continue;
                if (seen.Add(path))
                    output.Add(path);
            }

            return output;
        }

        /// <summary>
        /// Central commit point for every sequence edit. It does nothing when there is no story,
        /// and exceptions from the mutation or the follow-up steps are logged rather than thrown
        /// back into UI handlers.
        /// </summary>
        private void PickImageInto(Action<VideoStoryCardData> apply, string? logAction = null)
        {
            try
            {
                var story = Story;
                if (story == null) return;

                apply(story);
                // The sequence counts as enabled only with at least two images.
                story.MetamorphosisEnabled = story.GetOrderedStillImageCount(false) >= 2;

                var count = story.GetOrderedStillImageCount(false);
                // Keeps the selection inside the new list. For example, a selection of 5 with 3
                // images becomes 2, and an empty list sets it to -1.
                if (_selectedMetamorphosisImageIndex >= count) _selectedMetamorphosisImageIndex = count - 1;
                if (count <= 0) _selectedMetamorphosisImageIndex = -1;
                
                // The timeline rebuild is queued on the dispatcher, but the slide sync below runs
                // immediately.
                RefreshMetamorphosisUi();
                SyncStillImageSequenceToCardSlides();

                var ordered = story.GetOrderedStillImagePaths(false).ToList();
                // The first three positions are logged by name, with "(null)" for missing or blank
                // entries.
                var hook = ordered.Count > 0 && !string.IsNullOrWhiteSpace(ordered[0]) ? ordered[0] : "(null)";
                var buildup = ordered.Count > 1 && !string.IsNullOrWhiteSpace(ordered[1]) ? ordered[1] : "(null)";
                var payoff = ordered.Count > 2 && !string.IsNullOrWhiteSpace(ordered[2]) ? ordered[2] : "(null)";
                // The remaining entries are logged as a count. For example, 5 images give a tail
                // of 2.
                var extraCount = Math.Max(0, ordered.Count - 3);
                MetaUiLog.Information(
                    "[VS_UI][METAMORPHOSIS_SEQUENCE_CHANGE] Action={Action} OrderedCount={OrderedCount} HookNode={HookNode} BuildNode={BuildNode} PayoffNode={PayoffNode} SequenceTail={SequenceTail} Enabled={Enabled}",
                    logAction ?? "SetSequenceNode",
                    ordered.Count,
                    hook,
                    buildup,
                    payoff,
                    extraCount,
                    story.MetamorphosisEnabled);
            }
            catch (Exception ex)
            {
                MetaUiLog.Error(ex, "[VS_UI][METAMORPHOSIS_SEQUENCE_CHANGE_FAIL] Fix=Check ordered still-image bindings and file paths.");
            }
        }

        private void RefreshMetamorphosisUi()
        {
            try 
            { 
                // BeginInvoke queues the rebuild to run later. Exceptions thrown inside it do not
                // reach the outer try, so the callback has its own catch.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { RebuildMetamorphosisTimelineUi(); }
                    catch (Exception ex) { MetaUiLog.Warning(ex, "[VS_UI][METAMORPHOSIS_BINDING_REFRESH_FAIL] Fix=Check ordered-sequence UI elements exist in XAML."); }
                })); 
            }
            catch (Exception ex) 
            { 
                MetaUiLog.Warning(ex, "[VS_UI][METAMORPHOSIS_DISPATCH_FAIL] Fix=Check Dispatcher state."); 
            }
        }
        /// <summary>
        /// Replaces the card's slides with one new slide per ordered image, each with a fresh Guid.
        /// This call passes true to GetOrderedStillImagePaths, whereas the editing helpers pass
        /// false.
        /// </summary>
        private void SyncStillImageSequenceToCardSlides()
        {
            try
            {
                var card = Card;
                var story = Story;
                if (card == null || story == null)
                    return;

                var orderedImages = story.GetOrderedStillImagePaths(true);
                card.Slides ??= new List<ObdemexSlide>();
                card.Slides.Clear();

                // StoryEndSeconds is split evenly across the images, with a floor of 0.2 seconds.
                // For example, 12 s over 4 images gives 3.0 each, and 0.5 s over 5 images gives
                // 0.1, raised to 0.2. With no positive end time the duration falls back to 3.0
                // seconds.
                var hookSeconds = orderedImages.Count > 0 && story.StoryEndSeconds > 0.01
                    ? Math.Max(0.2, story.StoryEndSeconds / orderedImages.Count)
                    : 3.0;

                foreach (var imagePath in orderedImages)
                {
                    card.Slides.Add(new ObdemexSlide
                    {
                        Id = Guid.NewGuid(),
                        ImagePath = imagePath,
                        DurationSeconds = hookSeconds,
                        IsActive = true
                    });
                }
            }
            catch (Exception ex)
            {
                MetaUiLog.Warning(ex, "[VS_UI][METAMORPHOSIS_SLIDE_SYNC_FAIL] Fix=Check ordered still-image to slide mirroring.");
            }
        }

        /// <summary>
        /// Both names lead to the same full timeline rebuild.
        /// </summary>
        private void RebuildMetamorphosisAdditionalSlotsUi()
        {
            RebuildMetamorphosisTimelineUi();
        }

        private static string? PickImagePath(string title)
        {
            return PickImagePaths(title).FirstOrDefault();
        }

        /// <summary>
        /// A cancelled dialog or an exception returns an empty list, which callers treat as "do
        /// nothing". The "All files" filter lets any file be selected, but NormalizeImagePaths then
        /// drops non-images.
        /// </summary>
        private static List<string> PickImagePaths(string title)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = title,
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
                    CheckFileExists = true,
                    Multiselect = true
                };

                return dialog.ShowDialog() == true ? NormalizeImagePaths(dialog.FileNames) : new List<string>();
            }
            catch (Exception ex)
            {
                MetaUiLog.Error(ex, "[VS_UI][METAMORPHOSIS_PICK_FAIL] Fix=Check file permissions or try another folder.");
                return new List<string>();
            }
        }

        /// <summary>
        /// The remove zone is shown only when the drag carries an internal timeline index, meaning
        /// an existing item is being moved.
        /// </summary>
        private void OnMetamorphosisTimelineDragEnter(object sender, DragEventArgs e)
        {
            var hasDropPayload = HasMetamorphosisDropPayload(e);
            SetMetamorphosisRemoveZoneVisible(IsMetamorphosisInternalDrag(e));
            e.Effects = hasDropPayload ? ResolveMetamorphosisDropEffect(e) : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the timeline does not hide the remove zone. The drop handlers hide it.
        /// </summary>
        private void OnMetamorphosisTimelineDragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void OnMetamorphosisTimelineDragOver(object sender, DragEventArgs e)
        {
            var canDrop = HasMetamorphosisDropPayload(e);
            e.Effects = canDrop ? ResolveMetamorphosisDropEffect(e) : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnMetamorphosisTimelineDrop(object sender, DragEventArgs e)
        {
            try
            {
                SetMetamorphosisRemoveZoneVisible(false);
                // Drops whose source IsDropOnChildSlot recognizes are only marked handled here, so
                // this handler never appends them.
                if (IsDropOnChildSlot(e.OriginalSource as DependencyObject))
                {
                    e.Handled = true;
                    return;
                }

                // Only external paths are read here. An internal reorder drag released on the
                // timeline background changes nothing.
                var droppedPaths = TryExtractDroppedImagePaths(e);
                if (droppedPaths.Count > 0)
                {
                    PickImageInto(
                        story => story.SetOrderedStillImagePaths(AppendOrderedNodes(story, droppedPaths)),
                        $"TimelineAppendDrop:{droppedPaths.Count}");
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                MetaUiLog.Error(ex, "[VS_UI][METAMORPHOSIS_TIMELINE_DROP_FAIL] Fix=Check timeline drop payload.");
                e.Handled = true;
            }
        }

        private void OnMetamorphosisSlotDragEnter(object sender, DragEventArgs e)
        {
            // Enter and leave update the slot's drag highlight, using whether the payload is
            // droppable.
            UpdateMetamorphosisSlotDragState(sender as Border, HasMetamorphosisDropPayload(e), true);
        }

        private void OnMetamorphosisSlotDragLeave(object sender, DragEventArgs e)
        {
            UpdateMetamorphosisSlotDragState(sender as Border, false, false);
        }

        private void OnMetamorphosisSlotDragOver(object sender, DragEventArgs e)
        {
            try
            {
                var hasDropPayload = HasMetamorphosisDropPayload(e);
                e.Effects = hasDropPayload ? ResolveMetamorphosisDropEffect(e) : DragDropEffects.None;
                e.Handled = true;
                UpdateMetamorphosisSlotDragState(sender as Border, hasDropPayload, true);
            }
            catch
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The slot's Tag picks the action: "image:N" swaps internally or replaces-and-inserts
        /// externally; "insert:N" moves or inserts; "append" moves to the end or appends; and a
        /// bare number is a one-based slot for external drops. In each case an internal index takes
        /// precedence over external files.
        /// </summary>
        private void OnMetamorphosisSlotDrop(object sender, DragEventArgs e)
        {
            try
            {
                var border = sender as Border;
                UpdateMetamorphosisSlotDragState(border, false, false);
                SetMetamorphosisRemoveZoneVisible(false);
                if (border == null)
                    return;
                var tag = border.Tag?.ToString() ?? string.Empty;
                var hasInternalIndex = TryExtractMetamorphosisInternalIndex(e, out var fromIndex);
                var dropped = TryExtractDroppedImagePaths(e);
                if (tag.StartsWith("image:", StringComparison.OrdinalIgnoreCase) &&
                    TryGetMetamorphosisIndex(tag, "image:", out var imageIndex))
                {
                    if (hasInternalIndex)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(SwapOrderedNodes(story, fromIndex, imageIndex)),
                            $"SwapNode{fromIndex}With{imageIndex}");
                    }
                    else if (dropped.Count > 0)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(ReplaceAndInsertOrderedNodes(story, imageIndex, dropped)),
                            $"ReplaceNode{imageIndex}WithDrop:{dropped.Count}");
                    }
                }
                else if (tag.StartsWith("insert:", StringComparison.OrdinalIgnoreCase) &&
                         TryGetMetamorphosisIndex(tag, "insert:", out var insertIndex))
                {
                    if (hasInternalIndex)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(MoveOrderedNode(story, fromIndex, insertIndex)),
                            $"MoveNode{fromIndex}To{insertIndex}");
                    }
                    else if (dropped.Count > 0)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(InsertOrderedNodes(story, insertIndex, dropped)),
                            $"InsertDropAt{insertIndex}:{dropped.Count}");
                    }
                }
                else if (string.Equals(tag, "append", StringComparison.OrdinalIgnoreCase))
                {
                    if (hasInternalIndex)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(MoveOrderedNode(story, fromIndex, int.MaxValue)),
                            $"MoveNode{fromIndex}ToEnd");
                    }
                    else if (dropped.Count > 0)
                    {
                        PickImageInto(
                            story => story.SetOrderedStillImagePaths(AppendOrderedNodes(story, dropped)),
                            $"DropAppend:{dropped.Count}");
                    }
                }
                else if (int.TryParse(tag, out var legacyImageIndex1Based) && dropped.Count > 0)
                {
                    // Converts the one-based tag to a zero-based index, clamped at 0. For example,
                    // "3" gives 2 and "0" gives 0.
                    var legacyIndex = Math.Max(0, legacyImageIndex1Based - 1);
                    PickImageInto(
                        story => story.SetOrderedStillImagePaths(ReplaceAndInsertOrderedNodes(story, legacyIndex, dropped)),
                        $"LegacyDropNode{legacyIndex}:{dropped.Count}");
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                MetaUiLog.Error(ex, "[VS_UI][METAMORPHOSIS_DROP_FAIL] Fix=Check image payload and slot wiring.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// The remove zone accepts only internal drags and reports a Move effect.
        /// </summary>
        private void OnMetamorphosisRemoveZoneDragEnter(object sender, DragEventArgs e)
        {
            var valid = IsMetamorphosisInternalDrag(e);
            e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            UpdateMetamorphosisRemoveZoneState(valid, true);
        }

        private void OnMetamorphosisRemoveZoneDragLeave(object sender, DragEventArgs e)
        {
            UpdateMetamorphosisRemoveZoneState(false, false);
            e.Handled = true;
        }

        private void OnMetamorphosisRemoveZoneDragOver(object sender, DragEventArgs e)
        {
            var valid = IsMetamorphosisInternalDrag(e);
            e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            UpdateMetamorphosisRemoveZoneState(valid, true);
        }

        /// <summary>
        /// Removes the dragged item by its ordered index and hides the zone, both after a
        /// successful drop and after a failure.
        /// </summary>
        private void OnMetamorphosisRemoveZoneDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (TryExtractMetamorphosisInternalIndex(e, out var fromIndex))
                {
                    RemoveMetamorphosisImage(fromIndex, $"DropRemoveNode{fromIndex}");
                }

                SetMetamorphosisRemoveZoneVisible(false);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                SetMetamorphosisRemoveZoneVisible(false);
                MetaUiLog.Error(ex, "[VS_UI][METAMORPHOSIS_REMOVE_DROP_FAIL] Fix=Check internal timeline drag payload.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// A drop is allowed for an internal timeline drag or when at least one image path can be
        /// extracted. This check runs on every enter and over event.
        /// </summary>
        private bool HasMetamorphosisDropPayload(DragEventArgs e)
        {
            return IsMetamorphosisInternalDrag(e) || TryExtractDroppedImagePaths(e).Count > 0;
        }
    }
}
