/*
 * Turns a story card's motion settings and plan snapshot into plain-English status text, a
 * coloured status badge and up to three blocker reasons, and lets the user edit the card's motion
 * overrides. RefreshFromStory is the single refresh path. It picks one of four displays (no story,
 * disabled, waiting, snapshot) and then syncs the override controls to the card's settings. Each
 * override handler writes into the bound story's Gmad settings, creating defaults when there are
 * none, and then calls RefreshFromStory again. The _updatingControls flag separates programmatic
 * control syncing from user edits, so syncing never writes back into the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.Features.Story.Animation;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views;

public partial class VideoStoryGmadPanel : UserControl
{
    /// <summary>
    /// Items for the family override combo, in display order. None comes first and means no forced
    /// family; the selection handler also maps any non-family selection to None.
    /// </summary>
    private static readonly GmadActionFamily[] FamilyOverrideOptions =
    {
        GmadActionFamily.None,
        GmadActionFamily.EyeBlink,
        GmadActionFamily.GazeShift,
        GmadActionFamily.MouthMovement,
        GmadActionFamily.SmileChange,
        GmadActionFamily.HeadTurn,
        GmadActionFamily.HairSway,
        GmadActionFamily.ClothFlutter,
        GmadActionFamily.CrackSpread,
        GmadActionFamily.InnerGlow,
        GmadActionFamily.WaterRipple,
        GmadActionFamily.FlameBurst,
        GmadActionFamily.LightFlicker,
        GmadActionFamily.AuraPulse,
        GmadActionFamily.SmokeFogDrift,
        GmadActionFamily.DustDrift,
        GmadActionFamily.CreatureMotion
    };

    /// <summary>
    /// Items for the target override combo; None means no locked target, the same as an empty
    /// selection in the handler.
    /// </summary>
    private static readonly GmadTargetKind[] TargetOverrideOptions =
    {
        GmadTargetKind.None,
        GmadTargetKind.HumanFace,
        GmadTargetKind.HumanHair,
        GmadTargetKind.HumanClothing,
        GmadTargetKind.EnvironmentSurface,
        GmadTargetKind.WaterSurface,
        GmadTargetKind.LightSource
    };

    /// <summary>
    /// Evaluated once per refresh, and only when a snapshot with an extraction exists; its result
    /// decides the guarded state and which blocker reasons are added.
    /// </summary>
    private readonly GmadFamilyAvailabilityService _availability = new();
    /// <summary>
    /// True only while ApplyOverrideUi assigns control values. Every override handler except the
    /// reset button returns early while it is set, so syncing does not feed back into the story
    /// settings or start another refresh.
    /// </summary>
    private bool _updatingControls;

    /// <summary>
    /// Loaded and DataContextChanged both run the same two steps. A panel that gets its data
    /// context before it is loaded is therefore still filled in once it appears.
    /// </summary>
    public VideoStoryGmadPanel()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        DataContextChanged += OnPanelDataContextChanged;
    }

    /// <summary>
    /// Item sources are ensured before the refresh so that the SelectedItem assignments in
    /// ApplyOverrideUi have items to select.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        EnsureOverrideSources();
        RefreshFromCurrentDataContext();
    }

    private void OnPanelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        EnsureOverrideSources();
        RefreshFromCurrentDataContext();
    }

    /// <summary>
    /// Checks run in a fixed order: no story, motion disabled, no usable snapshot, then the full
    /// snapshot display. Every path ends by syncing the override controls, and a null story shows
    /// the default settings.
    /// </summary>
    public void RefreshFromStory(VideoStoryCardData story, StoryRevealSessionState? session = null)
    {
        if (story is null)
        {
            ApplyWaitingState(
                summary: "Waiting for a story.",
                cue: "No strong visual clue yet.",
                family: "No trusted motion idea yet.",
                target: "The focus area still needs clearer proof.",
                timing: "Timing will appear once the story is ready.",
                reasons: new[] { "Create or load a story so the system can read the images." });

            ApplyOverrideUi(null);
            return;
        }

        // The property pattern only matches a non-null Gmad with Enabled false. A card whose Gmad
        // is null is treated as enabled and falls through.
        if (story.Gmad is { Enabled: false })
        {
            ApplyDisabledState();
            ApplyOverrideUi(story);
            return;
        }

        // Prefers the preview snapshot, and uses either snapshot only if its Extraction is
        // non-null. For example, a preview snapshot with a null Extraction and a plan snapshot
        // with one selects the plan snapshot. A null session yields null.
        var snapshot = session?.PreviewGmadPlanSnapshot?.Extraction is not null
            ? session.PreviewGmadPlanSnapshot
            : session?.GmadPlanSnapshot?.Extraction is not null
                ? session.GmadPlanSnapshot
                : null;

        // Reached when there is no session or neither snapshot has an extraction.
        if (snapshot is null || snapshot.Extraction is null)
        {
            ApplyWaitingState(
                summary: "Waiting for the first motion read.",
                cue: "No strong visual clue yet.",
                family: "No trusted motion idea yet.",
                target: "The focus area still needs clearer proof.",
                timing: "Timing will appear after the first story read.",
                reasons: new[] { "Build or refresh the story plan so preview and render can share one motion contract." });

            ApplyOverrideUi(story);
            return;
        }

        // The panel shows the preview plan, so availability is never evaluated as a render plan.
        var availability = _availability.Evaluate(
            story,
            session,
            session?.PreviewPlan,
            snapshot,
            isRenderPlan: false);

        ApplySnapshotState(snapshot, availability);
        ApplyOverrideUi(story);
    }

    private void RefreshFromCurrentDataContext()
    {
        // No session is passed here, so for an enabled story this path always lands on the
        // "Waiting for the first motion read" display.
        var story = ResolveBoundStory();
        RefreshFromStory(story);
    }

    private VideoStoryCardData? ResolveBoundStory()
    {
        // Yields null unless the DataContext is an ObdemexCardData, and null leads to the "Waiting
        // for a story" display.
        return (DataContext as ObdemexCardData)?.VideoStory;
    }

    private void EnsureOverrideSources()
    {
        // Assigns each source only when it is missing, so the repeated calls from Loaded and
        // DataContextChanged never replace the collection.
        if (FamilyOverrideCombo.ItemsSource is null)
            FamilyOverrideCombo.ItemsSource = FamilyOverrideOptions;

        if (TargetOverrideCombo.ItemsSource is null)
            TargetOverrideCombo.ItemsSource = TargetOverrideOptions;
    }

    /// <summary>
    /// The disabled display ignores any snapshot or session and always shows a single reason.
    /// </summary>
    private void ApplyDisabledState()
    {
        ApplyStatusVisual("Disabled", "#FF9099A6");
        ZoneBadgeText.Text = "Step • disabled";
        SummaryText.Text = "Story motion is turned off for this card.";
        CueText.Text = "Cue extraction is skipped because story motion is disabled.";
        FamilyText.Text = "No motion idea is active while disabled.";
        TargetText.Text = "The focus area is not being tracked while disabled.";
        TimingText.Text = "Timing is paused while disabled.";
        BlockedReasonsList.ItemsSource = new[]
        {
            "Enable story motion again if you want preview and render to share the same motion read."
        };
    }

    private void ApplyWaitingState(
        string summary,
        string cue,
        string family,
        string target,
        string timing,
        IEnumerable<string> reasons)
    {
        ApplyStatusVisual("Waiting", "#FFFFD27A");
        ZoneBadgeText.Text = "Step • none";
        SummaryText.Text = summary;
        CueText.Text = cue;
        FamilyText.Text = family;
        TargetText.Text = target;
        TimingText.Text = timing;
        // Materialised so the list binds to a fixed array instead of re-running a lazy sequence.
        BlockedReasonsList.ItemsSource = reasons.ToArray();
    }

    private void ApplySnapshotState(
        GmadPlanSnapshot snapshot,
        GmadFamilyAvailabilitySnapshot availability)
    {
        // Guarded if any one check fails: the plan is not actionable, the target certainty is at
        // or below LowConfidenceHeuristic in the enum's numeric order, or render trust is
        // GuardedPreview or Blocked. Only when all three pass does the badge read "Actionable" in
        // green.
        var guarded = !snapshot.IsActionable ||
                      availability.TargetCertainty <= GmadVisualTargetCertaintyState.LowConfidenceHeuristic ||
                      availability.RenderTrust is GmadRenderTrustState.GuardedPreview or GmadRenderTrustState.Blocked;

        ApplyStatusVisual(
            guarded ? "Guarded" : "Actionable",
            guarded ? "#FFFFD27A" : "#FF7FE0B4");

        ZoneBadgeText.Text = $"Step • {FriendlyZone(snapshot.Resolution.Zone)}";
        // When guarded, the summary, family and target lines are replaced by cautious fixed text.
        // The cue and timing lines are still built, but take the guarded flag into account.
        SummaryText.Text = guarded
            ? "The system found a possible motion idea, but it still needs cleaner proof before it can be trusted."
            : BuildPlainEnglishSummary(snapshot);

        CueText.Text = BuildCueText(snapshot, guarded);
        FamilyText.Text = guarded ? "No trusted motion idea yet." : BuildFamilyText(snapshot);
        TargetText.Text = guarded ? "The focus area still needs clearer proof." : BuildTargetText(snapshot);
        TimingText.Text = BuildTimingText(snapshot, guarded);

        // BuildBlockedReasons already caps the list at three entries.
        BlockedReasonsList.ItemsSource = BuildBlockedReasons(snapshot, availability, guarded).ToArray();
    }

    /// <summary>
    /// The try/finally clears _updatingControls even if a control setter throws, so later user
    /// edits are not silently ignored.
    /// </summary>
    private void ApplyOverrideUi(VideoStoryCardData? story)
    {
        _updatingControls = true;
        try
        {
            var settings = story?.Gmad ?? GmadCardSettings.CreateDefaults();

            // Each control is null-checked before use, and a missing control is simply skipped.
            if (AllowAmbientCarryCheckBox is not null)
                AllowAmbientCarryCheckBox.IsChecked = settings.AllowAmbientCarry;

            if (ForceAmbientOnlyCheckBox is not null)
                ForceAmbientOnlyCheckBox.IsChecked = settings.ForceAmbientOnly;

            if (PreferWeakerFallbackCheckBox is not null)
                PreferWeakerFallbackCheckBox.IsChecked = settings.PreferWeakerFallback;

            // A stored scale below zero shows as 1x, so an invalid value never displays a
            // negative slider. Assigning Value here raises ValueChanged, which the
            // _updatingControls flag keeps from writing back.
            if (ManualIntensitySlider is not null)
                ManualIntensitySlider.Value = settings.ManualIntensityScale < 0d
                    ? 1d
                    : settings.ManualIntensityScale;

            // Set directly because assigning an unchanged slider Value raises no ValueChanged, and
            // then OnManualIntensityChanged would not update the label.
            if (ManualIntensityText is not null && ManualIntensitySlider is not null)
                ManualIntensityText.Text = $"{ManualIntensitySlider.Value:0.00}x";

            if (FamilyOverrideCombo is not null)
                FamilyOverrideCombo.SelectedItem = settings.ForcedFamily;

            if (TargetOverrideCombo is not null)
                TargetOverrideCombo.SelectedItem = settings.LockedTarget;
        }
        finally
        {
            _updatingControls = false;
        }
    }

    /// <summary>
    /// A timing veto takes precedence over everything else. Next comes the no-family case, which is
    /// worded by whether the plan status is AmbientOnly. Otherwise a sentence is built: for
    /// example, family HairSway, label "HumanHair" and peak 1.5 give "The system plans Hair sway
    /// near HumanHair around 1.50s."
    /// </summary>
    private static string BuildPlainEnglishSummary(GmadPlanSnapshot snapshot)
    {
        if (!snapshot.Timing.IsApproved)
        {
            return string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason)
                ? "The system did not approve a visible motion yet."
                : SimplifyReason(snapshot.Timing.VetoReason);
        }

        if (snapshot.Resolution.PrimaryFamily == GmadActionFamily.None)
        {
            return snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly
                ? "The system stayed gentle because no stronger motion was safe enough to approve."
                : "The system did not find a trustworthy visible motion yet.";
        }

        return
            $"The system plans {FriendlyFamily(snapshot.Resolution.PrimaryFamily)} near {FriendlyTarget(snapshot.TargetBinding.DisplayLabel)} around {snapshot.Timing.PeakSeconds:0.00}s.";
    }

    private static string BuildCueText(GmadPlanSnapshot snapshot, bool guarded)
    {
        // Picks the highest-scoring cue and tolerates a null Extraction or Cues list. Because
        // OrderByDescending is stable, the first of several equal scores wins.
        var strongest = snapshot.Extraction?.Cues?.OrderByDescending(x => x.Score).FirstOrDefault();
        if (strongest is null)
        {
            return guarded
                ? "The current image hint is still too weak or too broad."
                : "No direct clue survived extraction.";
        }

        // Only whether a cue exists affects the text; the cue itself is not shown, and the target
        // wording comes from the target binding.
        return guarded
            ? "The strongest clue is still too weak to lock the motion safely."
            : $"The strongest clue points toward {FriendlyTarget(snapshot.TargetBinding.DisplayLabel)}.";
    }

    private static string BuildFamilyText(GmadPlanSnapshot snapshot)
    {
        // Same None handling as the summary, so an ambient-only plan reads "Gentle carry only".
        if (snapshot.Resolution.PrimaryFamily == GmadActionFamily.None)
        {
            return snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly
                ? "Gentle carry only"
                : "No trusted motion idea yet.";
        }

        // A support family is appended only when the primary family is set.
        if (snapshot.Resolution.SupportFamily != GmadActionFamily.None)
        {
            return
                $"{FriendlyFamily(snapshot.Resolution.PrimaryFamily)} + support {FriendlyFamily(snapshot.Resolution.SupportFamily)}";
        }

        return FriendlyFamily(snapshot.Resolution.PrimaryFamily);
    }

    private static string BuildTargetText(GmadPlanSnapshot snapshot)
    {
        return FriendlyTarget(snapshot.TargetBinding.DisplayLabel);
    }

    /// <summary>
    /// A veto outranks the guarded flag. Otherwise, for example, start 0.5, peak 1.2 and end 2.0
    /// give "Starts 0.50s • peaks 1.20s • clears 2.00s", while a guarded plan shows only the
    /// start-to-end window.
    /// </summary>
    private static string BuildTimingText(GmadPlanSnapshot snapshot, bool guarded)
    {
        var timing = snapshot.Timing;
        if (!timing.IsApproved)
        {
            return string.IsNullOrWhiteSpace(timing.VetoReason)
                ? "Timing is not approved yet."
                : SimplifyReason(timing.VetoReason);
        }

        return guarded
            ? $"Likely window {timing.StartSeconds:0.00}s → {timing.EndSeconds:0.00}s"
            : $"Starts {timing.StartSeconds:0.00}s • peaks {timing.PeakSeconds:0.00}s • clears {timing.EndSeconds:0.00}s";
    }

    /// <summary>
    /// Reasons are gathered in priority order: guarded-only availability checks first, then the
    /// resolution reason, the resolution's blocked reasons, and finally a timing veto. Because
    /// SimplifyReason maps many raw texts to the same sentence, the case-insensitive Distinct
    /// merges them before Take keeps the first three.
    /// </summary>
    private static IEnumerable<string> BuildBlockedReasons(
        GmadPlanSnapshot snapshot,
        GmadFamilyAvailabilitySnapshot availability,
        bool guarded)
    {
        var reasons = new List<string>();

        // The "is ... or ..." pattern binds tighter than &&, so this reads as guarded AND
        // (GuardedPreview or Blocked).
        if (guarded && availability.RenderTrust is GmadRenderTrustState.GuardedPreview or GmadRenderTrustState.Blocked)
            reasons.Add("Preview and render are not fully aligned yet.");

        if (guarded && availability.TargetCertainty == GmadVisualTargetCertaintyState.BoundsFallback)
            reasons.Add("The system still needs a clearer focus area.");

        if (guarded && availability.TargetCertainty == GmadVisualTargetCertaintyState.LowConfidenceHeuristic)
            reasons.Add("The current focus area is still only a guess.");

        if (guarded && availability.ExecutorAvailability == GmadExecutorAvailabilityState.GuardedFallbackOnly)
            reasons.Add("The current motion cannot be shown clearly enough yet.");

        if (!string.IsNullOrWhiteSpace(snapshot.Resolution.ResolutionReason))
            reasons.Add(SimplifyReason(snapshot.Resolution.ResolutionReason));

        if (snapshot.Resolution.BlockedReasons is not null)
        {
            reasons.AddRange(snapshot.Resolution.BlockedReasons
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(SimplifyReason));
        }

        if (!snapshot.Timing.IsApproved && !string.IsNullOrWhiteSpace(snapshot.Timing.VetoReason))
            reasons.Add(SimplifyReason(snapshot.Timing.VetoReason));

        // The "No blockers" line is added only when no other reason was collected.
        if (reasons.Count == 0)
            reasons.Add("No blockers. Preview and render are reading the same motion path.");

        return reasons
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3);
    }

    /// <summary>
    /// Any value not listed, including None, falls back to its enum name.
    /// </summary>
    private static string FriendlyFamily(GmadActionFamily family)
    {
        return family switch
        {
            GmadActionFamily.EyeBlink => "Eye blink",
            GmadActionFamily.GazeShift => "Gaze shift",
            GmadActionFamily.MouthMovement => "Mouth movement",
            GmadActionFamily.SmileChange => "Smile change",
            GmadActionFamily.HeadTurn => "Head turn",
            GmadActionFamily.HairSway => "Hair sway",
            GmadActionFamily.ClothFlutter => "Cloth flutter",
            GmadActionFamily.CrackSpread => "Crack spread",
            GmadActionFamily.InnerGlow => "Inner glow",
            GmadActionFamily.WaterRipple => "Water ripple",
            GmadActionFamily.FlameBurst => "Flame burst",
            GmadActionFamily.LightFlicker => "Light flicker",
            GmadActionFamily.AuraPulse => "Aura pulse",
            GmadActionFamily.SmokeFogDrift => "Smoke or fog drift",
            GmadActionFamily.DustDrift => "Dust drift",
            GmadActionFamily.CreatureMotion => "Creature motion",
            _ => family.ToString()
        };
    }

    /// <summary>
    /// Each replacement matches anywhere in the label, ignoring case, so "WaterSurface" becomes
    /// "water area". Labels with none of the listed names are returned unchanged.
    /// </summary>
    private static string FriendlyTarget(string? displayLabel)
    {
        if (string.IsNullOrWhiteSpace(displayLabel))
            return "No clear focus area";

        return displayLabel
            .Replace("WaterSurface", "water area", StringComparison.OrdinalIgnoreCase)
            .Replace("EnvironmentSurface", "scene area", StringComparison.OrdinalIgnoreCase)
            .Replace("LightSource", "light source", StringComparison.OrdinalIgnoreCase)
            .Replace("ReflectionRegion", "reflection area", StringComparison.OrdinalIgnoreCase)
            .Replace("DoorOrWindow", "door or window", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zones not listed, and any unknown value, show as "none".
    /// </summary>
    private static string FriendlyZone(GmadNarrativeZone zone)
    {
        return zone switch
        {
            GmadNarrativeZone.HookFirstHalf => "hook",
            GmadNarrativeZone.BuildSecondHalf => "build",
            GmadNarrativeZone.RevealTetsuo => "reveal",
            GmadNarrativeZone.PayoffTetsuo => "payoff",
            GmadNarrativeZone.Ending => "ending",
            _ => "none"
        };
    }

    /// <summary>
    /// The first matching keyword wins. For example, "target heuristic rejected" contains
    /// "heuristic" and so returns the guess message, not the target message. Text with no known
    /// keyword is returned unchanged.
    /// </summary>
    private static string SimplifyReason(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "The system still wants cleaner proof.";

        if (raw.Contains("heuristic", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("fallback", StringComparison.OrdinalIgnoreCase))
        {
            return "The focus area is still only a guess.";
        }

        if (raw.Contains("parity", StringComparison.OrdinalIgnoreCase))
            return "Preview and render are not fully aligned yet.";

        if (raw.Contains("executor", StringComparison.OrdinalIgnoreCase))
            return "The motion cannot be shown clearly enough yet.";

        if (raw.Contains("target", StringComparison.OrdinalIgnoreCase))
            return "The focus area still needs clearer proof.";

        if (raw.Contains("timing", StringComparison.OrdinalIgnoreCase))
            return "The action window still needs cleaner timing.";

        return raw;
    }

    /// <summary>
    /// The status badge shows the text, and its border is coloured with the accent colour.
    /// </summary>
    private void ApplyStatusVisual(string badgeText, string accentHex)
    {
        StatusBadgeText.Text = badgeText;
        StatusBadgeBorder.BorderBrush = CreateBrush(accentHex);
    }

    /// <summary>
    /// Reads all three checkboxes at once, so a change to any one of them rewrites all three
    /// settings. A null IsChecked counts as false.
    /// </summary>
    private void OnOverrideStateChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingControls)
            return;

        if (AllowAmbientCarryCheckBox is null || ForceAmbientOnlyCheckBox is null || PreferWeakerFallbackCheckBox is null)
            return;

        var story = ResolveBoundStory();
        if (story is null)
            return;

        // A card without Gmad settings gets defaults before the user's change is applied on top.
        story.Gmad ??= GmadCardSettings.CreateDefaults();
        story.Gmad.AllowAmbientCarry = AllowAmbientCarryCheckBox.IsChecked == true;
        story.Gmad.ForceAmbientOnly = ForceAmbientOnlyCheckBox.IsChecked == true;
        story.Gmad.PreferWeakerFallback = PreferWeakerFallbackCheckBox.IsChecked == true;

        // The refresh re-syncs the controls under _updatingControls, so the resulting control
        // events do not re-enter this handler.
        RefreshFromStory(story);
    }

    private void OnManualIntensityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the flag check, so programmatic slider changes during
        // syncing still refresh the displayed value.
        if (ManualIntensityText is not null && ManualIntensitySlider is not null)
            ManualIntensityText.Text = $"{ManualIntensitySlider.Value:0.00}x";

        if (_updatingControls)
            return;

        var story = ResolveBoundStory();
        if (story is null)
            return;

        story.Gmad ??= GmadCardSettings.CreateDefaults();
        // The value comes straight from the slider; only the display path clamps negative stored
        // values to 1x.
        story.Gmad.ManualIntensityScale = ManualIntensitySlider?.Value ?? 1d;
        RefreshFromStory(story);
    }

    private void OnFamilyOverrideChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingControls)
            return;

        if (FamilyOverrideCombo is null)
            return;

        var story = ResolveBoundStory();
        if (story is null)
            return;

        story.Gmad ??= GmadCardSettings.CreateDefaults();
        // An empty selection or a non-family item stores None, which clears the forced family.
        story.Gmad.ForcedFamily = FamilyOverrideCombo.SelectedItem is GmadActionFamily family
            ? family
            : GmadActionFamily.None;

        RefreshFromStory(story);
    }

    private void OnTargetOverrideChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingControls)
            return;

        if (TargetOverrideCombo is null)
            return;

        var story = ResolveBoundStory();
        if (story is null)
            return;

        story.Gmad ??= GmadCardSettings.CreateDefaults();
        // Same mapping as the family combo: anything that is not a target kind stores None.
        story.Gmad.LockedTarget = TargetOverrideCombo.SelectedItem is GmadTargetKind target
            ? target
            : GmadTargetKind.None;

        RefreshFromStory(story);
    }

    /// <summary>
    /// Not guarded by _updatingControls, since a click is always a user action. Explicit automatic
    /// values are written into existing settings rather than replacing them, and the following
    /// refresh pushes these values back into the controls.
    /// </summary>
    private void OnResetAutoClicked(object sender, RoutedEventArgs e)
    {
        var story = ResolveBoundStory();
        if (story is null)
            return;

        story.Gmad ??= GmadCardSettings.CreateDefaults();
        story.Gmad.ForcedFamily = GmadActionFamily.None;
        story.Gmad.LockedTarget = GmadTargetKind.None;
        story.Gmad.ForceAmbientOnly = false;
        story.Gmad.PreferWeakerFallback = false;
        story.Gmad.AllowAmbientCarry = true;
        story.Gmad.ManualIntensityScale = 1d;
        // Also clears the suppressed families, which have no control in this panel.
        story.Gmad.SuppressedFamilies.Clear();

        RefreshFromStory(story);
    }

    /// <summary>
    /// A string the BrushConverter cannot parse falls back to a light blue brush instead of
    /// throwing.
    /// </summary>
    private static Brush CreateBrush(string hex)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex)!;
        }
        catch
        {
            return Brushes.LightBlue;
        }
    }
}
