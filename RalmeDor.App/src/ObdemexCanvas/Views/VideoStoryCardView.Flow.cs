/*
 * Backs a WPF video story card with helpers and handlers for its preview, its story lines and its
 * hover help. Reveal video paths are matched to story clips by normalized full path to find a
 * clip's target duration and a thumbnail, and thumbnails are kept in `_revealVideoThumbCache`.
 * Story lines can be added through the command stack, filled with six defaults, replaced from a
 * dropped text file, or edited in a modal dialog or an inline overlay that works on `EditorLines`.
 * Call `EnsureDefaultStoryLines` before touching `StoryLines`, and after each successful change
 * call `AcknowledgeWizardUiInteraction("story")` and then `RefreshCreatorFlow`. Hover help pulses
 * a help button at once, or after an 850 ms timer when a panel names the button by string.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalmeDor.App.Commands.VideoStory;
using RalmeDor.App.ObdemexCanvas.Views.Components.Guidance;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView
    {
        // ════════════════════════════════════════════════════════════════
        // REVEAL VIDEO HELPERS
        // ════════════════════════════════════════════════════════════════

        private string GetRevealVideoRoleLabel(int index, int totalCount)
        {
            // Roles are chosen by position, and every label starts with a space. For example, a
            // count of 2 gives Hook and Payoff, because index 1 only becomes Build when there are
            // 3 or more videos. A count of 4 gives Hook, Build, Sequence and Payoff. An index past
            // the end, such as 7 of 4, falls through to Sequence.
            if (totalCount <= 1)
            {
                return " Hook";
            }

            if (index == 0)
            {
                return " Hook";
            }

            if (index == 1 && totalCount >= 3)
            {
                return " Build";
            }

            if (index == totalCount - 1)
            {
                return " Payoff";
            }

            return " Sequence";
        }

        private double GetRevealVideoDurationSeconds(string path)
        {
            try
            {
                // Returns 0 when the path is blank, when there are no clips, when no clip matches,
                // or when anything throws. When several clips share a path, the first match
                // supplies the duration.
                if (string.IsNullOrWhiteSpace(path) || Story?.Clips == null)
                {
                    return 0d;
                }

                // The requested path is normalized once. Each clip's `VideoPath` is normalized
                // again on every comparison, so relative and absolute forms of one file compare
                // equal regardless of letter case.
                var normalized = NormalizeLoosePath(path);
                return Story.Clips
                    .FirstOrDefault(x => x != null
                        && !string.IsNullOrWhiteSpace(x.VideoPath)
                        && string.Equals(NormalizeLoosePath(x.VideoPath), normalized, StringComparison.OrdinalIgnoreCase))
                    ?.TargetDurationSeconds ?? 0d;
            }
            catch
            {
                return 0d;
            }
        }

        private ImageSource? CreateRevealVideoThumb(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || Story?.Clips == null)
                {
                    return null;
                }

                var normalized = NormalizeLoosePath(path);
                var thumbPath = Story.Clips
                    .FirstOrDefault(x => x != null
                        && !string.IsNullOrWhiteSpace(x.VideoPath)
                        && string.Equals(NormalizeLoosePath(x.VideoPath), normalized, StringComparison.OrdinalIgnoreCase))
                    ?.ThumbnailPath;

                // A missing or deleted thumbnail file returns null without a cache entry, so a
                // later call tries again once the file exists.
                if (string.IsNullOrWhiteSpace(thumbPath) || !File.Exists(thumbPath))
                {
                    return null;
                }

                // The cache is keyed by thumbnail path rather than video path, so clips that share
                // a thumbnail share one bitmap. A cached bitmap is returned even if the file has
                // since changed on disk.
                var cacheKey = thumbPath;
                if (_revealVideoThumbCache.TryGetValue(cacheKey, out var cached))
                {
                    return cached;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // `OnLoad` reads the whole file during `EndInit`, so no file handle stays open.
                // `IgnoreImageCache` forces a fresh decode instead of reusing WPF's URI-keyed
                // image cache.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Decoding at 320 px width keeps memory small, and WPF scales the height to keep
                // the aspect ratio.
                bitmap.DecodePixelWidth = 320;
                bitmap.UriSource = new Uri(thumbPath, UriKind.Absolute);
                bitmap.EndInit();
                // Freezing makes the bitmap immutable, so it can be cached and shared between
                // elements and threads.
                bitmap.Freeze();

                _revealVideoThumbCache[cacheKey] = bitmap;
                return bitmap;
            }
            catch
            {
                // A bad URI, an unreadable file or a decode error all give null, so the caller
                // shows no thumbnail rather than failing.
                return null;
            }
        }

        private static string FormatDuration(double seconds)
        {
            // Values at or below 0.01 seconds, NaN and infinity show a placeholder. Otherwise 75.4
            // gives "01:15" and 3725 gives "01:02:05".
            if (seconds <= 0.01 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return "--:--";
            }

            var span = TimeSpan.FromSeconds(seconds);
            if (span.TotalHours >= 1d)
            {
                // Hours come from `TotalHours`, so 26 hours prints as "26:…" instead of wrapping
                // at a day.
                return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
            }

            return $"{span.Minutes:00}:{span.Seconds:00}";
        }

        private static string NormalizeLoosePath(string path)
        {
            try
            {
                // `GetFullPath` resolves relative paths against the process's current directory.
                // Null or invalid paths throw, which falls back to the trimmed input, or to an
                // empty string for null.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path?.Trim() ?? string.Empty;
            }
        }

        // ════════════════════════════════════════════════════════════════
        // SCENE DIRECTOR LOADING
        // ════════════════════════════════════════════════════════════════

        private bool IsSceneDirectorOpenBusy { get; set; }

        /// <summary>
        /// This is always `Collapsed`, so loading is signalled only through status text and a
        /// toast, never through an overlay.
        /// </summary>
        public Visibility SceneDirectorLoadingVisibility => Visibility.Collapsed;

        private async Task ShowSceneDirectorLoadingAsync(string title = "", string details = "")
        {
            try
            {
                // The busy flag is set first and is only cleared by `HideSceneDirectorLoading`, so
                // callers must pair the two calls.
                IsSceneDirectorOpenBusy = true;
                UiFeedback.SetStatus("Scene Director wird geladen…");
                UiFeedback.Toast("Scene Director wird geladen…");
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(3));
                // Yielding at Render priority lets the status text and toast paint before the
                // caller continues with its work on the UI thread.
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            catch
            {
                // If status feedback fails, the method still yields, so the awaiting caller is
                // resumed asynchronously either way.
                await Task.Yield();
            }
        }

        private void HideSceneDirectorLoading()
        {
            try
            {
                IsSceneDirectorOpenBusy = false;
                UiFeedback.SetStatus("Scene Director bereit.");
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(2));
            }
            catch { }
        }

        // ════════════════════════════════════════════════════════════════
        // PREVIEW WORKSPACE PARTS
        // ════════════════════════════════════════════════════════════════

        private VideoStoryPreviewWorkspace Workspace =>
            PreviewWorkspace ?? throw new InvalidOperationException("Preview workspace is not initialized.");

        /// <summary>
        /// Every part accessor below goes through `Workspace` on each read, nothing is cached, and
        /// each throws `InvalidOperationException` while `PreviewWorkspace` is null.
        /// </summary>
        private Border PreviewBorder => Workspace.PreviewBorderPart;

        private ToggleButton IssuesToggle => Workspace.IssuesTogglePart;

        private Image PreviewGlowOverlay => Workspace.PreviewGlowOverlayPart;

        private MediaElement PreviewMediaElement => Workspace.PreviewMediaElementPart;

        private Border IssuesPanel => Workspace.IssuesPanelPart;

        private ToggleButton MuteToggle => Workspace.MuteTogglePart;

        private TextBlock PreviewStatusText => Workspace.PreviewStatusTextPart;

        private Slider NlrsScrubSlider => Workspace.NlrsScrubSliderPart;

        private VideoStoryGmadPanel InlineGmadPanel => Workspace.InlineGmadPanelPart;

        private VideoStorySystemStatusPanel InlineSystemStatusPanel => Workspace.InlineSystemStatusPanelPart;

        private VideoStoryExecutionSummaryPanel InlineExecutionSummaryPanel => Workspace.InlineExecutionSummaryPanelPart;

        private TranscriptReadinessPanel InlineTranscriptReadinessPanel => Workspace.InlineTranscriptReadinessPanelPart;

        private RepairActionList InlineRepairActionList => Workspace.InlineRepairActionListPart;

        /// <summary>
        /// These internal relay methods pass sender and args unchanged to this view's private
        /// handlers, so other types can raise them without the handlers being exposed.
        /// </summary>
        internal void RelayPreviewDragOver(object sender, DragEventArgs e) => OnDragOver(sender, e);

        internal void RelayPreviewDrop(object sender, DragEventArgs e) => OnDrop(sender, e);

        internal void RelayHelpAwarePanelMouseEnter(object sender, MouseEventArgs e) => OnHelpAwarePanelMouseEnter(sender, e);

        internal void RelayHelpAwarePanelMouseLeave(object sender, MouseEventArgs e) => OnHelpAwarePanelMouseLeave(sender, e);

        internal void RelayToggleIssues(object sender, RoutedEventArgs e) => OnToggleIssues(sender, e);

        internal void RelayPrevClip(object sender, RoutedEventArgs e) => OnPrevClip(sender, e);

        internal void RelayNextClip(object sender, RoutedEventArgs e) => OnNextClip(sender, e);

        internal void RelayPlay(object sender, RoutedEventArgs e) => OnPlay(sender, e);

        internal void RelayPause(object sender, RoutedEventArgs e) => OnPause(sender, e);

        internal void RelayStop(object sender, RoutedEventArgs e) => OnStop(sender, e);

        internal void RelayRestart(object sender, RoutedEventArgs e) => OnRestart(sender, e);

        internal void RelayMuteChecked(object sender, RoutedEventArgs e) => OnMuteChecked(sender, e);

        internal void RelayMuteUnchecked(object sender, RoutedEventArgs e) => OnMuteUnchecked(sender, e);

        internal void RelayNlrsScrubValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => OnNlrsScrubValueChanged(sender, e);

        internal void RelayPreviewRepairActionRequested(string actionKey) => OnPreviewRepairActionRequested(actionKey);

        internal void RelayRecoveryRepairActionRequested(string actionKey) => OnRecoveryRepairActionRequested(actionKey);

        // ════════════════════════════════════════════════════════════════
        // STORY LINES
        // ════════════════════════════════════════════════════════════════

        private void OnAddStoryLine(object sender, RoutedEventArgs e)
        {
            try
            {
                // `Card` is read once, so the null check and the later uses of `card.Id` see the
                // same instance.
                var card = Card;
                var story = card?.VideoStory;
                if (card is null || story is null)
                {
                    return;
                }

                story.StoryLines ??= new ObservableCollection<VideoStoryLineData>();

                // The new line's `OrderIndex` equals the current count. With six lines it gets 6,
                // the next slot at the end.
                var newIndex = story.StoryLines.Count;
                var line = new VideoStoryLineData
                {
                    Role = VideoStoryLineRole.Point,
                    OrderIndex = newIndex,
                    Text = string.Empty
                };

                // The line is added by executing a command on the shared command stack rather than
                // by calling `StoryLines.Add` directly. Unlike the drop and editor paths, this
                // method does not call `RefreshCreatorFlow`.
                var command = new VideoStoryAddLineCommand(story, line, -1, card.Id, "VideoStoryCardView.AddLine");
                CommandStackProvider.Get().ExecuteCommand(command);

                Log.Information("[VS_ADD_LINE] Card={CardId} NewIndex={Index}", card.Id, newIndex);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_ADD_LINE_FAIL]");
            }
        }

        /// <summary>
        /// A non-empty collection is never touched. A null or empty one becomes exactly six lines:
        /// a Hook at index 0 and Points at indexes 1 to 5.
        /// </summary>
        private void EnsureDefaultStoryLines(VideoStoryCardData story)
        {
            if (story is null)
            {
                return;
            }

            if (story.StoryLines == null)
            {
                story.StoryLines = new ObservableCollection<VideoStoryLineData>();
            }

            if (story.StoryLines.Count > 0)
            {
                return;
            }

            story.StoryLines.Add(new VideoStoryLineData
            {
                Role = VideoStoryLineRole.Hook,
                OrderIndex = 0,
                Text = string.Empty
            });

            for (var i = 1; i <= 5; i++)
            {
                story.StoryLines.Add(new VideoStoryLineData
                {
                    Role = VideoStoryLineRole.Point,
                    OrderIndex = i,
                    Text = string.Empty
                });
            }
        }

        /// <summary>
        /// Copy is offered only when at least one dropped file ends in `.txt`. The event is always
        /// marked handled, so parent handlers cannot change the effect.
        /// </summary>
        private void OnStoryDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null)
                {
                    if (files.Any(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
                    {
                        e.Effects = DragDropEffects.Copy;
                    }
                }
            }
            e.Handled = true;
        }

        private void OnStoryDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }

                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first `.txt` file is used, and the other dropped files are ignored.
                var path = files?.FirstOrDefault(f => f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                if (path == null || !File.Exists(path))
                {
                    return;
                }

                var story = Story;
                if (story is null)
                {
                    return;
                }

                // The lines are cleared below anyway, so this call only guarantees that
                // `StoryLines` is not null.
                EnsureDefaultStoryLines(story);

                var raw = File.ReadAllLines(path);
                // Lines are trimmed and blank lines are dropped, so for example a file of "Intro",
                // "", "  Step  " yields "Intro" and "Step".
                var lines = raw
                    .Select(l => (l ?? string.Empty).Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToArray();

                if (lines.Length == 0)
                {
                    // An empty or all-blank file still produces a Hook line with empty text
                    // instead of no lines.
                    lines = new[] { string.Empty };
                }

                // The existing lines are replaced wholesale and directly, without going through
                // the command stack.
                story.StoryLines.Clear();
                story.StoryLines.Add(new VideoStoryLineData
                {
                    Role = VideoStoryLineRole.Hook,
                    OrderIndex = 0,
                    Text = lines[0]
                });

                for (var i = 1; i < lines.Length; i++)
                {
                    story.StoryLines.Add(new VideoStoryLineData
                    {
                        Role = VideoStoryLineRole.Point,
                        OrderIndex = i,
                        Text = lines[i]
                    });
                }

                // The story is padded to at least six lines. Three text lines give a Hook, two
                // Points and three empty Points at indexes 3 to 5, while ten text lines stay ten.
                while (story.StoryLines.Count < 6)
                {
                    story.StoryLines.Add(new VideoStoryLineData
                    {
                        Role = VideoStoryLineRole.Point,
                        OrderIndex = story.StoryLines.Count,
                        Text = string.Empty
                    });
                }

                AcknowledgeWizardUiInteraction("story");
                RefreshCreatorFlow();
                Log.Information("[VS_UI][SCRIPT_DROP_OK] Card={CardId} File={File} Lines={Count}", Card?.Id, path, story.StoryLines.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][SCRIPT_DROP_FAIL]");
            }
        }

        // ════════════════════════════════════════════════════════════════
        // INLINE STORY EDITOR
        // ════════════════════════════════════════════════════════════════

        private void ShowStoryEditor(bool show)
        {
            try
            {
                // While the overlay is open, the display behind it is dimmed to 35% and stops
                // taking hits, so it cannot be clicked through the overlay. Errors, such as parts
                // that are not loaded yet, are swallowed.
                _storyEditorOpen = show;
                StoryEditorOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                StoryDisplayContainer.Opacity = show ? 0.35 : 1.0;
                StoryDisplayContainer.IsHitTestVisible = !show;
            }
            catch { }
        }

        private void OnOpenStoryEditor(object sender, MouseButtonEventArgs e)
        {
            // The mouse event is marked handled before the dialog opens, so the click does not
            // bubble to parent elements.
            e.Handled = true;
            OpenStoryEditorDialog();
        }

        /// <summary>
        /// StoryGuidePopup action bridge.
        /// Opens the already-existing Story Editor after the popup closed.
        /// This does not use the inline overlay and does not change persistence.
        /// </summary>
        private void OpenStoryEditorFromGuide()
        {
            try
            {
                // `BeginInvoke` returns at once, and the dialog opens later at Background priority
                // after higher-priority dispatcher work. Failures inside the dialog are caught and
                // logged by `OpenStoryEditorDialog`, not here.
                this.Dispatcher.BeginInvoke(new System.Action(this.OpenStoryEditorDialog), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][STORY_EDITOR_GUIDE_OPEN_FAIL] Card={CardId}", Card?.Id);
            }
        }

        private void OpenStoryEditorDialog()
        {
            try
            {
                var story = Story;
                if (story is null)
                {
                    Log.Warning("[VS_UI][STORY_EDITOR_OPEN_BLOCKED] Reason=StoryNull Card={CardId}", Card?.Id);
                    return;
                }

                // This guarantees the dialog never receives an empty story. Default lines added
                // here stay in the story even if the dialog is then canceled.
                EnsureDefaultStoryLines(story);

                // Defensive only: close the inline overlay while the dialog opens.
                try
                {
                    // The inline editor's working copy is discarded, so the overlay and the dialog
                    // are never edited at the same time.
                    EditorLines?.Clear();
                    ShowStoryEditor(false);
                }
                catch { }

                var owner = Window.GetWindow(this);
                var editor = new VideoStoryStoryEditorWindow(story)
                {
                    Owner = owner
                };

                // `ShowDialog` blocks until the window closes. Only true counts as accepted, and
                // both false and null take the cancel path.
                var result = editor.ShowDialog();

                if (result != true)
                {
                    Log.Information("[VS_UI][STORY_EDITOR_CANCEL] Card={CardId}", Card?.Id);
                    return;
                }

                // The dialog saves directly into the story lines.
                editor.SaveIntoStory(story);

                // This is the same acknowledge-then-refresh pair used after every successful story
                // change in this view.
                AcknowledgeWizardUiInteraction("story");
                RefreshCreatorFlow();

                Log.Information("[VS_UI][STORY_EDITOR_SAVED] Card={CardId} Lines={Count}",
                    Card?.Id, story.StoryLines?.Count ?? 0);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][STORY_EDITOR_OPEN_FAIL] Card={CardId}", Card?.Id);
            }
        }

        private void OnStoryEditorAddLine(object sender, RoutedEventArgs e)
        {
            // The event is marked handled first, so even a blocked or failing attempt does not
            // bubble further.
            e.Handled = true;

            try
            {
                var story = Story;
                if (story is null)
                {
                    Log.Warning("[VS_UI][STORY_EDITOR_ADD_LINE_BLOCKED] Reason=StoryNull Card={CardId}", Card?.Id);
                    return;
                }

                EnsureDefaultStoryLines(story);

                // Deferred quick-add:
                // First snapshot the current story state. Then add one temporary line for
                // the editor dialog. If the dialog is canceled, restore the snapshot so the
                // story is unchanged.
                var backupLines = story.StoryLines
                    .Select(l => new VideoStoryLineData
                    {
                        Role = l.Role,
                        OrderIndex = l.OrderIndex,
                        Text = l.Text ?? string.Empty,
                        TargetClipIndex = l.TargetClipIndex
                    })
                    .ToArray();

                // The temporary line's `OrderIndex` is the count before it is added. With six
                // lines it gets 6.
                story.StoryLines.Add(new VideoStoryLineData
                {
                    Role = VideoStoryLineRole.Point,
                    OrderIndex = story.StoryLines.Count,
                    Text = string.Empty
                });

                var owner = Window.GetWindow(this);
                var editor = new VideoStoryStoryEditorWindow(story)
                {
                    Owner = owner
                };

                var result = editor.ShowDialog();

                if (result != true)
                {
                    // A restore fills the collection with the backup copies, not with the original
                    // objects, so any references held to the old line instances no longer point
                    // into the story. Each copy carries only `Role`, `OrderIndex`, `Text` and
                    // `TargetClipIndex`.
                    story.StoryLines.Clear();

                    for (var i = 0; i < backupLines.Length; i++)
                    {
                        story.StoryLines.Add(backupLines[i]);
                    }

                    Log.Information("[VS_UI][STORY_EDITOR_ADD_LINE_CANCEL] Card={CardId} RestoredLines={Count}",
                        Card?.Id, story.StoryLines.Count);
                    return;
                }

                // The dialog saves directly into the story lines.
                editor.SaveIntoStory(story);

                AcknowledgeWizardUiInteraction("story");
                RefreshCreatorFlow();

                Log.Information("[VS_UI][STORY_EDITOR_ADD_LINE_OK] Card={CardId} Lines={Count}",
                    Card?.Id, story.StoryLines.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][STORY_EDITOR_ADD_LINE_FAIL] Card={CardId}", Card?.Id);
            }
        }

        /// <summary>
        /// This acts on the inline editor's `EditorLines`, not on the story. The story changes only
        /// in `OnStoryEditorSave`.
        /// </summary>
        private void OnStoryEditorRemoveLine(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's `Tag` must carry the line to remove. Any other sender or tag is
                // ignored.
                if (sender is not Button btn)
                {
                    return;
                }

                if (btn.Tag is not VideoStoryLineData vsl)
                {
                    return;
                }

                // Keep the Hook line.
                if (vsl.Role == VideoStoryLineRole.Hook)
                {
                    return;
                }

                EditorLines.Remove(vsl);
                // Renumbering keeps indexes contiguous and makes the first line the Hook. Removing
                // index 2 of 6 leaves five lines numbered 0 to 4.
                RenumberEditorLines();

                Log.Information("[VS_UI][STORY_EDITOR_REMOVE_LINE] Card={CardId} Lines={Count}", Card?.Id, EditorLines.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][STORY_EDITOR_REMOVE_LINE_FAIL]");
            }
        }

        private void OnStoryEditorSave(object sender, RoutedEventArgs e)
        {
            try
            {
                var story = Story;
                if (story is null)
                {
                    return;
                }

                // Because of the `Clear` that follows, this only ensures the collection exists. If
                // `EditorLines` is empty, the story ends with no lines at all.
                EnsureDefaultStoryLines(story);

                story.StoryLines.Clear();

                for (var i = 0; i < EditorLines.Count; i++)
                {
                    // A null editor entry is saved as an empty line rather than skipped, so
                    // positions stay aligned.
                    var src = EditorLines[i] ?? new VideoStoryLineData();

                    // Roles come from position, not from the edited entries: index 0 becomes the
                    // Hook and every later line a Point.
                    var role = i == 0
                        ? VideoStoryLineRole.Hook
                        : VideoStoryLineRole.Point;

                    story.StoryLines.Add(new VideoStoryLineData
                    {
                        Role = role,
                        OrderIndex = i,
                        Text = src.Text ?? string.Empty,
                        TargetClipIndex = src.TargetClipIndex
                    });
                }

                // Unlike cancel, save leaves `EditorLines` filled. The overlay is only hidden.
                ShowStoryEditor(false);
                AcknowledgeWizardUiInteraction("story");
                RefreshCreatorFlow();

                Log.Information("[VS_UI][STORY_EDITOR_SAVE] Card={CardId} Lines={Count}", Card?.Id, story.StoryLines.Count);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[VS_UI][STORY_EDITOR_SAVE_FAIL]");
            }
        }

        private void OnStoryEditorCancel(object sender, RoutedEventArgs e)
        {
            try
            {
                // Canceling discards the inline edits. The story itself is untouched, because only
                // save writes to it.
                ShowStoryEditor(false);
                EditorLines.Clear();

                Log.Information("[VS_UI][STORY_EDITOR_CANCEL] Card={CardId}", Card?.Id);
            }
            catch { }
        }

        private void RenumberEditorLines()
        {
            try
            {
                // A null entry is skipped but still takes its index. If index 0 is null, no line
                // becomes the Hook, and the next entry is numbered 1 with the Point role.
                for (var i = 0; i < EditorLines.Count; i++)
                {
                    if (EditorLines[i] is null)
                    {
                        continue;
                    }

                    EditorLines[i].OrderIndex = i;
                    EditorLines[i].Role = i == 0
                        ? VideoStoryLineRole.Hook
                        : VideoStoryLineRole.Point;
                }
            }
            catch { }
        }

        private void OnHelpAwarePanelMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender is not FrameworkElement panel)
                {
                    return;
                }

                // A `Button` in the panel's `Tag` pulses immediately and cancels any pending
                // delayed lookup.
                if (panel.Tag is Button directHelpButton)
                {
                    _pendingHelpButtonName = null;
                    _hoverHelpTimer?.Stop();

                    // The previous button's animation and glow are reset before switching, so only
                    // one button pulses at a time.
                    if (!ReferenceEquals(_activeHelpButton, directHelpButton))
                    {
                        ResetHelpButtonPulse(_activeHelpButton);
                        _activeHelpButton = directHelpButton;
                    }

                    PulseHelpButton(directHelpButton);
                    return;
                }

                // A string `Tag` names a button that is looked up and pulsed only after the timer
                // delay. A blank or missing tag does nothing.
                var helpButtonName = panel.Tag as string;
                if (string.IsNullOrWhiteSpace(helpButtonName))
                {
                    return;
                }

                _pendingHelpButtonName = helpButtonName;
                EnsureHoverHelpTimer();
                // Stopping and restarting resets the countdown, so the 850 ms are measured from
                // the most recent panel entered.
                _hoverHelpTimer!.Stop();
                _hoverHelpTimer.Start();
            }
            catch { }
        }

        private void OnHelpAwarePanelMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                // Leaving a panel cancels any pending delayed pulse and returns the active button
                // to its resting look.
                _pendingHelpButtonName = null;
                _hoverHelpTimer?.Stop();
                ResetHelpButtonPulse(_activeHelpButton);
                _activeHelpButton = null;
            }
            catch { }
        }

        private void EnsureHoverHelpTimer()
        {
            if (_hoverHelpTimer != null)
            {
                return;
            }

            // The timer is created once and reused, with a single `Tick` handler attached only
            // here.
            _hoverHelpTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(850)
            };

            _hoverHelpTimer.Tick += (_, __) =>
            {
                try
                {
                    // The timer stops itself on its first tick, so each `Start` produces at most
                    // one pulse.
                    _hoverHelpTimer?.Stop();

                    if (string.IsNullOrWhiteSpace(_pendingHelpButtonName))
                    {
                        return;
                    }

                    // The name is resolved through this view's `FindName`. An unknown name, or an
                    // element that is not a `Button`, is ignored.
                    var helpButton = FindName(_pendingHelpButtonName!) as Button;
                    if (helpButton == null)
                    {
                        return;
                    }

                    if (!ReferenceEquals(_activeHelpButton, helpButton))
                    {
                        ResetHelpButtonPulse(_activeHelpButton);
                        _activeHelpButton = helpButton;
                    }

                    PulseHelpButton(helpButton);
                }
                catch { }
            };
        }

        private void PulseHelpButton(Button button)
        {
            if (button is null)
            {
                return;
            }

            // Centering the origin makes the button scale around its middle instead of its
            // top-left corner.
            button.RenderTransformOrigin = new Point(0.5, 0.5);

            // An existing `ScaleTransform` is reused, and any other transform is replaced by a
            // neutral one.
            if (button.RenderTransform is not ScaleTransform scale)
            {
                scale = new ScaleTransform(1, 1);
                button.RenderTransform = scale;
            }

            // When the resource is not found, `Effect` becomes null, so the pulse runs without a
            // glow.
            button.Effect = TryFindResource("Obdemex.SoftGlow") as System.Windows.Media.Effects.Effect;

            var duration = TimeSpan.FromMilliseconds(240);
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

            // With `AutoReverse`, each axis grows to 1.12 over 240 ms and returns to 1, 480 ms in
            // total. Starting a new animation replaces any one still running.
            scale.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, 1.12, duration)
                {
                    AutoReverse = true,
                    EasingFunction = ease
                });

            scale.BeginAnimation(
                ScaleTransform.ScaleYProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, 1.12, duration)
                {
                    AutoReverse = true,
                    EasingFunction = ease
                });

            // The 1-to-1 opacity animation changes nothing visible, but it keeps an animation on
            // `Opacity` that later local values cannot override until `ResetHelpButtonPulse`
            // removes it.
            button.BeginAnimation(
                UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, 1, duration)
                {
                    AutoReverse = true
                });
        }

        private void ResetHelpButtonPulse(Button? button)
        {
            if (button is null)
            {
                return;
            }

            if (button.RenderTransform is not ScaleTransform scale)
            {
                scale = new ScaleTransform(1, 1);
                button.RenderTransform = scale;
            }

            // Passing null removes the held animations. Without this, the animated values would
            // override the local values set just below.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            button.BeginAnimation(UIElement.OpacityProperty, null);

            scale.ScaleX = 1.0;
            scale.ScaleY = 1.0;
            button.Opacity = 1.0;
            // Clearing `Effect` removes the glow that `PulseHelpButton` applied.
            button.Effect = null;
        }
    }
}
