using System;
using System.Windows;

namespace RalmeDor.App.Interop
{
    /// <summary>
    /// One-time magnetic snap for the floating studio window.
    /// </summary>
    public static class DockingHelper
    {
        public const int SnapThreshold = 40; // pixels

        /// <summary>
        /// Perform one-time snap if close to edges.
        /// </summary>
        public static void SnapToMain(Window main, Window floating)
        {
            // Null windows make this a no-op rather than an error.
            if (main == null || floating == null)
                return;

            double mainRight = main.Left + main.Width;
            double mainTop = main.Top;

            double floatLeft = floating.Left;
            double floatTop = floating.Top;

            // Both tests must pass: floating's left edge within 40 px of main's right edge, and
            // its top within 40 px of main's top. Left at 1030 against a right edge of 1000 snaps;
            // 1041 does not.
            bool nearRight = Math.Abs(floatLeft - mainRight) <= SnapThreshold;
            bool nearTop = Math.Abs(floatTop - mainTop) <= SnapThreshold;

            if (nearRight && nearTop)
            {
                floating.Left = mainRight;
                floating.Top = mainTop;
            }
        }

        /// <summary>
        /// Force dock the floating window to the right of the main window.
        /// </summary>
        public static void ForceDock(Window main, Window floating)
        {
            if (main == null || floating == null)
                return;

            // Uses live Width and Left without checking WindowState, and applies no margin.
            double mainRight = main.Left + main.Width;
            double mainTop = main.Top;

            floating.Left = mainRight;
            floating.Top = mainTop;
        }
    }
}
