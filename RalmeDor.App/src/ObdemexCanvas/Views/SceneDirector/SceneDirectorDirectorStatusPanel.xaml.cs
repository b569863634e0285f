/*
 * Fills a scene-director status panel from one summary object and reports the user's picks on beat
 * and transition buttons back out through two events. Apply hands each part of the summary to its
 * own helper in a fixed order: header, guidance, script beats, transitions, command center, and
 * then the headline fields. Each row has four slots, so up to four beat zones and four transition
 * slots get buttons. Each button keeps its zone or slot in Tag, and the click handlers raise
 * events with that Tag. Tones and health levels pick solid brushes from fixed RGB values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using RalmeDor.App.Features.SceneDirector.DirectorPolish;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    public partial class SceneDirectorDirectorStatusPanel : UserControl
    {
        /// <summary>
        /// Holds the zones from the last Apply; ApplyScriptBeats swaps a null list for an empty
        /// one, so lookups by index return null rather than throwing.
        /// </summary>
        private IReadOnlyList<SceneDirectorScriptBeatZone> _scriptBeatZones = new List<SceneDirectorScriptBeatZone>();
        /// <summary>
        /// Holds the slots from the last Apply; the closest-slot hint searches this whole list, not
        /// just the four slots that get buttons.
        /// </summary>
        private IReadOnlyList<SceneDirectorTransitionBrainSlot> _transitionSlots = new List<SceneDirectorTransitionBrainSlot>();

        public SceneDirectorDirectorStatusPanel()
        {
            // Builds the named elements from the XAML, which every Apply helper writes to, so
            // Apply only works after this has run.
            InitializeComponent();
        }

        public event EventHandler<SceneDirectorScriptBeatZone>? ScriptBeatSelected;
        public event EventHandler<SceneDirectorTransitionBrainSlot>? TransitionBoundarySelected;

        /// <summary>
        /// The summary and each part it holds must be non-null, since every helper reads their
        /// members directly; each call overwrites everything the previous call showed.
        /// </summary>
        public void Apply(SceneDirectorDirectorStatusSummary summary)
        {
            ApplyHeader(summary.CoreBrain);
            ApplyGuidance(summary.Guidance);
            ApplyScriptBeats(summary.ScriptBeats);
            ApplyTransitionBrain(summary.TransitionBrain);
            ApplyCommandCenter(summary.CommandCenter);
            ApplyAdvanced(summary);
        }

        /// <summary>
        /// The caption texts are blanked on each call, while the caption border still takes its
        /// colour from the caption contract.
        /// </summary>
        private void ApplyHeader(SceneDirectorCoreBrainSummary brain)
        {
            ShotHealthTitleText.Text = brain.HealthTitle;
            ShotHealthDetailText.Text = brain.HealthDetail;
            PrimaryIntentText.Text = $"Intent: {brain.PrimaryIntent}";
            VariantText.Text = $"Variant: {brain.BestVariant}";
            CaptionContractTitleText.Text = string.Empty;
            CaptionRiskText.Text = string.Empty;

            // One health brush is shared by the health border and the variant chip so both show
            // the same state.
            var healthBrush = ResolveHealthBrush(brain.HealthLevel);
            ShotHealthBorder.BorderBrush = healthBrush;
            VariantChip.BorderBrush = healthBrush;
            CaptionContractBorder.BorderBrush = ResolveCaptionBrush(brain.CaptionContract);
        }

        private void ApplyGuidance(SceneDirectorDirectorGuidance guidance)
        {
            DirectorGuidanceTitleText.Text = guidance.Title;
            DirectorGuidanceBodyText.Text = guidance.Body;
            DirectorGuidanceActionText.Text = guidance.ActionHint;
            var brush = ResolveGuidanceBrush(guidance.Tone);
            DirectorGuidanceAccent.Background = brush;
            DirectorGuidanceBorder.BorderBrush = brush;
        }

        private void ApplyScriptBeats(SceneDirectorScriptBeatSummary beats)
        {
            ScriptBeatTitleText.Text = beats.Title;
            ScriptBeatDetailText.Text = beats.Detail;
            ScriptBeatActionText.Text = beats.ActionHint;
            // Only the first four zones get buttons; a list of six leaves the last two off the
            // panel.
            _scriptBeatZones = beats.Zones ?? new List<SceneDirectorScriptBeatZone>();
            ApplyBeatButton(BeatButtonOne, _scriptBeatZones.ElementAtOrDefault(0));
            ApplyBeatButton(BeatButtonTwo, _scriptBeatZones.ElementAtOrDefault(1));
            ApplyBeatButton(BeatButtonThree, _scriptBeatZones.ElementAtOrDefault(2));
            ApplyBeatButton(BeatButtonFour, _scriptBeatZones.ElementAtOrDefault(3));
        }

        private static void ApplyBeatButton(Button button, SceneDirectorScriptBeatZone? zone)
        {
            // A missing zone collapses the button and clears its Tag, so a stray click on it
            // raises nothing.
            if (zone == null)
            {
                button.Visibility = Visibility.Collapsed;
                button.Tag = null;
                button.Content = string.Empty;
                return;
            }

            button.Visibility = Visibility.Visible;
            button.Tag = zone;
            // Label is the role plus the start time to one decimal, so a zone starting at 12.34
            // seconds shows its role followed by 12.3s.
            button.Content = $"{zone.RoleLabel} {zone.StartSeconds:0.0}s";
            button.ToolTip = null;
        }

        private void OnScriptBeatClick(object sender, RoutedEventArgs e)
        {
            // The zone comes from the button's Tag, set in ApplyBeatButton, so the event carries
            // the zone object that was applied.
            if (sender is Button button && button.Tag is SceneDirectorScriptBeatZone zone)
                ScriptBeatSelected?.Invoke(this, zone);
        }

        private void ApplyTransitionBrain(SceneDirectorTransitionBrainSummary transitionBrain)
        {
            TransitionBrainTitleText.Text = transitionBrain.Title;
            TransitionBrainDetailText.Text = transitionBrain.Detail;
            TransitionBrainActionText.Text = transitionBrain.ActionHint;
            _transitionSlots = transitionBrain.Slots ?? new List<SceneDirectorTransitionBrainSlot>();
            ApplyTransitionButton(TransitionButtonOne, _transitionSlots.ElementAtOrDefault(0));
            ApplyTransitionButton(TransitionButtonTwo, _transitionSlots.ElementAtOrDefault(1));
            ApplyTransitionButton(TransitionButtonThree, _transitionSlots.ElementAtOrDefault(2));
            ApplyTransitionButton(TransitionButtonFour, _transitionSlots.ElementAtOrDefault(3));
            // Show the closest slot's metadata in the hint chips
            var closest = _transitionSlots.FirstOrDefault(x => x.IsClosest) ?? _transitionSlots.FirstOrDefault();
            TransitionHintTextOne.Text = closest == null ? "Duration —" : $"Duration {closest.DurationLabel} · {closest.StrengthLabel}";
            TransitionHintTextTwo.Text = closest == null ? "Direction —" : $"Direction {closest.DirectionHint}";
        }

        private static void ApplyTransitionButton(Button button, SceneDirectorTransitionBrainSlot? slot)
        {
            // Same collapse-and-clear rule as beat buttons: an empty slot hides its button and
            // drops its Tag.
            if (slot == null)
            {
                button.Visibility = Visibility.Collapsed;
                button.Tag = null;
                button.Content = string.Empty;
                return;
            }
            button.Visibility = Visibility.Visible;
            button.Tag = slot;
            button.Content = slot.ButtonLabel;
            button.ToolTip = null;
        }

        private void OnTransitionBoundaryClick(object sender, RoutedEventArgs e)
        {
            // Raises TransitionBoundarySelected only for a button whose Tag holds a slot, which
            // ApplyTransitionButton sets only on visible buttons.
            if (sender is Button button && button.Tag is SceneDirectorTransitionBrainSlot slot)
                TransitionBoundarySelected?.Invoke(this, slot);
        }

        private void ApplyCommandCenter(SceneDirectorCommandCenterSummary command)
        {
            CommandSelectionTitleText.Text = command.SelectionTitle;
            CommandSelectionDetailText.Text = command.SelectionDetail;
            ActionTextOne.Text = command.PrimaryAction;
            ActionTextTwo.Text = command.SecondaryAction;
            ActionTextThree.Text = command.TertiaryAction;
            // The safety chips are always given an empty list here, so all four get the Empty
            // chip's label and tone.
            ApplySafety(Array.Empty<SceneDirectorCommandChip>());
            ApplyLayers(command.ActiveLayers);
        }

        /// <summary>
        /// Copies the summary's top-level text fields into the advanced section, one field to each
        /// TextBlock.
        /// </summary>
        private void ApplyAdvanced(SceneDirectorDirectorStatusSummary summary)
        {
            DirectorStatusTitleText.Text = summary.Headline;
            DirectorStatusDetailText.Text = summary.Detail;
            DirectorSelectionText.Text = summary.SelectionLabel;
            DirectorLayerText.Text = summary.LayerStatus;
            DirectorShortcutHintText.Text = summary.ShortcutHint;
        }

        private void ApplySafety(IReadOnlyList<SceneDirectorCommandChip> chips)
        {
            ApplyChip(SafetyChipOne, SafetyTextOne, chips.ElementAtOrDefault(0));
            ApplyChip(SafetyChipTwo, SafetyTextTwo, chips.ElementAtOrDefault(1));
            ApplyChip(SafetyChipThree, SafetyTextThree, chips.ElementAtOrDefault(2));
            ApplyChip(SafetyChipFour, SafetyTextFour, chips.ElementAtOrDefault(3));
        }

        /// <summary>
        /// The first layer row stays visible even with no layers and then shows a neutral "No
        /// active layer" label; rows two to four collapse when there is nothing to show.
        /// </summary>
        private void ApplyLayers(IReadOnlyList<SceneDirectorCommandChip> layers)
        {
            ApplyLayer(LayerTextOne, layers.ElementAtOrDefault(0), keepVisible: true);
            ApplyLayer(LayerTextTwo, layers.ElementAtOrDefault(1), keepVisible: false);
            ApplyLayer(LayerTextThree, layers.ElementAtOrDefault(2), keepVisible: false);
            ApplyLayer(LayerTextFour, layers.ElementAtOrDefault(3), keepVisible: false);
        }

        private static void ApplyChip(Border border, TextBlock text, SceneDirectorCommandChip? chip)
        {
            var resolved = chip ?? SceneDirectorCommandChip.Empty;
            // The border is collapsed on every call, whatever the chip holds, though its text and
            // colours are still set.
            border.Visibility = Visibility.Collapsed;
            text.Text = resolved.Label;
            var brush = ResolveChipBrush(resolved.Tone);
            border.BorderBrush = brush;
            text.Foreground = brush;
            // The background reuses the tone's RGB at alpha 42 of 255; a Warning chip, for
            // example, gets ARGB 42, 255, 203, 99. The cast holds because ResolveChipBrush returns
            // only BrushFrom results, which are SolidColorBrush.
            border.Background = new SolidColorBrush(Color.FromArgb(42,
                ((SolidColorBrush)brush).Color.R,
                ((SolidColorBrush)brush).Color.G,
                ((SolidColorBrush)brush).Color.B));
        }

        private static void ApplyLayer(TextBlock text, SceneDirectorCommandChip? chip, bool keepVisible)
        {
            // A null chip is shown only in a keepVisible row, where it falls back to a neutral
            // placeholder label.
            if (chip == null && !keepVisible)
            {
                text.Visibility = Visibility.Collapsed;
                return;
            }
            var resolved = chip ?? new SceneDirectorCommandChip("No active layer", SceneDirectorCommandChipTone.Neutral);
            text.Visibility = Visibility.Visible;
            text.Text = resolved.Label;
            text.Foreground = ResolveChipBrush(resolved.Tone);
        }

        private static Brush ResolveHealthBrush(SceneDirectorShotHealthLevel level)
        {
            // Any level not listed, including ones added to the enum later, falls to the last
            // arm's brush.
            return level switch
            {
                SceneDirectorShotHealthLevel.Ready => BrushFrom(78, 246, 165),
                SceneDirectorShotHealthLevel.CaptionRisk => BrushFrom(255, 203, 99),
                SceneDirectorShotHealthLevel.Busy => BrushFrom(255, 105, 105),
                SceneDirectorShotHealthLevel.NeedsImpact => BrushFrom(122, 88, 255),
                _ => BrushFrom(71, 222, 255)
            };
        }

        /// <summary>
        /// Checks run in order: a disabled contract gets the muted brush whatever its safe-zone
        /// flag says; an enabled contract without a safe zone gets the same RGB as CaptionRisk.
        /// </summary>
        private static Brush ResolveCaptionBrush(SceneDirectorCaptionVisualContract contract)
        {
            if (!contract.IsEnabled)
            {
                return BrushFrom(143, 164, 217);
            }

            if (!contract.SafeZoneEnabled)
            {
                return BrushFrom(255, 203, 99);
            }

            return BrushFrom(78, 246, 165);
        }

        private static Brush ResolveGuidanceBrush(SceneDirectorDirectorGuidanceTone tone)
        {
            // Any tone other than Ready, Try or Warning falls to the last arm, which uses the same
            // RGB as the NeedsImpact health level.
            return tone switch
            {
                SceneDirectorDirectorGuidanceTone.Ready => BrushFrom(78, 246, 165),
                SceneDirectorDirectorGuidanceTone.Try => BrushFrom(71, 222, 255),
                SceneDirectorDirectorGuidanceTone.Warning => BrushFrom(255, 203, 99),
                _ => BrushFrom(122, 88, 255)
            };
        }

        private static Brush ResolveChipBrush(SceneDirectorCommandChipTone tone)
        {
            // Unlisted tones, such as the Neutral tone used for the empty-layer placeholder, get
            // the last arm's brush.
            return tone switch
            {
                SceneDirectorCommandChipTone.Good => BrushFrom(78, 246, 165),
                SceneDirectorCommandChipTone.Warning => BrushFrom(255, 203, 99),
                SceneDirectorCommandChipTone.Strong => BrushFrom(71, 222, 255),
                _ => BrushFrom(180, 198, 247)
            };
        }

        /// <summary>
        /// A new brush is built on each call, so panels never share or change one brush instance.
        /// </summary>
        private static SolidColorBrush BrushFrom(byte r, byte g, byte b) =>
            new SolidColorBrush(Color.FromRgb(r, g, b));
    }
}
