/*
 * Declares an empty internal class with no members in the HUD namespace.
 */
namespace RalmeDor.App.Views.Components.HUD
{
    internal class ObdemexToast
    {
    }
}
