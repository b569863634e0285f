using System;
using System.Collections.Generic;

namespace RalmeDor.App.ObdemexCanvas.Context
{
    /// <summary>
    /// Focus and edit state shared by the cards of one canvas: at most one card holds focus, and
    /// any number of cards may be in edit mode.
    /// </summary>
    public sealed class ObdemexCanvasContextHub
    {
        public FocusContext Focus { get; } = new();
        public EditContext Edit { get; } = new();

        public sealed class FocusContext
        {
            private Guid? _focused;

            public event Action<Guid?>? FocusChanged;

            public void SetFocus(Guid cardId)
            {
                if (_focused == cardId) return;
                _focused = cardId;
                FocusChanged?.Invoke(cardId);
            }

            /// <summary>
            /// Clears focus whichever card holds it.
            /// </summary>
            public void ClearFocus()
            {
                if (_focused == null) return;
                _focused = null;
                FocusChanged?.Invoke(null);
            }

            public bool IsFocused(Guid cardId) => _focused == cardId;
        }

        public sealed class EditContext
        {
            private readonly HashSet<Guid> _editing = new();

            public bool IsAnyEditing => _editing.Count > 0;

            /// <summary>
            /// Raised with the card id and true on entering edit mode, false on leaving it; calls
            /// that change nothing raise nothing.
            /// </summary>
            public event Action<Guid, bool>? EditChanged;

            public void BeginEdit(Guid cardId)
            {
                if (_editing.Add(cardId)) EditChanged?.Invoke(cardId, true);
            }

            public void EndEdit(Guid cardId)
            {
                if (_editing.Remove(cardId)) EditChanged?.Invoke(cardId, false);
            }

            public bool IsEditing(Guid cardId) => _editing.Contains(cardId);
        }
    }
}
