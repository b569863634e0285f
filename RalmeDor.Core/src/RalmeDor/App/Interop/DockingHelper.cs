namespace RalmeDor.App.Interop
{
    /// <summary>
    /// Constants for window docking and snapping.
    /// </summary>
    public static class DockingHelper
    {
        /// <summary>
        /// Distance within which a tool window snaps to the main window's borders.
        /// </summary>
        public const int SnapThreshold = 40;
    }
}
