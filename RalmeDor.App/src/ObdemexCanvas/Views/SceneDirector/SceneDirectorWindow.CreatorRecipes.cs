/*
 * Runs the recipe-look panel and the opening offer card inside the Scene Director window. The
 * active recipe comes from a key in the card's metadata, resolved through the recipe registry.
 * UpdateCreatorRecipeLookUi fills the panel's texts and buttons from four things: that recipe, a
 * preview summary built by the composer, a timing-stamp check, and whether recipe-made events are
 * already on the timeline. The offer card and the panel flyout use the same eased slide-and-fade
 * helper, and showing the offer first hides the panel. Dismissing the offer sets a session flag
 * and saves the recipe key in card metadata, which the dismissal check reads later.
 * CaptureRecipeLookUndo keeps one undo snapshot of the timeline, motion settings and metadata.
 */
namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Core.Obdemex.Services;
using Serilog;

public partial class SceneDirectorWindow
{
    /// <summary>
    /// Rebuilds every recipe-look control from the current state. Both branches end in
    /// SetCreatorRecipeLookPanelVisible, so forceVisible decides whether the flyout animates in or
    /// collapses. Each named element is null-checked, so the method still runs when one of them is
    /// absent.
    /// </summary>
    void UpdateCreatorRecipeLookUi(bool forceVisible)
    {
        var recipe = ResolveActiveCreatorRecipe();
        // The style selector is filled with the active key, or with null when no recipe resolves.
        PopulateRecipeLookStyleSelector(recipe?.Key);

        // The main button stays visible in both branches so a style can always be picked.
        if (RecipeLookButton is not null)
        {
            RecipeLookButton.Visibility = Visibility.Visible;
        }

        if (RecipeLookStrengthButton is not null)
        {
            RecipeLookStrengthButton.Visibility = recipe is null ? Visibility.Collapsed : Visibility.Visible;
        }

        UpdateRecipeLookStrengthButton();
        UpdateRecipeLookStrengthFlyoutVisuals();

        // With no recipe, the panel shows a chooser prompt, clears its texts and hides apply,
        // reapply and reset. Undo stays visible whenever a snapshot exists, so an earlier apply
        // can still be rolled back.
        if (recipe is null)
        {
            if (RecipeLookTitleText is not null)
            {
                RecipeLookTitleText.Text = "Choose a recipe look";
            }

            if (RecipeLookStatusText is not null)
            {
                RecipeLookStatusText.Text = "Pick one style below. Obvovo will replace only its own recipe-made events. Your manual Scene Director edits stay safe.";
            }

            if (RecipeLookSummaryText is not null)
            {
                RecipeLookSummaryText.Text = string.Empty;
            }

            if (RecipeLookProfileText is not null)
            {
                RecipeLookProfileText.Text = string.Empty;
            }

            if (RecipeLookDriftBorder is not null)
            {
                RecipeLookDriftBorder.Visibility = Visibility.Collapsed;
            }

            if (RecipeLookDriftText is not null)
            {
                RecipeLookDriftText.Text = string.Empty;
            }

            if (RecipeLookApplyButton is not null)
            {
                RecipeLookApplyButton.Visibility = Visibility.Collapsed;
            }

            if (RecipeLookReapplyButton is not null)
            {
                RecipeLookReapplyButton.Visibility = Visibility.Collapsed;
            }

            if (RecipeLookResetButton is not null)
            {
                RecipeLookResetButton.Visibility = Visibility.Collapsed;
            }

            if (RecipeLookUndoButton is not null)
            {
                RecipeLookUndoButton.Visibility = _lastRecipeLookUndo is null ? Visibility.Collapsed : Visibility.Visible;
            }

            if (RecipeLookButton is not null)
            {
                RecipeLookButton.Content = "Recipe";
            }

            if (RecipeLookPanel is not null)
            {
                RecipeLookPanel.Visibility = Visibility.Visible;
            }

            SetCreatorRecipeLookPanelVisible(forceVisible);
            return;
        }

        var timeline = _sessionController.ActiveTimeline;
        // The look counts as applied only when a timeline exists and at least one of its events is
        // marked by the composer as belonging to this recipe key.
        var alreadyApplied = timeline is not null && HasRecipeLookEvents(recipe.Key);
        var options = BuildRecipeLookOptions();
        // With no timeline yet, the summary comes from a failed result that carries a wait
        // message, so the panel still shows text without calling the composer.
        var preview = timeline is null
            ? SceneDirectorRecipeLookResult.Fail("Scene Director is still opening. Try again in a moment.")
            : _recipeLookComposer.BuildSummary(
                _card,
                _story,
                timeline,
                _sessionController.SessionState.TotalDurationSeconds,
                recipe,
                options);
        var profile = SceneDirectorRecipeLookProfile.Resolve(recipe.Key);
        // Drift is checked only for an applied look. IsRecipeLookTimingChanged also returns false
        // when no stamp has been stored.
        var timingChanged = alreadyApplied && IsRecipeLookTimingChanged();

        if (RecipeLookTitleText is not null)
        {
            RecipeLookTitleText.Text = alreadyApplied
                ? recipe.Title + " look is active"
                : "Apply " + recipe.Title + " look?";
        }

        if (RecipeLookStatusText is not null)
        {
            RecipeLookStatusText.Text = alreadyApplied
                ? "You can refresh, undo or reset only the recipe-made layer. Manual edits stay safe."
                : "Best for " + recipe.BestFor + ". Obvovo places a first pass of effects and transitions you can still edit.";
        }

        if (RecipeLookSummaryText is not null)
        {
            RecipeLookSummaryText.Text = preview.Summary;
        }

        if (RecipeLookDriftBorder is not null)
        {
            RecipeLookDriftBorder.Visibility = timingChanged ? Visibility.Visible : Visibility.Collapsed;
        }

        if (RecipeLookDriftText is not null)
        {
            RecipeLookDriftText.Text = timingChanged
                ? "Timing changed since this look was placed. Refresh recipe look when you want Obvovo to realign its own events."
                : string.Empty;
        }

        if (RecipeLookProfileText is not null)
        {
            RecipeLookProfileText.Text = profile.BuildCreatorLine(options.Strength);
        }

        if (RecipeLookApplyButton is not null)
        {
            RecipeLookApplyButton.Visibility = Visibility.Visible;
            // While an apply is pending, the button reads as queued and is disabled, which blocks
            // a second request. Otherwise its label depends on alreadyApplied.
            RecipeLookApplyButton.Content = _pendingRecipeLookApply is not null
                ? "Queued · waiting preview"
                : alreadyApplied ? "Refresh look" : "Apply look";
            RecipeLookApplyButton.IsEnabled = _pendingRecipeLookApply is null;
        }

        if (RecipeLookReapplyButton is not null)
        {
            RecipeLookReapplyButton.Visibility = alreadyApplied ? Visibility.Visible : Visibility.Collapsed;
        }

        if (RecipeLookResetButton is not null)
        {
            RecipeLookResetButton.Visibility = alreadyApplied ? Visibility.Visible : Visibility.Collapsed;
        }

        if (RecipeLookUndoButton is not null)
        {
            RecipeLookUndoButton.Visibility = _lastRecipeLookUndo is null ? Visibility.Collapsed : Visibility.Visible;
        }

        if (RecipeLookButton is not null)
        {
            RecipeLookButton.Content = alreadyApplied
                ? "Recipe: " + recipe.AccentLabel + " ✓"
                : "Recipe: " + recipe.AccentLabel;
        }

        if (RecipeLookPanel is not null)
        {
            RecipeLookPanel.Visibility = Visibility.Visible;
        }

        SetCreatorRecipeLookPanelVisible(forceVisible);
    }

    void HideCreatorRecipeLookPanel()
    {
        SetCreatorRecipeLookPanelVisible(false);
    }

    /// <summary>
    /// Reads the creatorRecipeKey metadata entry. The key may be null, and the registry's result is
    /// returned as is.
    /// </summary>
    CreatorRecipeDefinition? ResolveActiveCreatorRecipe()
    {
        var recipeKey = TryReadMetadata("creatorRecipeKey");
        return _creatorRecipeRegistry.Resolve(recipeKey);
    }

    bool HasRecipeLookEvents(string recipeKey)
    {
        var timeline = _sessionController.ActiveTimeline;
        // A null timeline and a null event list both give false, because the result is compared
        // with true.
        return timeline?.Events?.Any(x => SceneDirectorRecipeLookComposer.IsRecipeLookEvent(x, recipeKey)) == true;
    }

    /// <summary>
    /// The look counts as dismissed for any recipe once the session flag is set. Otherwise it
    /// counts only when the saved dismissed key equals this recipe's key, ignoring case.
    /// </summary>
    bool IsRecipeLookDismissedForCurrentRecipe(CreatorRecipeDefinition recipe)
    {
        if (_recipeLookDismissedThisSession)
        {
            return true;
        }

        var dismissedKey = TryReadMetadata("creatorRecipeSceneDirectorLookDismissedKey");
        return !string.IsNullOrWhiteSpace(dismissedKey)
            && string.Equals(dismissedKey, recipe.Key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the card has no metadata dictionary or the key is missing. Any stored
    /// value, including an empty one, is returned unchanged.
    /// </summary>
    string? TryReadMetadata(string key)
    {
        if (_card.Metadata is null)
        {
            return null;
        }

        return _card.Metadata.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// FillEmptySpotsOnly is false only when the checkbox exists and is explicitly unchecked. A
    /// missing checkbox or an indeterminate state gives true. Existing recipe events are always set
    /// to be replaced.
    /// </summary>
    SceneDirectorRecipeLookOptions BuildRecipeLookOptions()
    {
        return new SceneDirectorRecipeLookOptions
        {
            Strength = ResolveSelectedRecipeLookStrength(),
            FillEmptySpotsOnly = RecipeLookFillEmptyOnlyCheckBox?.IsChecked != false,
            ReplaceExistingRecipeEvents = true
        };
    }

    SceneDirectorRecipeLookStrength ResolveSelectedRecipeLookStrength()
    {
        return _selectedRecipeLookStrength;
    }

    /// <summary>
    /// Compares the saved stamp with one rebuilt from the story and the session's total duration,
    /// using an exact ordinal match. A blank or missing saved stamp means no change.
    /// </summary>
    bool IsRecipeLookTimingChanged()
    {
        var storedStamp = TryReadMetadata("creatorRecipeSceneDirectorLookTimingStamp");
        if (string.IsNullOrWhiteSpace(storedStamp))
        {
            return false;
        }

        var currentStamp = SceneDirectorRecipeLookComposer.BuildTimingStamp(
            _story,
            _sessionController.SessionState.TotalDurationSeconds);
        return !string.Equals(storedStamp, currentStamp, StringComparison.Ordinal);
    }

    /// <summary>
    /// Overwrites the single undo slot, and does nothing when there is no timeline. The metadata
    /// goes into a new case-insensitive dictionary, so later writes to the card's dictionary do not
    /// reach the snapshot. The snapshot also stores the normalized motion mode, the final-render
    /// flag, a UTC time and the reason.
    /// </summary>
    void CaptureRecipeLookUndo(CreatorRecipeDefinition recipe, string reason)
    {
        var activeTimeline = _sessionController.ActiveTimeline;
        if (activeTimeline is null)
        {
            return;
        }

        _lastRecipeLookUndo = new RecipeLookUndoSnapshot(
            recipe.Key,
            recipe.Title,
            SceneDirectorTimelineCloneUtility.Clone(activeTimeline),
            SceneDirectorBaseMotionModeHelper.Normalize(_story.SceneDirectorBaseMotionMode),
            _story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled,
            new Dictionary<string, string>(_card.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            DateTime.UtcNow,
            reason);
    }

    bool IsCreatorRecipeLookPanelOpen()
    {
        return RecipeLookFlyout is not null && RecipeLookFlyout.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Clears any running opacity and offset animations first, because a held animation value would
    /// override the direct property sets below. Hiding collapses the flyout at opacity 0. Showing
    /// starts it 18 units right and 6 up, then slides it to 0,0 and fades it in over 180 ms.
    /// </summary>
    void SetCreatorRecipeLookPanelVisible(bool visible)
    {
        if (RecipeLookFlyout is null)
        {
            return;
        }

        RecipeLookFlyout.BeginAnimation(UIElement.OpacityProperty, null);

        if (RecipeLookFlyout.RenderTransform is TranslateTransform transform)
        {
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.X = 0;
            transform.Y = 0;
        }

        if (!visible)
        {
            RecipeLookFlyout.Visibility = Visibility.Collapsed;
            RecipeLookFlyout.Opacity = 0;
            return;
        }

        RecipeLookFlyout.Visibility = Visibility.Visible;
        RecipeLookFlyout.Opacity = 0D;

        if (RecipeLookFlyout.RenderTransform is TranslateTransform startTransform)
        {
            startTransform.X = 18;
            startTransform.Y = -6;
            startTransform.BeginAnimation(TranslateTransform.XProperty, CreateDoubleAnimation(18, 0, 180));
            startTransform.BeginAnimation(TranslateTransform.YProperty, CreateDoubleAnimation(-6, 0, 180));
        }

        RecipeLookFlyout.BeginAnimation(UIElement.OpacityProperty, CreateDoubleAnimation(0, 1, 180));
    }

    /// <summary>
    /// Returns when the offer element is missing. It hides the panel so the panel and the offer are
    /// never open together, puts the offer's transform back at the origin and fades the offer in
    /// over 180 ms.
    /// </summary>
    void ShowCreatorRecipeLookOffer(CreatorRecipeDefinition recipe)
    {
        if (RecipeLookOpenOffer is null)
        {
            return;
        }

        HideCreatorRecipeLookPanel();

        if (RecipeLookOfferTitleText is not null)
        {
            RecipeLookOfferTitleText.Text = "Apply " + recipe.Title + " look?";
        }

        if (RecipeLookOfferBodyText is not null)
        {
            RecipeLookOfferBodyText.Text = "Obvovo found a recipe for this Story Card. Apply it now, or leave it parked under Recipe look for manual control.";
        }

        RecipeLookOpenOffer.Visibility = Visibility.Visible;
        RecipeLookOpenOffer.Opacity = 0D;
        EnsureOfferTransform(out var transform);
        transform.X = 0;
        transform.Y = 0;
        RecipeLookOpenOffer.BeginAnimation(UIElement.OpacityProperty, CreateDoubleAnimation(0, 1, 180));
    }

    /// <summary>
    /// Acts only on a visible offer. The immediate path removes the fade and resets everything at
    /// once. The animated path slides the offer 96 units right and 30 up while fading it out over
    /// 220 ms, then collapses it and resets the transform when the fade completes.
    /// </summary>
    void HideCreatorRecipeLookOffer(bool animate)
    {
        if (RecipeLookOpenOffer is null || RecipeLookOpenOffer.Visibility != Visibility.Visible)
        {
            return;
        }

        if (!animate)
        {
            RecipeLookOpenOffer.BeginAnimation(UIElement.OpacityProperty, null);
            RecipeLookOpenOffer.Visibility = Visibility.Collapsed;
            RecipeLookOpenOffer.Opacity = 0;
            ResetOfferTransform();
            return;
        }

        EnsureOfferTransform(out var transform);
        transform.BeginAnimation(TranslateTransform.XProperty, CreateDoubleAnimation(0, 96, 220));
        transform.BeginAnimation(TranslateTransform.YProperty, CreateDoubleAnimation(0, -30, 220));
        // Fading from the current opacity instead of 1 avoids a jump when a fade-in is still
        // running.
        var animation = CreateDoubleAnimation(RecipeLookOpenOffer.Opacity, 0, 220);
        animation.Completed += (_, _) =>
        {
            RecipeLookOpenOffer.Visibility = Visibility.Collapsed;
            RecipeLookOpenOffer.Opacity = 0;
            ResetOfferTransform();
        };
        RecipeLookOpenOffer.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    void OnApplyRecipeLookOfferClick(object sender, RoutedEventArgs e)
    {
        // The flag is set before calling the shared apply handler. The offer is removed at once,
        // without animation.
        _recipeLookApplyStartedFromOffer = true;
        HideCreatorRecipeLookOffer(false);
        OnApplyRecipeLookClick(sender, e);
    }

    void OnDismissRecipeLookOfferClick(object sender, RoutedEventArgs e)
    {
        var recipe = ResolveActiveCreatorRecipe();
        // The session flag is set even when no recipe resolves. The key is saved only when there
        // is a recipe, and a case-insensitive dictionary is created first if the card has none.
        _recipeLookDismissedThisSession = true;

        if (recipe is not null)
        {
            _card.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _card.Metadata["creatorRecipeSceneDirectorLookDismissedKey"] = recipe.Key;
        }

        HideCreatorRecipeLookOffer(true);
        UpdateShellStatus("Recipe look parked. Use the Recipe look button if you want to apply or edit it later.");
    }

    void OnCloseRecipeLookPanelClick(object sender, RoutedEventArgs e)
    {
        SetCreatorRecipeLookPanelVisible(false);
    }

    /// <summary>
    /// Reuses the offer's TranslateTransform or installs a new one, so the offset animations always
    /// have a target. It does not null-check the offer itself; the callers do that.
    /// </summary>
    void EnsureOfferTransform(out TranslateTransform transform)
    {
        if (RecipeLookOpenOffer.RenderTransform is TranslateTransform existing)
        {
            transform = existing;
            return;
        }

        transform = new TranslateTransform();
        RecipeLookOpenOffer.RenderTransform = transform;
    }

    /// <summary>
    /// Null-safe when the offer or its transform is missing. It removes running offset animations
    /// before zeroing the offsets, so the animations do not keep their end values.
    /// </summary>
    void ResetOfferTransform()
    {
        if (RecipeLookOpenOffer?.RenderTransform is not TranslateTransform transform)
        {
            return;
        }

        transform.BeginAnimation(TranslateTransform.XProperty, null);
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.X = 0;
        transform.Y = 0;
    }

    /// <summary>
    /// Every panel and offer animation uses this cubic ease-out, which starts fast and settles
    /// gently.
    /// </summary>
    static DoubleAnimation CreateDoubleAnimation(double from, double to, int milliseconds)
    {
        return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
    }
}
