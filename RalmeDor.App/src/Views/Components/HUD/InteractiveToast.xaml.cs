/*
 * A WPF toast that shows a title, message and one or two action buttons, binding them to its own
 * properties. A click disables both buttons, awaits the matching callback, then removes the toast
 * from its parent Panel. If the callback throws, the error is logged and both buttons are
 * re-enabled so the user can retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Serilog;

namespace RalmeDor.App.Views.Components.HUD
{
    public partial class InteractiveToast : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<InteractiveToast>();

        private readonly Func<Task> _actionCallback;
        private readonly Func<Task>? _secondaryActionCallback;

        public string Title { get; set; }
        public string Message { get; set; }
        public string ActionLabel { get; set; }
        public string SecondaryActionLabel { get; set; }

        public InteractiveToast(string message, string actionLabel, Func<Task> callback) : this(message, actionLabel, callback, null, null)
        {
        }

        /// <summary>
        /// This overload supplies a fixed title. The three-argument one passes null for both
        /// secondary values, which hides the secondary button.
        /// </summary>
        public InteractiveToast(string message, string actionLabel, Func<Task> callback, string? secondaryActionLabel, Func<Task>? secondaryCallback) : this("Publish ready", message, actionLabel, callback, secondaryActionLabel, secondaryCallback)
        {
        }

        public InteractiveToast(string title, string message, string actionLabel, Func<Task> callback, string? secondaryActionLabel, Func<Task>? secondaryCallback)
        {
            InitializeComponent();

            // A blank or whitespace title falls back to a default; any other title is trimmed.
            Title = string.IsNullOrWhiteSpace(title) ? "Action ready" : title.Trim();
            Message = message;
            ActionLabel = actionLabel;
            SecondaryActionLabel = secondaryActionLabel ?? string.Empty;
            _actionCallback = callback;
            _secondaryActionCallback = secondaryCallback;

            // The XAML bindings read these properties, so they are assigned before DataContext is
            // set.
            DataContext = this;
            // Visibility depends only on the label, not on whether a secondary callback was given.
            SecondaryButton.Visibility = string.IsNullOrWhiteSpace(SecondaryActionLabel)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private async void OnActionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both buttons are disabled first, so a second click cannot start another callback
                // while this one is awaited.
                PrimaryButton.IsEnabled = false;
                SecondaryButton.IsEnabled = false;

                await _actionCallback();

                RemoveSelf();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[INTERACTIVE_TOAST_PRIMARY_CLICK_FAIL]");
                PrimaryButton.IsEnabled = true;
                SecondaryButton.IsEnabled = true;
            }
        }

        private async void OnSecondaryActionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PrimaryButton.IsEnabled = false;
                SecondaryButton.IsEnabled = false;

                // With no secondary callback, the secondary button only dismisses the toast.
                if (_secondaryActionCallback != null)
                {
                    await _secondaryActionCallback();
                }

                RemoveSelf();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[INTERACTIVE_TOAST_SECONDARY_CLICK_FAIL]");
                PrimaryButton.IsEnabled = true;
                SecondaryButton.IsEnabled = true;
            }
        }

        private void RemoveSelf()
        {
            // Removal is queued at Background priority, so it runs after the click handling
            // finishes. A toast whose parent is not a Panel stays in place.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                if (Parent is Panel panel)
                {
                    panel.Children.Remove(this);
                }
            }), DispatcherPriority.Background);
        }
    }
}
