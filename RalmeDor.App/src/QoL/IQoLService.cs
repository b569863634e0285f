/*
 * Contracts for what shortcuts need from the host: text input focus, card deletion, the active
 * window and a save attempt.
 */
using System.Threading.Tasks;

namespace RalmeDor.App.QoL;

internal interface IQoLShortcutContext
{
    bool IsTextInputActive();
    bool CanDeleteSelectedCards();
    System.Windows.Window? GetActiveWindow();
}

internal interface IQoLSaveTarget
{
    Task<bool> TrySaveAsync(string source);
}
