/*
 * Handles events for VideoStoryCardView from the inline hook and GMAD panels, the creator-flow
 * panel, the NLRS preview scrubber and several toolbar buttons. Most handlers check that Card and
 * its VideoStory exist, then hand off to render workflows, dialogs or focus helpers, and finish by
 * refreshing the creator-flow surface and the NLRS inspector. Some work is queued on the
 * Dispatcher at Background priority, so it runs after pending input has been processed. Exceptions
 * in the async void handlers are caught and logged through Log, and for user-started work they are
 * also shown in a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.App.Features.Story.Preview;
using RalmeDor.App.Features.Story.Arbitration;
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.App.Features.GMAD;
using RalmeDor.App.Features.Story.Cast;
using RalmeDor.Core.Story.Models;
using RalmeDor.App.Features.ReadyToPost;
using RalmeDor.App.Infrastructure.Services;
using RalmeDor.App.ObdemexCanvas.ViewModels;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// VideoStoryCardView.xaml 的交互逻辑
    /// </summary>
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        // 绑定的实体是一个 ObdemexCardData 类型的对象
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        private async void InlineHookPanel_ClosedRequested(object? sender, EventArgs e)
        {
            try
            {
                if (!(Card?.VideoStory is RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData story))
                    return;

                // A plan counts as renderable when a lane renderer plan path is set, when the
                // playback source strip holds clips, or when the active film is this same story
                // object. The flag is passed on to the preview refresh.
                var hasRenderablePlan = !string.IsNullOrWhiteSpace(story.LaneReveal.LaneRendererPlanPath)
                                        || (story.Playback?.Timeline?.SourceStrip?.Clips?.Count ?? 0) > 0
                                        || ReferenceEquals(_activeFilm, story);

                // The refreshes are queued rather than run inline, so they happen after the close
                // has been handled; the surrounding try covers only the check and the queuing, not
                // the queued work.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    InlineGmadPanel.RefreshFromStory(story);
                    RefreshNlrsInspector();
                    RefreshGeneratedPreviewSurfaceAsync("HookEngineClosed", hasRenderablePlan);
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Log($"InlineHookPanel_ClosedRequested failed: {ex.Message}");
            }
        }

        private async void InlineHookPanel_RenderRequested(object? sender, VideoStoryRenderRequestEventArgs e)
        {
            try
            {
                var story = Card?.VideoStory;
                if (story == null)
                {
                    MessageBox.Show("当前 GMAD 卡缺少 VideoStory，无法开始本地渲染。", "本地渲染", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A configured render workflow takes the plan directly. Otherwise the formal
                // pipeline needs the owning window, and the user is warned when the control is not
                // hosted in one.
                if (_renderWorkflow != null && Card != null)
                {
                    await _renderWorkflow.RenderPlanAsync(Card, e.Plan);
                }
                else
                {
                    var host = Window.GetWindow(this);
                    if (host == null)
                    {
                        MessageBox.Show("当前窗口宿主不可用，无法启动本地渲染流程。", "本地渲染", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    FormalRenderPipeline.RenderRequested(story, e, host);
                }
            }
            catch (Exception ex)
            {
                Log($"InlineHookPanel_RenderRequested failed: {ex.Message}");
                MessageBox.Show($"启动本地渲染流程失败：{ex.Message}", "本地渲染", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        public event Action<string>? UpdateCardCoverRequested;
        private RalmeDor.App.Features.Story.VideoStoryRenderProductionWorkflow? _renderWorkflow;
        private void Log(string message)
        {
            RalmeDor.App.Infrastructure.Services.LoggerService.LogDebug($"[VideoStoryCardView] {message}");
        }
        private int _previewTempIndex = 1;
        private DateTime _lastPreviewCleanupUtc = DateTime.MinValue;
        private void ApplyDpiAwareRendering()
        {
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }
        /// <summary>
        /// Remembers whether the preview was playing when the scrubber was pressed, then pauses
        /// whichever player is active. That is the clip player while a generated preview path is
        /// set, otherwise the preview controller. Pause errors are ignored, so the scrub goes on.
        /// </summary>
        private void NlrsScrubber_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_nlrsScrubDragging) return;
            _nlrsResumeAfterScrub = IsStoryPreviewPlaying();
            if (_nlrsResumeAfterScrub)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(_activeGeneratedPreviewPath))
                        _clipPlayer?.Pause();
                    else
                        _previewController?.Pause();
                }
                catch { }
            }
        }

        /// <summary>
        /// Ends the drag and seeks to the scrub value. It pauses again only when playback was
        /// stopped at press time, so scrubbing a paused preview leaves it paused. The resume flag
        /// is then cleared and the inspector refreshed without delay.
        /// </summary>
        private async void NlrsScrubber_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _nlrsScrubDragging = false;
            await SeekStoryPreviewAsync(NlrsScrubValue);
            if (!_nlrsResumeAfterScrub)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(_activeGeneratedPreviewPath))
                        _clipPlayer?.Pause();
                    else
                        _previewController?.Pause();
                }
                catch { }
            }
            _nlrsResumeAfterScrub = false;
            RequestNlrsInspectorRefresh(immediate: true);
        }

        /// <summary>
        /// If capture is lost while a drag is still flagged, the drag is finished through the
        /// mouse-up handler with a synthetic left-button event. That handler clears the flag first,
        /// so this runs once.
        /// </summary>
        private void NlrsScrubber_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_nlrsScrubDragging)
                NlrsScrubber_PreviewMouseUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
        }

        /// <summary>
        /// Local preview and opening output are focused at once. Every other tab is deferred to
        /// ApplyCreatorTargetTab, with the target copied to a local for the lambda.
        /// </summary>
        private void CreatorFlowPanel_Navigate(object? sender, TaskRoutedEventArgs e)
        {
            try
            {
                var target = e.TargetTab;
                if (string.Equals(TaskRoutedEventArgs.TargetTabLocalPreview, e.TargetTab, StringComparison.OrdinalIgnoreCase))
                {
                    FocusLocalPreview();
                }
                else if (string.Equals(TaskRoutedEventArgs.TargetTabOpeningOutput, e.TargetTab, StringComparison.OrdinalIgnoreCase))
                {
                    FocusRuntimeHost();
                }
                else
                {
                    // The tab checks above ignore case, but ApplyCreatorTargetTab matches its
                    // constants exactly. A deferred target that differs only in case reaches its
                    // default branch and opens the creator dialog.
                    Dispatcher.BeginInvoke(new Action(() => ApplyCreatorTargetTab(target)), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                Log($"CreatorFlowPanel_Navigate failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Without a card, every task is refused with the import-first message; unknown task ids
        /// fall through the switch and do nothing.
        /// </summary>
        private void CreatorFlowPanel_RunRequested(object? sender, TaskRoutedEventArgs e)
        {
            if (Card == null)
            {
                MessageBox.Show("当前创作动作：\n先导入一张图片，再继续整理顺序。\n\n为什么先做这一步：\nCreatorFlow 的主线是: 导入 -> 整理 -> 章节 -> 本地预览 -> 打开画面输出。", "导入入口", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            switch (e.TaskId)
            {
                case TaskRoutedEventArgs.TaskVideo:
                    OpenVideoStoryWorkspace(null);
                    break;
                case TaskRoutedEventArgs.TaskReady:
                    ShowReadyCheckDialog();
                    break;
                case TaskRoutedEventArgs.TaskPreviewBuild:
                    // Preview rebuild and formal render are started without awaiting, so this
                    // handler returns at once and their errors are not observed here.
                    _ = RebuildPreviewFromUserActionAsync();
                    break;
                case TaskRoutedEventArgs.TaskOpenVideoStory:
                    OpenVideoStoryWorkspace(null);
                    break;
                case TaskRoutedEventArgs.TaskFormalRender:
                    _ = RenderMp4FromUserActionAsync();
                    break;
                case TaskRoutedEventArgs.TaskPreviewSegment:
                    FocusLocalPreview();
                    break;
                case TaskRoutedEventArgs.TaskOpenUnityOutput:
                    FocusRuntimeHost();
                    break;
            }
        }

        /// <summary>
        /// Runs the automatic resolve-and-render for the card's story, then refreshes the
        /// creator-flow surface and the inspector. A missing story gets the same import-first
        /// message as a missing card.
        /// </summary>
        private async void CreatorFlowPanel_AutoResolveRequested(object? sender, EventArgs e)
        {
            try
            {
                if (Card?.VideoStory == null)
                {
                    MessageBox.Show("当前创作动作：\n先导入一张图片，再继续整理顺序。\n\n为什么先做这一步：\nCreatorFlow 的主线是: 导入 -> 整理 -> 章节 -> 本地预览 -> 打开画面输出。", "导入入口", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await RalmeDor.App.Infrastructure.Services.LocalRenderWorkflowOrchestrator.AutoResolveAndRenderAsync(Card.VideoStory, Card);
                RefreshCreatorFlowSurface();
                RefreshNlrsInspector();
            }
            catch (Exception ex)
            {
                Log($"CreatorFlowPanel_AutoResolveRequested failed: {ex.Message}");
                MessageBox.Show($"自动处理失败：{ex.Message}", "自动处理", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void CreatorFlowPanel_HonestyRequested(object? sender, EventArgs e)
        {
            try
            {
                if (Card?.VideoStory == null)
                {
                    MessageBox.Show("当前创作动作：\n先导入一张图片，再继续整理顺序。\n\n为什么先做这一步：\nCreatorFlow 的主线是: 导入 -> 整理 -> 章节 -> 本地预览 -> 打开画面输出。", "导入入口", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await RalmeDor.App.Infrastructure.Services.LocalRenderWorkflowOrchestrator.AutoResolveAndRenderAsync(Card.VideoStory, Card);
                RefreshCreatorFlowSurface();
                RefreshNlrsInspector();
                Log("[CreatorFlowPanel] HonestyRequested -> honesty execution check");
                // Validation runs only after auto resolve has completed; a failure in either step
                // is logged and reported under the check title.
                RalmeDor.App.Infrastructure.Services.UsefulnessValidationRunner.RunValidation(
                    story: Card.VideoStory,
                    card: Card,
                    writelog: msg => Log(msg));
            }
            catch (Exception ex)
            {
                Log($"CreatorFlowPanel_HonestyRequested failed: {ex.Message}");
                MessageBox.Show($"渲染械动检查失败：{ex.Message}", "渲染械动检查", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Follows the same sequence as the creator-flow honesty handler; only the log tags differ.
        /// </summary>
        private async void InlineGmadPanel_HonestyRequested(object? sender, EventArgs e)
        {
            try
            {
                if (Card?.VideoStory == null)
                {
                    MessageBox.Show("当前创作动作：\n先导入一张图片，再继续整理顺序。\n\n为什么先做这一步：\nCreatorFlow 的主线是: 导入 -> 整理 -> 章节 -> 本地预览 -> 打开画面输出。", "导入入口", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await RalmeDor.App.Infrastructure.Services.LocalRenderWorkflowOrchestrator.AutoResolveAndRenderAsync(Card.VideoStory, Card);
                RefreshCreatorFlowSurface();
                RefreshNlrsInspector();
                Log("[InlineGmadPanel] HonestyRequested -> honesty execution check");
                RalmeDor.App.Infrastructure.Services.UsefulnessValidationRunner.RunValidation(
                    story: Card.VideoStory,
                    card: Card,
                    writelog: msg => Log(msg));
            }
            catch (Exception ex)
            {
                Log($"InlineGmadPanel_HonestyRequested failed: {ex.Message}");
                MessageBox.Show($"渲染械动检查失败：{ex.Message}", "渲染械动检查", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Moves focus to the control for each tab. Import shows its dialog only when a card
        /// exists, and Audio does nothing. Creator, or any unmatched target, opens the creator
        /// dialog. Null-conditional calls skip any control that is null.
        /// </summary>
        private void ApplyCreatorTargetTab(string target)
        {
            try
            {
                switch (target)
                {
                    case TaskRoutedEventArgs.TargetTabImport:
                        if (Card != null)
                            ShowImportSummaryDialog();
                        break;
                    case TaskRoutedEventArgs.TargetTabOrder:
                        ThemeColorsComboBox?.Focus();
                        break;
                    case TaskRoutedEventArgs.TargetTabChapter:
                        TrackDisplayMV1222Button?.Focus();
                        break;
                    case TaskRoutedEventArgs.TargetTabBadge:
                        RightBadgeComboBox?.Focus();
                        break;
                    case TaskRoutedEventArgs.TargetTabPlayback:
                        LyricsFullscreenButton?.Focus();
                        break;
                    case TaskRoutedEventArgs.TargetTabCover:
                        BackgroundImageButton?.Focus();
                        break;
                    case TaskRoutedEventArgs.TargetTabAudio:
                        break;
                    case TaskRoutedEventArgs.TargetTabReady:
                        ShowReadyCheckDialog();
                        break;
                    case TaskRoutedEventArgs.TargetTabLocalPreview:
                        FocusLocalPreview();
                        break;
                    case TaskRoutedEventArgs.TargetTabOpeningOutput:
                        FocusRuntimeHost();
                        break;
                    case TaskRoutedEventArgs.TargetTabCreator:
                    default:
                        ShowCreatorDialog();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log($"ApplyCreatorTargetTab failed: {ex.Message}");
            }
        }
        public event EventHandler? BackRequested;
        private LegacyEntryRouter? _legacyRouter;
        /// <summary>
        /// Each call replaces the router with one built from the given source and content builder.
        /// </summary>
        public void SetLegacyRouter(RalmeDor.App.Features.CreatorFlow.LegacyEntrySource source, Func<RalmeDor.App.Features.CreatorFlow.LegacyEntrySource, LegacyEntryContent> legacyContentBuilder) => _legacyRouter = new LegacyEntryRouter(source, legacyContentBuilder);
        private void TrackDisplayMV1222Button_Click(object sender, RoutedEventArgs e)
        {
            Log("TrackDisplayMV12222Button_Click");

            // The strip dialog gets this view as its host before it is shown. It receives the
            // floating host through the callback passed to FloatingHost.Show.
            var dlg = new VideoStoryStrip(Card);
            dlg.SetHost(this);
            FloatingHost.Show(this, "条", dlg, floatingHost => dlg.AttachFloatingHost(floatingHost));
        }
        private void LyricsFullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            Log("LyricsFullscreenButton_Click");
            ShowLyricsFullscreenDialog();
        }
        private void TextFullScreenControl70Button_Click(object sender, RoutedEventArgs e)
        {
            Log("TextFullScreenControl70Button_Click");
            ShowTextFullScreenControl70Dialog();
        }
        private void BackgroundImageButton_Click(object sender, RoutedEventArgs e)
        {
            Log("BackgroundImageButton_Click");
            // With a story, the legacy background video options get the first chance and end the
            // click when they open. Otherwise, or with no story, the cover picker opens with the
            // story, which may be null.
            var story = Card?.VideoStory;
            if (story != null)
            {
                if (TryOpenLegacyBackgroundVideoOptions()) return;
            }
            OpenVideoStoryCoverPicker(story);
        }
        private void AudioControlButton_Click(object sender, RoutedEventArgs e)
        {
            Log("AudioControlButton_Click");
            // Cards with a video story go to the creator dialog instead of the audio dialog.
            if (Card?.VideoStory != null)
            {
                ShowCreatorDialog();
                return;
            }
            ShowAudioControlDialog();
        }
        /// <summary>
        /// Null when there is no card; otherwise the card's own lyric collection.
        /// </summary>
        private ObservableCollection<RalmeDor.Core.Obdemex.Models.Lyric.LyricLine>? _Lyrics => Card?.Lyrics;
    }
}
