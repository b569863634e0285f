/*
 * Event data naming which repair action was requested; a null key is stored as an empty string.
 */
using System;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public sealed class PreviewRepairActionRequestedEventArgs : EventArgs
    {
        public PreviewRepairActionRequestedEventArgs(string actionKey)
        {
            ActionKey = actionKey ?? string.Empty;
        }

        public string ActionKey { get; }
    }
}
