/*
 * Immutable record of one keyboard shortcut, holding its gesture text, title and scope as set by
 * the constructor.
 */
namespace RalmeDor.App.Views.Components;

public sealed class ShortcutHelpItem
{
    public ShortcutHelpItem(string gesture, string title, string scope)
    {
        Gesture = gesture;
        Title = title;
        Scope = scope;
    }

    public string Gesture { get; }

    public string Title { get; }

    public string Scope { get; }
}
