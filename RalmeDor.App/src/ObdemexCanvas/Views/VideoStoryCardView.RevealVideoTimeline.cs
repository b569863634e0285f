/*
 * Builds and drives a horizontal timeline of the story's ordered primary videos, and turns mouse
 * and drag input on it into selection, reordering and insertion. RebuildRevealVideoTimelineUi
 * reads the ordered paths, clamps the selected index and updates the summary texts. It then
 * refills the host panel with alternating insert rails and video cards, ending with one last rail
 * and an Add tile, and refreshes the inspector from the same list. Rails, cards and the Add tile
 * each carry a string Tag ("insert:N", "video:N" or "append") and share the same slot drag
 * handlers. Card mouse handlers record _selectedRevealVideoIndex, _revealVideoDragSourceIndex and
 * _revealVideoDragStartPoint, then start a drag that carries the source index. A drop on the
 * timeline background appends the dropped files to the story.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Reveal VIDEO STORY editor: compact horizontal timeline for multiple primary videos.
    /// </summary>
    public partial class VideoStoryCardView
    {
        // ============================================================
        // Reveal video timeline
        // ============================================================

        /// <summary>
        /// Rebuilds the horizontal video timeline from the story's ordered primary videos.
        /// Uses the XAML stack panel: one story card per video, slim insert rails between cards,
        /// and an Add tile at the end.
        /// </summary>
        void RebuildRevealVideoTimelineUi()
        {
            // Returns before changing anything when the host panel is absent, so the summary texts
            // and the inspector also keep their previous state.
            if (RevealVideoTimelineHost == null)
                return;

            // Every rebuild discards all rails, cards and their handlers and creates them again,
            // so no element built here outlives the next rebuild.
            RevealVideoTimelineHost.Children.Clear();

            // skipEmpty: false keeps blank entries, so each list index matches a story slot and a
            // card index. A null Story or a null result gives an empty list.
            var ordered = Story?
                .GetOrderedPrimaryVideoPaths(skipEmpty: false)?
                .ToList() ?? new List<string>();

            // Clamps a selection that points past the end, for example after a removal: with 3
            // videos and index 5 the selection becomes 2. The next check forces -1 when the list
            // is empty.
            if (_selectedRevealVideoIndex >= ordered.Count)
                _selectedRevealVideoIndex = ordered.Count - 1;
            if (ordered.Count == 0)
                _selectedRevealVideoIndex = -1;

            // The empty drop zone shows only when there are no videos and collapses as soon as
            // there is one.
            if (RevealVideoEmptyDropZone != null)
                RevealVideoEmptyDropZone.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (RevealVideoCountText != null)
            {
                // Adds up the per-path durations, passing null paths as an empty string. The " •
                // duration" suffix is added only when the total is above 0.01 s, so unknown
                // durations add nothing. For example, 65 s and 30 s give "2 videos selected • "
                // plus FormatDuration(95).
                double totalSeconds = ordered.Sum(path => GetRevealVideoDurationSeconds(path ?? string.Empty));
                string durationText = totalSeconds > 0.01 ? " • " + FormatDuration(totalSeconds) : string.Empty;
                RevealVideoCountText.Text = ordered.Count switch
                {
                    0 => "No videos yet",
                    1 => "1 video selected" + durationText,
                    _ => $"{ordered.Count} videos selected" + durationText
                };
            }

            // Clear all is enabled only when at least one video exists.
            if (BtnRevealVideoClearAll != null)
                BtnRevealVideoClearAll.IsEnabled = ordered.Count > 0;

            if (RevealVideoSelectedText != null)
            {
                // Shows the selection as a 1-based number. Index 0 with the path C:\v\a.mp4 reads
                // "Selected: #1 — a.mp4".
                RevealVideoSelectedText.Text = _selectedRevealVideoIndex >= 0 && _selectedRevealVideoIndex < ordered.Count
                    ? $"Selected: #{_selectedRevealVideoIndex + 1} — {System.IO.Path.GetFileName(ordered[_selectedRevealVideoIndex])}"
                    : "No video selected";
            }

            // Rail i is placed before card i, so rail i means "insert before video i". For 2
            // videos the children are rail0, card0, rail1, card1, rail2 and the Add tile.
            for (int i = 0; i < ordered.Count; i++)
            {
                RevealVideoTimelineHost.Children.Add(BuildRevealVideoInsertRail(i));
                RevealVideoTimelineHost.Children.Add(BuildRevealVideoCard(i, ordered[i], ordered.Count));
            }

            // The trailing rail has index Count, which means insert after the last video, and the
            // Add tile follows it.
            RevealVideoTimelineHost.Children.Add(BuildRevealVideoInsertRail(ordered.Count));
            RevealVideoTimelineHost.Children.Add(BuildRevealVideoAddCard());
            // Passes the same list so the inspector always describes the same paths the cards
            // show.
            RefreshRevealVideoInspector(ordered);
        }

        /// <summary>
        /// Builds the thin drop target between cards. Its "insert:N" tag carries the insertion
        /// position for the drop handlers.
        /// </summary>
        UIElement BuildRevealVideoInsertRail(int insertIndex)
        {
            var rail = new Border
            {
                Width = 18,
                Height = 154,
                Margin = new Thickness(0, 4, 0, 4),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(110, 0x40, 0x6A, 0x8C)),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Tag = $"insert:{insertIndex}",
                AllowDrop = true,
                ToolTip = "Drop here to insert videos at this position."
            };

            // Keep visual affordance only; the drop receiver is the parent Border, whose Background is Transparent.
            rail.Child = new TextBlock
            {
                Text = "┃",
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#426C8A")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 18,
                Opacity = 0.6
            };

            // Wires the same four slot handlers used by cards and the Add tile, so highlight and
            // drop-effect logic is shared by all slot kinds.
            rail.DragEnter += OnRevealVideoSlotDragEnter;
            rail.DragLeave += OnRevealVideoSlotDragLeave;
            rail.DragOver += OnRevealVideoSlotDragOver;
            rail.Drop += OnRevealVideoSlotDrop;
            return rail;
        }

        /// <summary>
        /// Builds one video card from its index, path and the list length. totalCount is needed for
        /// the first, last and middle badge styling and for the role label.
        /// </summary>
        UIElement BuildRevealVideoCard(int index, string path, int totalCount)
        {
            // Reads the field directly, so the card must be built after the caller has clamped the
            // selection, as RebuildRevealVideoTimelineUi does.
            bool selected = index == _selectedRevealVideoIndex;
            // A card counts as missing only when a non-blank path does not exist on disk. A blank
            // path is not flagged missing but is shown as "Missing video".
            bool missing = !string.IsNullOrWhiteSpace(path) && !System.IO.File.Exists(path);
            string fileName = string.IsNullOrWhiteSpace(path) ? "Missing video" : System.IO.Path.GetFileName(path);
            string roleText = GetRevealVideoRoleLabel(index, totalCount);
            double durationSeconds = GetRevealVideoDurationSeconds(path);

            // Selected margins (0 top, 8 bottom) and normal ones (7, 1) both add up to 8 px. The
            // selected card therefore lifts 7 px without changing the row height.
            var card = new Border
            {
                Width = 158,
                MinHeight = 184,
                Margin = selected ? new Thickness(5, 0, 5, 8) : new Thickness(5, 7, 5, 1),
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(14),
                BorderThickness = selected ? new Thickness(2) : new Thickness(1.25),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#183754" : "#142133")),
                BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#6EF1D3" : "#284B6A")),
                Tag = $"video:{index}",
                AllowDrop = true,
                ToolTip = "Click to inspect. Drag to reorder. Drop another video here to replace it."
            };

            var stack = new StackPanel();

            var topGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Colours mark the first, last and middle positions. With a single video, index 0 is
            // also the last, and the first-position colour wins because index == 0 is tested
            // first.
            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(6, 2, 6, 2),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(index == 0 ? "#183652" : (index == totalCount - 1 ? "#2F2A21" : "#172A3D"))),
                BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(index == 0 ? "#4BD7FF" : (index == totalCount - 1 ? "#FFB36B" : "#3F6A8C"))),
                BorderThickness = new Thickness(1)
            };
            // The badge text is the 1-based number followed by the role label, for example "#1"
            // plus whatever GetRevealVideoRoleLabel returns for index 0.
            badge.Child = new TextBlock
            {
                Text = $"#{index + 1}{roleText}",
                Foreground = TryFindResource("Story.PrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold
            };
            topGrid.Children.Add(badge);

            // Unlike the card's string tag, the remove button stores the raw int index for its
            // click handler.
            var removeButton = new Button
            {
                Content = "✕",
                Tag = index,
                Width = 24,
                Height = 24,
                MinWidth = 24,
                Padding = new Thickness(0),
                ToolTip = "Remove video",
                Style = TryFindResource("Obdemex.IconButton") as Style
            };
            removeButton.Click += OnRevealVideoRemoveCardClick;
            // The badge takes the star column and the button sits in the auto column, so the
            // button stays at the right edge at its 24 px size.
            Grid.SetColumn(removeButton, 1);
            topGrid.Children.Add(removeButton);
            stack.Children.Add(topGrid);

            var thumbBorder = new Border
            {
                Height = 92,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#09131F")),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 75, 215, 255)),
                BorderThickness = new Thickness(1)
            };

            var thumbGrid = new Grid();
            // When no thumbnail is available a placeholder text is shown instead, reading MISSING
            // for a missing file and VIDEO otherwise.
            var thumb = CreateRevealVideoThumb(path);
            if (thumb != null)
            {
                thumbGrid.Children.Add(new System.Windows.Controls.Image
                {
                    Source = thumb,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    SnapsToDevicePixels = true
                });
            }
            else
            {
                thumbGrid.Children.Add(new TextBlock
                {
                    Text = missing ? "MISSING" : "VIDEO",
                    Foreground = TryFindResource("Story.SecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }

            // This duration pill is added after the image or placeholder, so it draws on top of it
            // at the bottom-right corner. It shows "--:--" when the duration is 0.01 s or less.
            thumbGrid.Children.Add(new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(8),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CC08111C")),
                Child = new TextBlock
                {
                    Text = durationSeconds > 0.01 ? FormatDuration(durationSeconds) : "--:--",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold
                }
            });

            thumbBorder.Child = thumbGrid;
            stack.Children.Add(thumbBorder);

            // The name is trimmed with an ellipsis to the card width, and the tooltip carries the
            // full path.
            stack.Children.Add(new TextBlock
            {
                Text = fileName,
                Foreground = TryFindResource("Story.SecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray,
                Margin = new Thickness(0, 7, 0, 0),
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = path
            });

            // Only the first card gets the "Raw-source eligible" note.
            if (index == 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Raw-source eligible",
                    Foreground = TryFindResource("Story.PrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Cyan,
                    Margin = new Thickness(0, 4, 0, 0),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold
                });
            }

            if (missing)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "MISSING",
                    Foreground = TryFindResource("Story.WarningBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Orange,
                    Margin = new Thickness(0, 4, 0, 0),
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold
                });
            }

            card.Child = stack;
            // Selection and drag start come from these mouse handlers, while the four drag
            // handlers make the card itself a drop slot for replacing its video.
            card.MouseLeftButtonDown += OnRevealVideoCardMouseLeftButtonDown;
            card.MouseMove += OnRevealVideoCardMouseMove;
            card.DragEnter += OnRevealVideoSlotDragEnter;
            card.DragLeave += OnRevealVideoSlotDragLeave;
            card.DragOver += OnRevealVideoSlotDragOver;
            card.Drop += OnRevealVideoSlotDrop;
            // Each card gets its own menu, built with its index baked into every item.
            card.ContextMenu = BuildRevealVideoContextMenu(index);
            return card;
        }

        /// <summary>
        /// Builds the trailing Add tile with the "append" tag. It reacts to a left-button release
        /// and is also a drop slot through the shared handlers.
        /// </summary>
        UIElement BuildRevealVideoAddCard()
        {
            var add = new Border
            {
                Width = 150,
                MinHeight = 184,
                Margin = new Thickness(5, 7, 5, 1),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1.5),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#102236")),
                BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3F6A8C")),
                Tag = "append",
                AllowDrop = true,
                ToolTip = "Browse or drop more videos."
            };

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = "+",
                Foreground = TryFindResource("Story.PrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Add videos",
                Foreground = TryFindResource("Story.PrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });
            stack.Children.Add(new TextBlock
            {
                Text = "drop or browse",
                Foreground = TryFindResource("Story.SecondaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.LightGray,
                FontSize = 10.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            });

            add.Child = stack;
            add.MouseLeftButtonUp += OnRevealVideoAddClick;
            add.DragEnter += OnRevealVideoSlotDragEnter;
            add.DragLeave += OnRevealVideoSlotDragLeave;
            add.DragOver += OnRevealVideoSlotDragOver;
            add.Drop += OnRevealVideoSlotDrop;
            return add;
        }

        /// <summary>
        /// Groups the actions as edit, move and locate. Every item is tagged with the card index,
        /// so each handler can tell which video it acts on.
        /// </summary>
        System.Windows.Controls.ContextMenu BuildRevealVideoContextMenu(int index)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            menu.Items.Add(BuildRevealVideoMenuItem("Replace…", index, OnRevealVideoContextReplaceClick));
            menu.Items.Add(BuildRevealVideoMenuItem("Remove", index, OnRevealVideoContextRemoveClick));
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(BuildRevealVideoMenuItem("Move to start", index, OnRevealVideoContextMoveToStartClick));
            menu.Items.Add(BuildRevealVideoMenuItem("Move to end", index, OnRevealVideoContextMoveToEndClick));
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(BuildRevealVideoMenuItem("Reveal in Explorer", index, OnRevealVideoContextRevealInExplorerClick));
            return menu;
        }

        /// <summary>
        /// Storing the index in Tag lets one handler serve the items of every card.
        /// </summary>
        System.Windows.Controls.MenuItem BuildRevealVideoMenuItem(string header, int index, RoutedEventHandler click)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header, Tag = index };
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Shows the inspector only for a valid selection. Without one it collapses the inspector
        /// and returns, leaving its old texts in place while it is hidden.
        /// </summary>
        void RefreshRevealVideoInspector(IReadOnlyList<string> ordered)
        {
            bool hasSelection = _selectedRevealVideoIndex >= 0 && _selectedRevealVideoIndex < ordered.Count;
            if (RevealVideoInspector != null)
                RevealVideoInspector.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;

            if (!hasSelection)
                return;

            // Safe indexing here rests on the hasSelection range check above.
            string path = ordered[_selectedRevealVideoIndex];
            double durationSeconds = GetRevealVideoDurationSeconds(path);
            if (RevealVideoInspectorTitle != null)
                RevealVideoInspectorTitle.Text = System.IO.Path.GetFileName(path);
            if (RevealVideoInspectorPath != null)
                RevealVideoInspectorPath.Text = path;
            if (RevealVideoInspectorRole != null)
                RevealVideoInspectorRole.Text = $"Role: #{_selectedRevealVideoIndex + 1}{GetRevealVideoRoleLabel(_selectedRevealVideoIndex, ordered.Count)}";
            if (RevealVideoInspectorDuration != null)
                RevealVideoInspectorDuration.Text = durationSeconds > 0.01 ? "Duration: " + FormatDuration(durationSeconds) : "Duration: probing…";
        }

        /// <summary>
        /// Records a press on a card. Elements whose tag does not parse with the "video:" prefix
        /// are ignored.
        /// </summary>
        void OnRevealVideoCardMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || !TryGetRevealVideoIndex(element.Tag, "video:", out int index))
                return;

            _selectedRevealVideoIndex = index;
            _revealVideoDragSourceIndex = index;
            // The point is taken relative to this view, and the move handler measures in the same
            // space, so the distance check compares like with like.
            _revealVideoDragStartPoint = e.GetPosition(this);
            // The rebuild replaces every card, including the sender, to show the new selection
            // highlight.
            RebuildRevealVideoTimelineUi();
        }

        void OnRevealVideoCardMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // A drag starts only while the left button is held and a source index has been
                // recorded by a press.
                if (e.LeftButton != MouseButtonState.Pressed || _revealVideoDragSourceIndex < 0)
                    return;

                Point p = e.GetPosition(this);
                double dx = Math.Abs(p.X - _revealVideoDragStartPoint.X);
                double dy = Math.Abs(p.Y - _revealVideoDragStartPoint.Y);
                // The press stays a click until the movement exceeds the system minimum drag
                // distance on either axis. For example, with both minimums at 4, moving 3 right
                // and 2 down does nothing, while moving 5 right starts a drag.
                if (dx < SystemParameters.MinimumHorizontalDragDistance &&
                    dy < SystemParameters.MinimumVerticalDragDistance)
                    return;

                if (sender is not Border sourceBorder)
                    return;

                // The payload is the source index as a string under the custom data format. This
                // lets drop handlers tell an internal reorder apart from files dropped from
                // outside.
                var data = new DataObject();
                data.SetData(RevealVideoIndexDataFormat, _revealVideoDragSourceIndex.ToString());
                SetRevealVideoRemoveZoneVisible(true);
                // DoDragDrop blocks until the drag ends. The remove zone is then hidden and the
                // source index reset, so further mouse moves cannot start a second drag.
                DragDrop.DoDragDrop(sourceBorder, data, DragDropEffects.Move);
                SetRevealVideoRemoveZoneVisible(false);
                _revealVideoDragSourceIndex = -1;
            }
            catch (Exception ex)
            {
                // Failure resets the same state as a finished drag, so the remove zone never stays
                // visible after an error.
                SetRevealVideoRemoveZoneVisible(false);
                _revealVideoDragSourceIndex = -1;
                RevealVideoUiLog.Warning(ex, "[VS_UI][REVEAL_VIDEO_CARD_DRAG_FAIL] Fix=Check video timeline drag wiring.");
            }
        }

        /// <summary>
        /// On the whole timeline, the remove zone appears only for internal card drags. The drop
        /// effect is refused when there is no usable payload.
        /// </summary>
        void OnRevealVideoTimelineDragEnter(object sender, DragEventArgs e)
        {
            bool allowed = HasRevealVideoDropPayload(e);
            SetRevealVideoRemoveZoneVisible(IsRevealVideoInternalDrag(e));
            e.Effects = allowed ? ResolveRevealVideoDropEffect(e) : DragDropEffects.None;
            e.Handled = true;
        }

        void OnRevealVideoTimelineDragLeave(object sender, DragEventArgs e)
        {
            // The remove zone is not hidden on leave; it hides on drag end or drop.
            e.Handled = true;
        }

        /// <summary>
        /// Effects are recomputed on every drag-over, because the allowed effect can change as
        /// modifier keys or the payload checks change.
        /// </summary>
        void OnRevealVideoTimelineDragOver(object sender, DragEventArgs e)
        {
            bool allowed = HasRevealVideoDropPayload(e);
            e.Effects = allowed ? ResolveRevealVideoDropEffect(e) : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Handles drops that land on the timeline background rather than on a slot, and appends
        /// the dropped paths to the end of the story.
        /// </summary>
        void OnRevealVideoTimelineDrop(object sender, DragEventArgs e)
        {
            try
            {
                // The remove zone is hidden before any other step, so it disappears even when this
                // handler returns early.
                SetRevealVideoRemoveZoneVisible(false);

                // A drop that started on a rail, card or Add tile is left to that slot's own
                // handler and only marked handled here, so it is not applied twice.
                if (IsRevealVideoDropOnChildSlot(e.OriginalSource as DependencyObject))
                {
                    e.Handled = true;
                    return;
                }

                var paths = TryExtractDroppedVideoPaths(e);
                if (paths.Count > 0)
                {
                    // The edit goes through PickVideoInto with a label that includes the path
                    // count, for example "TimelineAppendVideoDrop:2" for two files.
                    PickVideoInto(story =>
                    {
                        story.SetOrderedPrimaryVideoPaths(AppendOrderedVideoNodes(story, paths));
                    }, $"TimelineAppendVideoDrop:{paths.Count}");
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                // Errors are logged and the event is still marked handled, so the failure does not
                // bubble further.
                RevealVideoUiLog.Error(ex, "[VS_UI][REVEAL_VIDEO_TIMELINE_DROP_FAIL] Fix=Check timeline drop payload.");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Highlights the slot under the cursor according to whether the drag carries a usable
        /// payload.
        /// </summary>
        void OnRevealVideoSlotDragEnter(object sender, DragEventArgs e)
        {
            UpdateRevealVideoSlotDragState(sender as Border, HasRevealVideoDropPayload(e), active: true);
        }

        /// <summary>
        /// Leaving a slot always clears its highlight, whatever the payload.
        /// </summary>
        void OnRevealVideoSlotDragLeave(object sender, DragEventArgs e)
        {
            UpdateRevealVideoSlotDragState(sender as Border, false, active: false);
        }

        /// <summary>
        /// Sets the per-slot drop effect and refreshes the highlight on every move.
        /// </summary>
        void OnRevealVideoSlotDragOver(object sender, DragEventArgs e)
        {
            try
            {
                bool allowed = HasRevealVideoDropPayload(e);
                e.Effects = allowed ? ResolveRevealVideoDropEffect(e) : DragDropEffects.None;
                e.Handled = true;
                UpdateRevealVideoSlotDragState(sender as Border, allowed, active: true);
            }
            catch
            {
                // Any exception while evaluating the payload refuses the drop instead of letting
                // the drag fail.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }
    }
}
