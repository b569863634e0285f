/*
 * Shows a message, then fades it out and takes it off its parent panel. The constructor sets the
 * text and waits for Loaded to start the animation, so the timing begins once the control is on
 * screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RalmeDor.App.Views.Components;

// Holographic toast — auto-dismisses after 3.5 seconds with a fade-out animation.
public partial class ObdemexToast : UserControl
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ObdemexToast),
            new PropertyMetadata(""));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public ObdemexToast(string message)
    {
        InitializeComponent();
        Message = message;
        Loaded += (_, __) => StartAnimation();
    }

    private void StartAnimation()
    {
        // Fade-out timer: wait 3500ms then dismiss
        Opacity = 1;
        // The 350 ms fade starts after a 3.5 s BeginTime, so the toast is removed about 3.85 s
        // after it loads.
        DoubleAnimation fadeOut = new(1.0, 0.0, TimeSpan.FromMilliseconds(350))
        {
            BeginTime = TimeSpan.FromSeconds(3.5)
        };

        fadeOut.Completed += (_, __) =>
        {
            // A toast hosted by anything other than a Panel stays in place at zero opacity.
            if (Parent is Panel panel)
                panel.Children.Remove(this);
        };

        BeginAnimation(OpacityProperty, fadeOut);
    }
}
