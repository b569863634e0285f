/*
 * Declares an internal class with no members, holding no state.
 */
namespace RalmeDor.App.Selection;

internal class RenderMarkState
{
}
