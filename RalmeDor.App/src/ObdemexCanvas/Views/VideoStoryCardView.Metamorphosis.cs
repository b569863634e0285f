using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalmeDor.App.Interop;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Story image sequence timeline (metamorphosis) and the reveal-video counterparts of its edit
    /// helpers: drag payloads, drop zones and the rebuild of the slot row.
    /// </summary>
    public partial class VideoStoryCardView
    {
        /// <summary>
        /// A drag carrying this private format is a reorder within this card's sequence. Anything
        /// else is treated as an outside drop.
        /// </summary>
        private const string MetamorphosisIndexDataFormat = "RalmeDor.MetamorphosisIndex";

        private bool IsMetamorphosisInternalDrag(DragEventArgs e)
        {
            return TryExtractMetamorphosisInternalIndex(e, out _);
        }

        /// <summary>
        /// Internal drags move within the sequence, external files are copied in.
        /// </summary>
        private DragDropEffects ResolveMetamorphosisDropEffect(DragEventArgs e)
        {
            return IsMetamorphosisInternalDrag(e) ? DragDropEffects.Move : DragDropEffects.Copy;
        }

        /// <summary>
        /// An internal drag carries the source index as text in a private data format; negative or
        /// unparsable values count as "not internal".
        /// </summary>
        private bool TryExtractMetamorphosisInternalIndex(DragEventArgs e, out int index)
        {
            // Set before the try, so the out value is -1 on every false return, including after a
            // throw.
            index = -1;
            try
            {
                if (!e.Data.GetDataPresent(MetamorphosisIndexDataFormat))
                {
                    return false;
                }

                // Any payload whose text is a non-negative integer counts as internal. For
                // example, "-2" or "abc" fall back to copy semantics.
                return int.TryParse(e.Data.GetData(MetamorphosisIndexDataFormat)?.ToString(), out index) && index >= 0;
            }
            catch
            {
                index = -1;
                return false;
            }
        }

        /// <summary>
        /// Collects image paths from the app's own media-drag JSON and from shell file drops. Only
        /// existing files with an image extension are kept, without case-insensitive duplicates.
        /// Any failure yields an empty list.
        /// </summary>
        private static List<string> TryExtractDroppedImagePaths(DragEventArgs e)
        {
            try
            {
                var paths = new List<string>();

                if (e.Data.GetDataPresent(Interop.DataFormats.MediaDrag))
                {
                    var raw = e.Data.GetData(Interop.DataFormats.MediaDrag) as string;
                    // A non-string payload skips this path. Only image-kind payloads whose file
                    // exists and has an image extension are kept.
                    var payload = raw == null ? null : MediaDragPayload.FromJson(raw);
                    if (payload is not null &&
                        payload.Type == MediaKind.Image &&
                        File.Exists(payload.Path) &&
                        MediaExtensions.IsImage(payload.Path))
                    {
                        paths.Add(payload.Path);
                    }
                }

                if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files)
                {
                    // Shell drops may mix file types. Non-images, blank entries and vanished paths
                    // are dropped without failing the whole drop.
                    paths.AddRange(files.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f) && MediaExtensions.IsImage(f)));
                }

                // A file dragged both as a media payload and as a shell file appears once. "A.PNG"
                // and "a.png" count as one, and the first spelling is kept.
                return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        private void SetMetamorphosisRemoveZoneVisible(bool visible)
        {
            // With the zone absent the call does nothing.
            if (MetamorphosisRemoveDropZone is null)
            {
                return;
            }

            MetamorphosisRemoveDropZone.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateMetamorphosisRemoveZoneState(bool valid, bool active)
        {
            if (MetamorphosisRemoveDropZone is null)
            {
                return;
            }

            // New brushes are built on every call. One pair marks a drag that is both active and
            // valid; the other pair covers every other state.
            MetamorphosisRemoveDropZone.BorderBrush = active && valid
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9BB0"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B8A"));
            MetamorphosisRemoveDropZone.Background = active && valid
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A1620"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B1218"));
        }

        /// <summary>
        /// Image slots reuse the reveal-video slot look, so both timelines highlight drags the same
        /// way.
        /// </summary>
        private static void UpdateMetamorphosisSlotDragState(Border? border, bool valid, bool active)
            => UpdateRevealVideoSlotDragState(border, valid, active);

        /// <summary>
        /// Walks up the visual tree from the event source to tell whether a drop landed on an
        /// image slot, gap or append border that handles it itself.
        /// </summary>
        private static bool IsDropOnChildSlot(DependencyObject? source)
        {
            try
            {
                var current = source;
                // The walk ends when GetParent returns null at the root. GetParent throws for
                // elements that are not visuals, and that case falls through to false.
                while (current is not null)
                {
                    if (current is Border border)
                    {
                        var tag = border.Tag?.ToString() ?? string.Empty;
                        // These are the tags RebuildMetamorphosisTimelineUi gives its borders, so
                        // a drop on one is left to that border's own handler.
                        if (tag.StartsWith("image:", StringComparison.OrdinalIgnoreCase) ||
                            tag.StartsWith("insert:", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(tag, "append", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }

                    current = VisualTreeHelper.GetParent(current);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Parses the number after a tag prefix such as "image:3"; only non-negative integers are
        /// accepted.
        /// </summary>
        private static bool TryGetMetamorphosisIndex(string tag, string prefix, out int index)
        {
            index = -1;
            // A null tag is treated as empty and fails the prefix test.
            var raw = tag ?? string.Empty;
            if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "image:3" with prefix "image:" yields 3. "image:-1" and "image:" both fail.
            return int.TryParse(raw[prefix.Length..], out index) && index >= 0;
        }

        /// <summary>
        /// Rebuilds the image row from the story's ordered still images: an insert gap before each
        /// image, one slot per image and an append tile at the end.
        /// </summary>
        private void RebuildMetamorphosisTimelineUi()
        {
            if (MetamorphosisTimelineHost == null)
                return;

            // Every border is rebuilt, so the index in each tag always matches the current order
            // after an edit.
            MetamorphosisTimelineHost.Children.Clear();
            var ordered = Story?.GetOrderedStillImagePaths(false)?.ToList() ?? new List<string>();

            // Keeps the selection in range: with 3 images a selection of 5 becomes 2, and with
            // none it becomes -1, so no slot is highlighted.
            if (_selectedMetamorphosisImageIndex >= ordered.Count)
                _selectedMetamorphosisImageIndex = ordered.Count - 1;
            if (ordered.Count == 0)
                _selectedMetamorphosisImageIndex = -1;

            if (MetaEmptyDropZone != null)
                MetaEmptyDropZone.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            for (int i = 0; i < ordered.Count; i++)
            {
                // Gap i precedes image i, so n images give 2n+1 borders. For 2 images: insert:0,
                // image:0, insert:1, image:1, append.
                MetamorphosisTimelineHost.Children.Add(BuildMetamorphosisDropBorder("insert:" + i, 14, null));
                MetamorphosisTimelineHost.Children.Add(BuildMetamorphosisDropBorder("image:" + i, 96, ordered[i]));
            }

            MetamorphosisTimelineHost.Children.Add(BuildMetamorphosisDropBorder("append", 96, null));
        }

        private Border BuildMetamorphosisDropBorder(string tag, double width, string? imagePath)
        {
            var border = new Border
            {
                Tag = tag,
                Width = width,
                Height = 96,
                Margin = new Thickness(2),
                AllowDrop = true,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1)
            };
            // Every border starts in the idle look.
            UpdateMetamorphosisSlotDragState(border, false, false);
            border.DragEnter += OnMetamorphosisSlotDragEnter;
            border.DragLeave += OnMetamorphosisSlotDragLeave;
            border.DragOver += OnMetamorphosisSlotDragOver;
            border.Drop += OnMetamorphosisSlotDrop;

            if (string.Equals(tag, "append", StringComparison.OrdinalIgnoreCase))
            {
                border.Child = new TextBlock { Text = "+", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                return border;
            }

            // Insert gaps carry no path and stop here, with no thumbnail, selection or drag
            // source.
            if (imagePath == null || !TryGetMetamorphosisIndex(tag, "image:", out var index))
                return border;

            border.ToolTip = Path.GetFileName(imagePath);
            if (File.Exists(imagePath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open.
                    // Decoding at 160 px keeps memory small for 96-px tiles, and Freeze makes the
                    // bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 160;
                    bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    border.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
                }
                catch (Exception ex)
                {
                    // An undecodable file leaves the slot with only its tooltip, and the row still
                    // builds.
                    MetaUiLog.Verbose(ex, "[VS_UI][METAMORPHOSIS_THUMB_FAIL] Path={Path}", imagePath);
                }
            }

            // The selected image gets a thicker border.
            if (index == _selectedMetamorphosisImageIndex)
                border.BorderThickness = new Thickness(2.5);

            border.MouseLeftButtonDown += (_, e) =>
            {
                // Selection is set even on a double click, which then starts no drag.
                _selectedMetamorphosisImageIndex = index;
                if (e.ClickCount > 1)
                    return;
                try
                {
                    var data = new DataObject();
                    data.SetData(MetamorphosisIndexDataFormat, index.ToString());
                    // DoDragDrop blocks until the drag ends, so the finally hides the remove zone
                    // after either a drop or a cancel.
                    DragDrop.DoDragDrop(border, data, DragDropEffects.Move);
                }
                catch (Exception ex)
                {
                    MetaUiLog.Warning(ex, "[VS_UI][METAMORPHOSIS_DRAG_START_FAIL] Index={Index}", index);
                }
                finally
                {
                    SetMetamorphosisRemoveZoneVisible(false);
                }
            };

            return border;
        }

        /// <summary>
        /// Applies an edit to the story's ordered primary videos, keeps the selection in range and
        /// rebuilds the video timeline.
        /// </summary>
        private void PickVideoInto(Action<VideoStoryCardData> apply, string? logAction = null)
        {
            try
            {
                var story = Story;
                if (story == null) return;

                // apply edits the live story. If it throws, the error is logged and the timeline
                // is not rebuilt.
                apply(story);

                var count = story.GetOrderedPrimaryVideoPaths(false).Count;
                // Same clamp as the image row: the selection ends at count-1, or -1 when the list
                // is empty.
                if (_selectedRevealVideoIndex >= count) _selectedRevealVideoIndex = count - 1;
                if (count <= 0) _selectedRevealVideoIndex = -1;

                RefreshRevealSourceUi();
                RevealVideoUiLog.Information(
                    "[VS_UI][REVEAL_VIDEO_SEQUENCE_CHANGE] Action={Action} OrderedCount={OrderedCount} Selected={Selected}",
                    logAction ?? "SetVideoNode",
                    count,
                    _selectedRevealVideoIndex);
            }
            catch (Exception ex)
            {
                RevealVideoUiLog.Error(ex, "[VS_UI][REVEAL_VIDEO_SEQUENCE_CHANGE_FAIL] Fix=Check ordered video bindings and file paths.");
            }
        }

        private void RefreshRevealSourceUi()
        {
            try
            {
                // A rebuild failure is logged, not thrown, so the caller still treats the edit as
                // applied.
                RebuildRevealVideoTimelineUi();
            }
            catch (Exception ex)
            {
                RevealVideoUiLog.Warning(ex, "[VS_UI][REVEAL_VIDEO_REFRESH_FAIL] Fix=Check reveal video elements exist in XAML.");
            }
        }
    }
}
