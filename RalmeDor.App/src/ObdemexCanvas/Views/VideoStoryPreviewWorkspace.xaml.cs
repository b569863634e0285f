using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.ObdemexCanvas.Views.Components.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views;

/// <summary>
/// Full preview surface from the approved VideoStoryCard design: preview element, issues panel,
/// transport controls, mute/status controls, NLRS scrub slider, and inline GMAD panel.
/// All interactions are relayed to the owner VideoStoryCardView.
/// </summary>
public partial class VideoStoryPreviewWorkspace : UserControl
{
    public VideoStoryPreviewWorkspace()
    {
        // The Part properties return null until this has run.
        InitializeComponent();
    }

    /// <summary>Gets the main border element for touch-layout scaling.</summary>
    public Border PreviewBorderPart => PreviewBorder;

    /// <summary>Gets the issues toggle button.</summary>
    public System.Windows.Controls.Primitives.ToggleButton IssuesTogglePart => IssuesToggle;

    /// <summary>Gets the glow overlay image element.</summary>
    public System.Windows.Controls.Image PreviewGlowOverlayPart => PreviewGlowOverlay;

    /// <summary>Gets the media preview element.</summary>
    public System.Windows.Controls.MediaElement PreviewMediaElementPart => PreviewMediaElement;

    /// <summary>Gets the issues panel border element.</summary>
    public Border IssuesPanelPart => IssuesPanel;

    /// <summary>Gets the mute toggle button.</summary>
    public System.Windows.Controls.Primitives.ToggleButton MuteTogglePart => MuteToggle;

    /// <summary>Gets the preview status text block.</summary>
    public TextBlock PreviewStatusTextPart => PreviewStatusText;

    /// <summary>Gets the NLRS scrub slider element.</summary>
    public Slider NlrsScrubSliderPart => NlrsScrubSlider;

    /// <summary>Gets the inline GMAD panel control.</summary>
    public VideoStoryGmadPanel InlineGmadPanelPart => InlineGmadPanel;

    /// <summary>Gets the inline system status panel control.</summary>
    public VideoStorySystemStatusPanel InlineSystemStatusPanelPart => InlineSystemStatusPanel;

    /// <summary>Gets the inline execution summary panel control.</summary>
    public VideoStoryExecutionSummaryPanel InlineExecutionSummaryPanelPart => InlineExecutionSummaryPanel;

    /// <summary>Gets the inline transcript readiness panel control.</summary>
    public TranscriptReadinessPanel InlineTranscriptReadinessPanelPart => InlineTranscriptReadinessPanel;

    /// <summary>Gets the inline repair action list panel control.</summary>
    public RepairActionList InlineRepairActionListPart => InlineRepairActionList;

    /// <summary>
    /// Walks up from this control to the enclosing VideoStoryCardView and returns null when there
    /// is none. The owner is looked up again on every event and never cached, so the control always
    /// reports to the card that currently hosts it.
    /// </summary>
    private VideoStoryCardView? FindOwner()
    {
        DependencyObject? current = this;
        while (current is not null)
        {
            if (current is VideoStoryCardView owner)
                return owner;

            // Falls back to the logical parent when there is no visual parent, so the walk keeps
            // going where the visual chain is broken and ends only when both are null.
            current = VisualTreeHelper.GetParent(current)
                      ?? LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Every handler relays through the null-conditional operator. If there is no owner card the
    /// event is simply dropped: nothing is thrown and e.Handled is left unchanged.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs e) => FindOwner()?.RelayPreviewDragOver(sender, e);
    private void OnDrop(object sender, DragEventArgs e) => FindOwner()?.RelayPreviewDrop(sender, e);
    private void OnHelpAwarePanelMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => FindOwner()?.RelayHelpAwarePanelMouseEnter(sender, e);
    private void OnHelpAwarePanelMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => FindOwner()?.RelayHelpAwarePanelMouseLeave(sender, e);
    private void OnToggleIssues(object sender, RoutedEventArgs e) => FindOwner()?.RelayToggleIssues(sender, e);
    private void OnPrevClip(object sender, RoutedEventArgs e) => FindOwner()?.RelayPrevClip(sender, e);
    private void OnNextClip(object sender, RoutedEventArgs e) => FindOwner()?.RelayNextClip(sender, e);
    private void OnPlay(object sender, RoutedEventArgs e) => FindOwner()?.RelayPlay(sender, e);
    private void OnPause(object sender, RoutedEventArgs e) => FindOwner()?.RelayPause(sender, e);
    private void OnStop(object sender, RoutedEventArgs e) => FindOwner()?.RelayStop(sender, e);
    private void OnRestart(object sender, RoutedEventArgs e) => FindOwner()?.RelayRestart(sender, e);
    /// <summary>
    /// Checked and Unchecked are relayed separately, so the card receives the new mute state as two
    /// distinct calls rather than reading IsChecked.
    /// </summary>
    private void OnMuteChecked(object sender, RoutedEventArgs e) => FindOwner()?.RelayMuteChecked(sender, e);
    private void OnMuteUnchecked(object sender, RoutedEventArgs e) => FindOwner()?.RelayMuteUnchecked(sender, e);
    private void OnNlrsScrubValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => FindOwner()?.RelayNlrsScrubValueChanged(sender, e);

    /// <summary>
    /// Only the action key is passed on. The preview and transcript repair requests both go to the
    /// same preview relay, while recovery requests use their own relay.
    /// </summary>
    private void OnInlineRepairActionRequested(object sender, PreviewRepairActionRequestedEventArgs e)
        => FindOwner()?.RelayPreviewRepairActionRequested(e.ActionKey);

    private void OnInlineTranscriptRepairActionRequested(object sender, TranscriptRepairActionRequestedEventArgs e)
        => FindOwner()?.RelayPreviewRepairActionRequested(e.ActionKey);

    private void OnInlineRecoveryRepairActionRequested(object sender, RepairActionRequestedEventArgs e)
        => FindOwner()?.RelayRecoveryRepairActionRequested(e.ActionKey);
}
