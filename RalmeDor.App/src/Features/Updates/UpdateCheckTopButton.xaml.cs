/*
 * Code-behind for a compact update-status button with four visual states: idle, checking,
 * available and failed. Each Set method rewrites the label, plate colors and tooltip together. The
 * checking and available states start a looping opacity pulse on PulseBorder, while idle and
 * failed stop it. Clicks on the inner RootButton are re-raised through the control's own Click
 * event, and the constructor starts the control in the idle state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalmeDor.App.Features.Updates;

public partial class UpdateCheckTopButton : UserControl
{
    public event RoutedEventHandler? Click;

    public UpdateCheckTopButton()
    {
        InitializeComponent();
        SetIdle();
    }

    public void SetIdle()
    {
        LabelText.Text = "Check for Updates";
        PlateBorder.Background = BrushFromHex("#1400D8FF");
        PlateBorder.BorderBrush = BrushFromHex("#4400E5FF");
        RootButton.ToolTip = "Check for RalmeDor updates";
        StopPulse();
    }

    public void SetChecking()
    {
        LabelText.Text = "Checking...";
        PlateBorder.Background = BrushFromHex("#162B6CFF");
        PlateBorder.BorderBrush = BrushFromHex("#777ABEFF");
        RootButton.ToolTip = "Checking for RalmeDor updates";
        StartPulse("#777ABEFF");
    }

    public void SetAvailable(string version)
    {
        // A blank version gives the generic label; otherwise the version is trimmed, so " 1.2.0 "
        // shows as "Update 1.2.0".
        LabelText.Text = string.IsNullOrWhiteSpace(version)
            ? "Update available"
            : $"Update {version.Trim()}";
        PlateBorder.Background = BrushFromHex("#33FFB052");
        PlateBorder.BorderBrush = BrushFromHex("#FFFFB052");
        RootButton.ToolTip = "Update available. Click to download or view details.";
        StartPulse("#FFFFB052");
    }

    public void SetFailed()
    {
        LabelText.Text = "Check failed";
        PlateBorder.Background = BrushFromHex("#20FF5A5A");
        PlateBorder.BorderBrush = BrushFromHex("#77FF7777");
        RootButton.ToolTip = "Update check failed. Click to try again.";
        StopPulse();
    }

    private void OnRootButtonClick(object sender, RoutedEventArgs e)
    {
        // Re-raised with this control as the sender, so handlers see the user control rather than
        // the inner RootButton.
        Click?.Invoke(this, e);
    }

    private void StartPulse(string colorHex)
    {
        PulseBorder.BorderBrush = BrushFromHex(colorHex);
        PulseBorder.Visibility = Visibility.Visible;
        // BeginAnimation replaces any running opacity animation, so repeated calls restart the
        // pulse instead of stacking. Each half cycle moves from 0.25 to 1.0 in 780 ms, so one full
        // fade in and out takes 1560 ms and repeats until StopPulse.
        PulseBorder.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(780))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            });
    }

    private void StopPulse()
    {
        // The animation must be removed first, because while it runs its value overrides the local
        // Opacity and setting 0.0 alone would have no effect.
        PulseBorder.BeginAnimation(OpacityProperty, null);
        PulseBorder.Opacity = 0.0;
        PulseBorder.Visibility = Visibility.Visible;
    }

    private static Brush BrushFromHex(string hex)
    {
        // ColorConverter throws on malformed strings; both a throw and a non-Color result end in a
        // transparent brush.
        try
        {
            var converted = ColorConverter.ConvertFromString(hex);
            if (converted is Color color)
            {
                return new SolidColorBrush(color);
            }
        }
        catch
        {
            // Fall through to transparent fallback below.
        }

        return Brushes.Transparent;
    }
}
