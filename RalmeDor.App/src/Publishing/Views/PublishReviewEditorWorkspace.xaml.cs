/*
 * Relays editor UI events raised inside this control to handlers of the same name on the enclosing
 * PublishReviewWindow, looking each one up by reflection when the event fires. Each handler passes
 * its name, sender and args to ForwardToOwner, which finds the window and the method and then
 * invokes it. Nothing is cached.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.Publishing.Views
{
    /// <summary>
    /// Hosts the review field editor and forwards its events to the owning PublishReviewWindow.
    /// </summary>
    public partial class PublishReviewEditorWorkspace : UserControl
    {
        public PublishReviewEditorWorkspace()
        {
            InitializeComponent();
        }

        private PublishReviewWindow? ResolveOwnerWindow()
        {
            return Window.GetWindow(this) as PublishReviewWindow;
        }

        private void ForwardToOwner(string methodName, object? sender, EventArgs e)
        {
            var owner = ResolveOwnerWindow();
            // If the control is not inside a PublishReviewWindow, the event is dropped silently.
            if (owner is null)
            {
                return;
            }

            // Matches on name and parameter count only, and includes private methods.
            var method = owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == 2);
            if (method is null)
            {
                // A missing handler throws from the event, while a missing owner does not.
                throw new MissingMethodException(owner.GetType().FullName, methodName);
            }

            // Exceptions thrown by the handler arrive wrapped in a TargetInvocationException.
            method.Invoke(owner, new object?[] { sender, e });
        }

        /// <summary>
        /// Each string must match a method name on the owner exactly, because a rename there fails
        /// only at runtime.
        /// </summary>
        private void OnTemplateClick(object sender, RoutedEventArgs e) => ForwardToOwner("OnTemplateClick", sender, e);
        private void OnUseTitleSuggestionClick(object sender, RoutedEventArgs e) => ForwardToOwner("OnUseTitleSuggestionClick", sender, e);
        private void OnEditorTextChanged(object sender, TextChangedEventArgs e) => ForwardToOwner("OnEditorTextChanged", sender, e);
        private void OnEditorSelectionChanged(object sender, SelectionChangedEventArgs e) => ForwardToOwner("OnEditorSelectionChanged", sender, e);
        private void OnEditorCheckedChanged(object sender, RoutedEventArgs e) => ForwardToOwner("OnEditorCheckedChanged", sender, e);
        private void OnEditorSelectedDateChanged(object sender, SelectionChangedEventArgs e) => ForwardToOwner("OnEditorSelectedDateChanged", sender, e);
        private void OnScheduleCheckedChanged(object sender, RoutedEventArgs e) => ForwardToOwner("OnScheduleCheckedChanged", sender, e);
    }
}
