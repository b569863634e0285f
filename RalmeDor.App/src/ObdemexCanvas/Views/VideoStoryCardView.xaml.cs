/*
 * Handles the audio and caption settings of a video story card: the ambient-audio and
 * custom-narration pickers, plus the caption options. A checkbox, browse button or file drop leads
 * to a Pick method (an OpenFileDialog) or a dropped path. That path goes to SetAmbientPath or
 * SetCustomNarrationPath, which check that the file exists, write it into Story.Audio, re-sync the
 * checkbox and call the matching Update*Ui method to redraw labels and buttons. The suppress flags
 * are shared state: they are raised around every programmatic checkbox or textbox change so the
 * change handlers do not re-prompt or write back. Failures are logged with Serilog and reported
 * through AddIssue instead of being rethrown.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Microsoft.Win32;
using NAudio.Wave;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.ObdemexCanvas.Preview.VideoStory;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Services;
using Svg.Skia;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Serilog;
using WinDataFormats = System.Windows.DataFormats;
using WinPoint = System.Windows.Point;
using WinMouse = System.Windows.Input.Mouse;
using WinDragDrop = System.Windows.DragDrop;
using WinMessageBox = System.Windows.MessageBox;
using WinVisibility = System.Windows.Visibility;
using WinDragDropEffects = System.Windows.DragDropEffects;
using IOPath = System.IO.Path;
using SysTextRe = System.Text.RegularExpressions;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        private WaveOutEvent? _ambientPreviewOutput;
        private WaveStream? _ambientPreviewReader;
        /// <summary>
        /// Raised while SyncCaptionUi and OnCaptionGlossaryLostFocus write into the caption
        /// controls, so OnCaptionOptionChanged and OnCaptionGlossaryLostFocus return early instead
        /// of writing the same values back into the story.
        /// </summary>
        private bool _suppressCaptionUiEvents;
        private CreatorRecipeUndoState? _lastCreatorRecipeUndo;
        private bool _wizardAutoOfferApplied;
        private bool _creatorRoadmapCollapsed;
        private bool _creatorRoadmapInitialDockApplied;
        private bool _creatorRoadmapExternalWindowSuppressed;
        private bool _creatorRoadmapWasCollapsedBeforeSuppression;
        private bool _creatorRoadmapWasOpenBeforeSuppression;
        private bool _isRenderStatusActive;
        private Window? _creatorRoadmapHostWindow;
        private bool _creatorUxFixInitialized;
        private string? _lastCreatorTargetCue;
        private long _lastCreatorTargetCueTicks;

        private Popup? _metamorphosisHoverPopup;
        private const string MetamorphosisImageIndexDataFormat = "RalmeDor.MetamorphosisImageIndex";
        private const int MetamorphosisHoverDelayMs = 1150;
        private const double MetamorphosisHoverArmMoveTolerance = 10.0;
        private const double MetamorphosisHoverOpenMoveTolerance = 30.0;
        private const double MetamorphosisHoverCardScale = 1.025;
        private WinPoint _metamorphosisDragStartPoint;
        private DispatcherTimer? _metamorphosisHoverTimer;
        private FrameworkElement? _metamorphosisHoverTarget;
        private string? _metamorphosisHoverPath;
        private WinPoint _metamorphosisHoverStartPoint;
        private bool _metamorphosisHoverPreviewOpen;
        private DispatcherTimer? _nlrsInspectorTimer;
        private bool _nlrsInspectorInitialized;
        private bool _nlrsInspectorRefreshInProgress;
        private bool _nlrsScrubDragging;
        private bool _nlrsResumeAfterScrub;
        private bool _nlrsSuppressSliderWriteback;
        private bool _nlrsRefreshRunning;
        private bool _nlrsRefreshPending;
        private double _nlrsScrubValue;

        private const string RevealVideoIndexDataFormat = "RalmeDor.RevealVideoIndex";

        private bool _suppressRevealSourceUiSync;
        private WinPoint _revealVideoDragStartPoint;

        private DispatcherTimer? _hoverHelpTimer;
        private string? _pendingHelpButtonName;
        private Button? _activeHelpButton;

        private VideoStoryPreviewController? _previewController;
        private WpfMediaElementVideoStoryClipPlayer? _clipPlayer;
        private CancellationTokenSource? _previewCts;
        private CancellationTokenSource? _generatedPreviewCts;
        private VideoStoryClipData? _selectedClip;
        private string? _activeGeneratedPreviewPath;
        private string? _activeGeneratedPreviewLabel;
        private bool _generatedPreviewIsPlaying;

        private int _batchImportDepth;

        /// <summary>
        /// OnAmbientChecked opens the file picker only while this is true; when false, checking the
        /// ambient box opens no dialog.
        /// </summary>
        private bool _ambientPromptArmed;
        /// <summary>
        /// Raised around code that sets the ambient checkbox or EnableAmbient, so the resulting
        /// Checked event does not re-enter OnAmbientChecked and open a second picker.
        /// </summary>
        private bool _suppressAmbientPrompt;
        /// <summary>
        /// When false, checking the custom narration box only switches the story to custom mode and
        /// refreshes the labels, without prompting for a file.
        /// </summary>
        private bool _customNarrationPromptArmed;
        /// <summary>
        /// Raised around programmatic changes to the custom narration checkbox, so both its Checked
        /// and Unchecked handlers ignore the event.
        /// </summary>
        private bool _suppressCustomNarrationPrompt;
        private bool _storyEditorOpen;

        private bool _resumePending;
        private int _resumeClipIndex;
        private double _resumeSeconds;

        /// <summary>
        /// Reacts to the ambient checkbox being checked. If the story already points at an existing
        /// file, only the labels are refreshed. Otherwise the user is asked for a file; cancelling
        /// rolls the box and EnableAmbient back to off, so ambient is never left enabled without a
        /// path.
        /// </summary>
        private void OnAmbientChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both gates must pass before any dialog is shown; this keeps programmatic checks
                // from opening a picker.
                if (!_ambientPromptArmed) return;
                if (_suppressAmbientPrompt) return;

                var s = Story;
                if (s?.Audio == null) return;
                // The handler reads EnableAmbient rather than the checkbox state, so it stops when
                // the model is not already enabled.
                if (!s.Audio.EnableAmbient) return;

                // A path that is saved but whose file has been deleted falls through to the picker
                // instead of being kept.
                if (!string.IsNullOrWhiteSpace(s.Audio.AmbientAudioPath) && File.Exists(s.Audio.AmbientAudioPath))
                {
                    UpdateAmbientUi();
                    return;
                }

                var picked = PickAmbientAudioPath();
                if (string.IsNullOrWhiteSpace(picked))
                {
                    // The rollback unchecks the sender under suppression so the uncheck cannot
                    // re-enter this handler.
                    _suppressAmbientPrompt = true;
                    if (sender is CheckBox cb)
                        cb.IsChecked = false;
                    s.Audio.EnableAmbient = false;
                    _suppressAmbientPrompt = false;
                    UpdateAmbientUi();
                    return;
                }

                // SetAmbientPath checks the file again and syncs the checkbox, so nothing else is
                // needed here.
                SetAmbientPath(picked, enableAmbient: true);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the dialog or SetAmbientPath, ends up as a
                // logged error plus a user-facing issue entry.
                Log.Error(ex, "[VS_UI][AMBIENT_CHECKED_FAIL]");
                AddIssue("VS_AMBIENT_CHECKED_FAIL", "Failed to enable ambient audio.", "Check logs for VS_UI[AMBIENT_CHECKED_FAIL].");
            }
        }

        /// <summary>
        /// Browsing always enables ambient when a file is chosen, even if the box was unchecked;
        /// cancelling leaves the current state untouched.
        /// </summary>
        private void OnAmbientBrowseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var picked = PickAmbientAudioPath();
                if (string.IsNullOrWhiteSpace(picked)) return;
                SetAmbientPath(picked, enableAmbient: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][AMBIENT_BROWSE_FAIL]");
                AddIssue("VS_AMBIENT_BROWSE_FAIL", "Ambient browse failed.", "Check logs for VS_UI[AMBIENT_BROWSE_FAIL].");
            }
        }

        /// <summary>
        /// Clears both the path and the enabled flag. The checkbox is unchecked under suppression
        /// so its handlers do not react, then the labels fall back to "(none)".
        /// </summary>
        private void OnAmbientClearClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var s = Story;
                if (s?.Audio == null) return;

                s.Audio.AmbientAudioPath = null;
                _suppressAmbientPrompt = true;
                s.Audio.EnableAmbient = false;
                if (AmbientEnabledCheckBox != null)
                    AmbientEnabledCheckBox.IsChecked = false;
                _suppressAmbientPrompt = false;

                UpdateAmbientUi();
                Log.Information("[VS_UI][AMBIENT_CLEAR_OK] Card={CardId}", Card?.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][AMBIENT_CLEAR_FAIL]");
                AddIssue("VS_AMBIENT_CLEAR_FAIL", "Failed to clear ambient audio.", "Check logs for VS_UI[AMBIENT_CLEAR_FAIL].");
            }
        }

        /// <summary>
        /// The drag cursor shows Copy only when at least one dragged file passes IsAudioFile.
        /// Marking the event handled keeps outer drop targets from overriding the effect.
        /// </summary>
        private void OnAmbientDragOver(object sender, DragEventArgs e)
        {
            try
            {
                e.Effects = DragDropEffects.None;
                if (e.Data.GetDataPresent(WinDataFormats.FileDrop))
                {
                    var files = (string[]?)e.Data.GetData(WinDataFormats.FileDrop);
                    if (files != null && files.Any(IsAudioFile))
                        e.Effects = DragDropEffects.Copy;
                }
                e.Handled = true;
            }
            catch
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void OnAmbientDrop(object sender, DragEventArgs e)
        {
            try
            {
                // Non-file drags return before Handled is set, so other handlers can still process
                // them.
                if (!e.Data.GetDataPresent(WinDataFormats.FileDrop)) return;
                e.Handled = true;

                var files = (string[]?)e.Data.GetData(WinDataFormats.FileDrop);
                if (files == null || files.Length == 0) return;

                // Distinct keeps first occurrences, so the chosen file is the first dropped file
                // that IsAudioFile accepts. For example, dropping notes.txt, B.MP3 and b.mp3 picks
                // B.MP3 if IsAudioFile accepts both audio names.
                var audioPath = files.Where(IsAudioFile).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(audioPath))
                {
                    AddIssue("VS_AMBIENT_DROP_NO_AUDIO", "Ambient drop ignored: no supported audio file found.", "Drop an mp3/wav/m4a/aac/flac/ogg/opus file.");
                    return;
                }

                SetAmbientPath(audioPath, enableAmbient: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][AMBIENT_DROP_FAIL]");
                AddIssue("VS_AMBIENT_DROP_FAIL", "Ambient drop failed.", "Check logs for VS_UI[AMBIENT_DROP_FAIL].");
            }
        }

        /// <summary>
        /// Returns the chosen file path, or null on cancel or on any dialog failure; callers treat
        /// both the same way.
        /// </summary>
        private string? PickAmbientAudioPath()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select ambient audio",
                    Filter = "Audio files (*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus)|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                // ShowDialog returns a nullable bool, so both false and null count as a cancel.
                if (dialog.ShowDialog() != true) return null;
                return dialog.FileName;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][AMBIENT_PICK_FAIL]");
                AddIssue("VS_AMBIENT_PICK_FAIL", "Ambient file picker failed.", "Check logs for VS_UI[AMBIENT_PICK_FAIL].");
                return null;
            }
        }

        /// <summary>
        /// Single entry point that stores an ambient path. It does nothing without Story.Audio, and
        /// reports an issue without touching the story when the file is missing. Otherwise it
        /// stores the path, sets the enabled flag and checkbox together under suppression, then
        /// refreshes the labels.
        /// </summary>
        private void SetAmbientPath(string path, bool enableAmbient)
        {
            var s = Story;
            if (s?.Audio == null) return;

            if (!File.Exists(path))
            {
                AddIssue("VS_AMBIENT_MISSING_FILE", "Ambient file not found.", $"File does not exist: {path}");
                return;
            }

            s.Audio.AmbientAudioPath = path;

            // The checkbox is set after EnableAmbient, inside the suppressed window, so the
            // Checked event it raises finds the prompt suppressed.
            _suppressAmbientPrompt = true;
            s.Audio.EnableAmbient = enableAmbient;
            if (AmbientEnabledCheckBox != null)
                AmbientEnabledCheckBox.IsChecked = enableAmbient;
            _suppressAmbientPrompt = false;
            UpdateAmbientUi();

            Log.Information("[VS_UI][AMBIENT_SET_OK] Card={CardId} Enabled={Enabled} Path={Path}", Card?.Id, enableAmbient, path);
        }

        /// <summary>
        /// Shows only the file name, with the full path as tooltip. Unlike the narration view, this
        /// does not check that the file still exists. Exceptions are swallowed so a redraw problem
        /// never interrupts an edit.
        /// </summary>
        private void UpdateAmbientUi()
        {
            try
            {
                var path = Story?.Audio?.AmbientAudioPath;
                if (AmbientPathText != null)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        AmbientPathText.Text = "(none)";
                        AmbientPathText.ToolTip = null;
                    }
                    else
                    {
                        AmbientPathText.Text = IOPath.GetFileName(path);
                        AmbientPathText.ToolTip = path;
                    }
                }

                if (AmbientClearButton != null)
                    AmbientClearButton.IsEnabled = !string.IsNullOrWhiteSpace(path);

                if (AmbientBrowseButton != null)
                    AmbientBrowseButton.IsEnabled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the ambient handler, this creates Story.Audio when missing and switches the story
        /// into custom mode before deciding whether to prompt.
        /// </summary>
        private void OnCustomNarrationChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_suppressCustomNarrationPrompt) return;
                var story = Story;
                if (story == null) return;

                story.Audio ??= new VideoStoryAudioSettings();
                story.Audio.UseCustomNarrationAudio = true;

                if (!_customNarrationPromptArmed)
                {
                    UpdateCustomNarrationUi();
                    return;
                }

                // Re-checking with an existing file still goes through SetCustomNarrationPath,
                // which re-probes the duration and re-points every line's voice audio at that
                // file.
                if (!string.IsNullOrWhiteSpace(story.Audio.CustomNarrationAudioPath) && File.Exists(story.Audio.CustomNarrationAudioPath))
                {
                    SetCustomNarrationPath(story.Audio.CustomNarrationAudioPath, enableCustomNarration: true);
                    return;
                }

                var picked = PickCustomNarrationAudioPath();
                if (string.IsNullOrWhiteSpace(picked))
                {
                    // Cancelling the picker rolls back custom mode and the checkbox under
                    // suppression, leaving the story in AI narration mode.
                    _suppressCustomNarrationPrompt = true;
                    story.Audio.UseCustomNarrationAudio = false;
                    if (sender is CheckBox cb) cb.IsChecked = false;
                    _suppressCustomNarrationPrompt = false;
                    UpdateCustomNarrationUi();
                    return;
                }

                SetCustomNarrationPath(picked, enableCustomNarration: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_CHECKED_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_CHECKED_FAIL", "Failed to enable custom story audio.", "Check logs for VS_UI[CUSTOM_NARRATION_CHECKED_FAIL].");
            }
        }

        /// <summary>
        /// Turning custom mode off keeps the saved path, which is later shown as "Saved but
        /// inactive". Only line voice audio matching the previous path is cleared, and the beat
        /// marker, creator flow and inspector panels are refreshed because they depend on the
        /// narration source.
        /// </summary>
        private void OnCustomNarrationUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_suppressCustomNarrationPrompt) return;
                var story = Story;
                if (story?.Audio == null) return;

                var previousPath = story.Audio.CustomNarrationAudioPath;
                story.Audio.UseCustomNarrationAudio = false;
                // This runs after the mode flag is cleared and receives the path captured
                // beforehand; the path itself is left stored.
                ClearLineVoiceAudioIfMatches(story, previousPath);
                UpdateCustomNarrationUi();
                RefreshBeatMarkerQuickUi();
                RefreshCreatorFlow();
                RefreshNlrsInspector();

                Log.Information("[VS_UI][CUSTOM_NARRATION_DISABLED] Card={CardId} Path={Path}", Card?.Id, previousPath ?? "<null>");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_UNCHECKED_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_UNCHECKED_FAIL", "Failed to switch back to AI narration.", "Check logs for VS_UI[CUSTOM_NARRATION_UNCHECKED_FAIL].");
            }
        }

        private void OnCustomNarrationBrowseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var picked = PickCustomNarrationAudioPath();
                if (string.IsNullOrWhiteSpace(picked)) return;
                SetCustomNarrationPath(picked, enableCustomNarration: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_BROWSE_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_BROWSE_FAIL", "Custom story audio browse failed.", "Check logs for VS_UI[CUSTOM_NARRATION_BROWSE_FAIL].");
            }
        }

        /// <summary>
        /// Unlike unchecking, this also forgets the path, so the clear button and inactive label
        /// disappear after the refresh.
        /// </summary>
        private void OnCustomNarrationClearClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var story = Story;
                if (story?.Audio == null) return;

                var previousPath = story.Audio.CustomNarrationAudioPath;
                story.Audio.CustomNarrationAudioPath = null;
                story.Audio.UseCustomNarrationAudio = false;
                ClearLineVoiceAudioIfMatches(story, previousPath);

                // The checkbox is unchecked under suppression so OnCustomNarrationUnchecked does
                // not repeat the clearing and refresh work done here.
                _suppressCustomNarrationPrompt = true;
                if (CustomNarrationEnabledCheckBox != null)
                    CustomNarrationEnabledCheckBox.IsChecked = false;
                _suppressCustomNarrationPrompt = false;

                UpdateCustomNarrationUi();
                RefreshBeatMarkerQuickUi();
                RefreshCreatorFlow();
                RefreshNlrsInspector();
                Log.Information("[VS_UI][CUSTOM_NARRATION_CLEAR_OK] Card={CardId}", Card?.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_CLEAR_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_CLEAR_FAIL", "Failed to clear custom story audio.", "Check logs for VS_UI[CUSTOM_NARRATION_CLEAR_FAIL].");
            }
        }

        /// <summary>
        /// Same acceptance rule as the ambient drag-over: Copy only when some dragged file passes
        /// IsAudioFile.
        /// </summary>
        private void OnCustomNarrationDragOver(object sender, DragEventArgs e)
        {
            try
            {
                e.Effects = DragDropEffects.None;
                if (e.Data.GetDataPresent(WinDataFormats.FileDrop))
                {
                    var files = (string[]?)e.Data.GetData(WinDataFormats.FileDrop);
                    if (files != null && files.Any(IsAudioFile))
                        e.Effects = DragDropEffects.Copy;
                }
                e.Handled = true;
            }
            catch
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Picks the first supported audio file from the drop, as the ambient drop does, and always
        /// enables custom mode.
        /// </summary>
        private void OnCustomNarrationDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent(WinDataFormats.FileDrop)) return;
                e.Handled = true;

                var files = (string[]?)e.Data.GetData(WinDataFormats.FileDrop);
                if (files == null || files.Length == 0) return;

                var audioPath = files.Where(IsAudioFile).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(audioPath))
                {
                    AddIssue("VS_CUSTOM_NARRATION_DROP_NO_AUDIO", "Custom story audio drop ignored: no supported audio file found.", "Drop an mp3/wav/m4a/aac/flac/ogg/opus file.");
                    return;
                }

                SetCustomNarrationPath(audioPath, enableCustomNarration: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_DROP_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_DROP_FAIL", "Custom story audio drop failed.", "Check logs for VS_UI[CUSTOM_NARRATION_DROP_FAIL].");
            }
        }

        /// <summary>
        /// Returns the chosen narration file, or null on cancel or dialog failure.
        /// </summary>
        private string? PickCustomNarrationAudioPath()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select story narration audio",
                    Filter = "Audio files (*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus)|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.opus|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                return dialog.ShowDialog() == true ? dialog.FileName : null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_UI][CUSTOM_NARRATION_PICK_FAIL]");
                AddIssue("VS_CUSTOM_NARRATION_PICK_FAIL", "Custom story audio file picker failed.", "Check logs for VS_UI[CUSTOM_NARRATION_PICK_FAIL].");
                return null;
            }
        }

        /// <summary>
        /// Story.Audio is created before the existence check, so a missing file still leaves an
        /// empty settings object behind but changes no other story data. On success this stores the
        /// path, updates timing from the probed duration, points every story line at the file,
        /// syncs the checkbox and refreshes all dependent panels.
        /// </summary>
        private void SetCustomNarrationPath(string path, bool enableCustomNarration)
        {
            var story = Story;
            if (story == null) return;
            story.Audio ??= new VideoStoryAudioSettings();

            if (!File.Exists(path))
            {
                AddIssue("VS_CUSTOM_NARRATION_MISSING_FILE", "Custom story audio file not found.", $"File does not exist: {path}");
                return;
            }

            story.Audio.CustomNarrationAudioPath = path;
            story.Audio.UseCustomNarrationAudio = enableCustomNarration;

            double duration = ProbeAudioDurationSecondsForUi(path);
            // Durations of 0.05 s or less, including a failed probe of 0, leave the timing alone.
            // A 42.37 s file sets both NarrationDurationSeconds and StoryEndSeconds to 42.37.
            if (duration > 0.05)
            {
                story.NarrationDurationSeconds = duration;
                story.StoryEndSeconds = duration;
            }

            // A null StoryLines collection is replaced by an empty one, so the loop simply does
            // nothing. Null entries are skipped, and every other line gets the same narration file
            // as its voice audio.
            foreach (var line in story.StoryLines ?? new ObservableCollection<VideoStoryLineData>())
            {
                if (line == null) continue;
                line.VoiceAudioPath = path;
            }

            _suppressCustomNarrationPrompt = true;
            if (CustomNarrationEnabledCheckBox != null)
                CustomNarrationEnabledCheckBox.IsChecked = enableCustomNarration;
            _suppressCustomNarrationPrompt = false;

            UpdateCustomNarrationUi();
            // The warning check receives the raw probed value, which may be 0 when probing failed.
            WarnIfCustomNarrationIsRisky(story, duration);
            RefreshBeatMarkerQuickUi();
            RefreshCreatorFlow();
            RefreshNlrsInspector();
            Log.Information("[VS_UI][CUSTOM_NARRATION_SET_OK] Card={CardId} Enabled={Enabled} Path={Path} Duration={Duration:F3}", Card?.Id, enableCustomNarration, path, duration);
        }

        /// <summary>
        /// A file counts as present only when the path is non-blank and exists on disk. The
        /// duration is probed again on every refresh, and a missing file uses 0 without probing.
        /// </summary>
        private void UpdateCustomNarrationUi()
        {
            try
            {
                var story = Story;
                var path = story?.Audio?.CustomNarrationAudioPath;
                var custom = story?.Audio?.UseCustomNarrationAudio == true;
                var hasFile = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
                var duration = hasFile ? ProbeAudioDurationSecondsForUi(path!) : 0.0;

                if (CustomNarrationPathText != null)
                {
                    if (hasFile)
                    {
                        // When custom mode is off but a file is still stored, the label marks it
                        // as saved but inactive.
                        CustomNarrationPathText.Text = custom
                            ? IOPath.GetFileName(path)
                            : "Saved but inactive: " + IOPath.GetFileName(path);
                        CustomNarrationPathText.ToolTip = path;
                    }
                    else
                    {
                        CustomNarrationPathText.Text = custom ? "Choose story narration audio" : "AI narration from story text";
                        CustomNarrationPathText.ToolTip = null;
                    }
                }

                if (CustomNarrationStatusText != null)
                {
                    // The status lines are tried in order: active with a usable duration, active
                    // but with an unprobed duration, active with no file, then AI mode.
                    if (custom && hasFile && duration > 0.05)
                        CustomNarrationStatusText.Text = $"Custom narration active: ElevenLabs will be skipped • {duration:0.0}s";
                    else if (custom && hasFile)
                        CustomNarrationStatusText.Text = "Custom narration active, but duration could not be probed. Render will use best effort.";
                    else if (custom)
                        CustomNarrationStatusText.Text = "Custom narration mode is active. Choose an audio file before rendering.";
                    else
                        CustomNarrationStatusText.Text = "AI narration mode: ElevenLabs is used when voice generation is needed.";
                }

                // The clear button follows the stored path text, so it stays enabled for a path
                // whose file has been deleted.
                if (CustomNarrationClearButton != null)
                    CustomNarrationClearButton.IsEnabled = !string.IsNullOrWhiteSpace(path);

                if (CustomNarrationBrowseButton != null)
                    CustomNarrationBrowseButton.IsEnabled = true;

                if (CustomNarrationWarningText != null)
                {
                    // An empty warning collapses the text block, so no blank space is left in the
                    // layout.
                    var warning = BuildCustomNarrationWarning(story, custom, hasFile, duration);
                    CustomNarrationWarningText.Text = warning;
                    CustomNarrationWarningText.Visibility = string.IsNullOrWhiteSpace(warning) ? WinVisibility.Collapsed : WinVisibility.Visible;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the story's caption settings, creating the defaults when the story has none; the
        /// suppress flag keeps the change handlers from writing them straight back.
        /// </summary>
        private void SyncCaptionUi()
        {
            var story = Story;
            // If the burn-in checkbox does not exist yet, nothing is synced; the other caption
            // controls are then used without null checks.
            if (story == null || CaptionBurnInCheckBox == null) return;

            var captions = story.EnsureCaptions();
            _suppressCaptionUiEvents = true;
            CaptionBurnInCheckBox.IsChecked = captions.BurnInEnabled;
            CaptionSafeZoneCheckBox.IsChecked = captions.SafeZoneGuardEnabled;
            CaptionGlossaryTextBox.Text = captions.KeepWordsCsv;
            _suppressCaptionUiEvents = false;
        }

        private void OnCaptionOptionChanged(object sender, RoutedEventArgs e)
        {
            var story = Story;
            // The suppress flag is checked first, so writes made by SyncCaptionUi never reach the
            // model.
            if (_suppressCaptionUiEvents || story == null) return;

            var captions = story.EnsureCaptions();
            // Both options are re-read together on any caption checkbox event, so one shared
            // handler serves both boxes.
            captions.BurnInEnabled = CaptionBurnInCheckBox.IsChecked == true;
            captions.SafeZoneGuardEnabled = CaptionSafeZoneCheckBox.IsChecked == true;
            // Caption settings affect the ready-to-post check, so it is re-evaluated after every
            // change.
            RefreshReadyToPostCheck();
        }

        /// <summary>
        /// The keep-words are stored normalized once editing ends, and the box shows the stored
        /// form.
        /// </summary>
        private void OnCaptionGlossaryLostFocus(object sender, RoutedEventArgs e)
        {
            var story = Story;
            if (_suppressCaptionUiEvents || story == null) return;

            var captions = story.EnsureCaptions();
            captions.KeepWordsCsv = VideoStoryCaptionSettings.NormalizeKeepWordsCsv(CaptionGlossaryTextBox.Text);
            // Writing the normalized text back happens under suppression, so any handler watching
            // the flag ignores this write.
            _suppressCaptionUiEvents = true;
            CaptionGlossaryTextBox.Text = captions.KeepWordsCsv;
            _suppressCaptionUiEvents = false;
            RefreshReadyToPostCheck();
        }
    }
}
