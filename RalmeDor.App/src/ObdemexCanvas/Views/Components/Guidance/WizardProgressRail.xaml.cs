/*
 * Shows wizard steps bound through Items and turns a click on a step element into a StepRequested
 * event carrying that step; acting on the request is left to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.Story.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Guidance;

public partial class WizardProgressRail : UserControl
{
    /// <summary>
    /// Defaults to null, so the rail has no steps until a sequence is bound.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(
            nameof(Items),
            typeof(IEnumerable<StoryCardWizardStep>),
            typeof(WizardProgressRail),
            new PropertyMetadata(null));

    public event EventHandler<WizardProgressRailStepRequestedEventArgs>? StepRequested;

    public WizardProgressRail()
    {
        InitializeComponent();
    }

    public IEnumerable<StoryCardWizardStep>? Items
    {
        get => (IEnumerable<StoryCardWizardStep>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    private void OnStepClick(object sender, RoutedEventArgs e)
    {
        // Clicks on elements whose DataContext is not a wizard step raise nothing.
        if (sender is FrameworkElement element &&
            element.DataContext is StoryCardWizardStep step)
        {
            StepRequested?.Invoke(this, new WizardProgressRailStepRequestedEventArgs(step));
        }
    }
}
