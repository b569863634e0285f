/*
 * Declares an internal class that has no members.
 */
namespace RalmeDor.App.ObdemexCanvas.Stage
{
    internal class StageHost
    {
    }
}
