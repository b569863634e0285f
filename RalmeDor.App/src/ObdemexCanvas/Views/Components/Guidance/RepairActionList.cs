using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.Story.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Guidance
{
    /// <summary>
    /// Host of the card's recovery repair actions inside the preview workspace. A chosen action is
    /// reported through RepairActionRequested with its action key.
    /// </summary>
    public sealed class RepairActionList : UserControl
    {
        private readonly StackPanel _buttons = new();

        public event EventHandler<RepairActionRequestedEventArgs>? RepairActionRequested;

        public RepairActionList()
        {
            Content = _buttons;
        }

        /// <summary>
        /// One button per issue, critical ones in bold; the list collapses when there is none.
        /// </summary>
        public void SetIssues(IEnumerable<StoryCardRecoveryIssue> issues)
        {
            _buttons.Children.Clear();
            foreach (var issue in issues)
            {
                var key = issue.ActionKey;
                var button = new Button
                {
                    Content = issue.Title,
                    ToolTip = issue.Detail,
                    FontWeight = issue.IsCritical ? FontWeights.SemiBold : FontWeights.Normal,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 4, 0, 0)
                };
                button.Click += (_, _) => RepairActionRequested?.Invoke(this, new RepairActionRequestedEventArgs(key));
                _buttons.Children.Add(button);
            }

            Visibility = _buttons.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
