using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Rendering;

/// <summary>
/// Card selection shared by the overview checkboxes, Ctrl+A, Delete and Ctrl+Enter. Ids keep the
/// order in which they were selected; empty ids are never stored.
/// </summary>
public static class RenderSelectionService
{
    private static readonly object _sync = new();
    private static readonly List<Guid> _selected = new();

    /// <summary>
    /// Raised after every call that may change the selection, outside the lock.
    /// </summary>
    public static event Action? Changed;

    public static bool IsSelected(ObdemexCardData? card)
    {
        if (card == null) return false;
        lock (_sync) return _selected.Contains(card.Id);
    }

    /// <summary>
    /// Adds the card when it is not selected and removes it when it is.
    /// </summary>
    public static void Toggle(ObdemexCardData? card)
    {
        if (card == null || card.Id == Guid.Empty) return;
        lock (_sync)
        {
            if (!_selected.Remove(card.Id))
                _selected.Add(card.Id);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Makes the card the only selected one.
    /// </summary>
    public static void SelectSingle(ObdemexCardData? card)
    {
        lock (_sync)
        {
            _selected.Clear();
            if (card != null && card.Id != Guid.Empty)
                _selected.Add(card.Id);
        }
        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (_sync) _selected.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// A snapshot: later selection changes do not show in a list already returned.
    /// </summary>
    public static IReadOnlyList<Guid> GetSelectedCardIds()
    {
        lock (_sync) return _selected.ToList();
    }

    public static IReadOnlyList<Guid> UiGetSelectedCardIds() => GetSelectedCardIds();

    public static void UiClear() => Clear();

    /// <summary>
    /// Replaces the selection with the given ids, dropping empty and repeated ones.
    /// </summary>
    public static void UiSelectAllByIds(IEnumerable<Guid>? ids)
    {
        lock (_sync)
        {
            _selected.Clear();
            foreach (var id in ids ?? Enumerable.Empty<Guid>())
            {
                if (id != Guid.Empty && !_selected.Contains(id))
                    _selected.Add(id);
            }
        }
        Changed?.Invoke();
    }
}
