using System;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Guidance
{
    /// <summary>
    /// Host of the card's recovery repair actions inside the preview workspace. A chosen action is
    /// reported through RepairActionRequested with its action key.
    /// </summary>
    public sealed class RepairActionList : UserControl
    {
        public event EventHandler<RepairActionRequestedEventArgs>? RepairActionRequested;
    }
}
