using System;
using System.Windows;

namespace RalmeDor.App.Interop
{
    /// <summary>
    /// A lightweight Dock/Undock bridge that:
    /// - Keeps a chosen floating window aligned to one edge (or corner) of the main window
    /// - Moves with the main window, preserving an optional margin
    /// - Can be detached anytime by disposing
    /// </summary>
    public static class DockBinding
    {
        /// <summary>
        /// Wraps the detach action so repeated Dispose calls run it at most once; errors thrown by
        /// the action are swallowed.
        /// </summary>
        private sealed class Disposer : IDisposable
        {
            private readonly Action _dispose;
            private bool _done;

            public Disposer(Action dispose) => _dispose = dispose;

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                try { _dispose?.Invoke(); } catch { }
            }
        }

        public enum DockEdge
        {
            Right,
            Left,
            Top,
            Bottom
        }

        /// <summary>
        /// Dock a floating window to an edge of the main window.
        /// </summary>
        /// <param name="main">The main window (source of truth for position/size)</param>
        /// <param name="floating">The floating window to keep aligned</param>
        /// <param name="edge">Which edge of 'main' to dock to (default: Right)</param>
        /// <param name="margin">Optional margin between windows (default: none)</param>
        /// <returns>An IDisposable used to undock/detach handlers</returns>
        public static IDisposable Bind(Window main, Window floating, DockEdge edge = DockEdge.Right, Thickness? margin = null)
        {
            if (main == null) throw new ArgumentNullException(nameof(main));
            if (floating == null) throw new ArgumentNullException(nameof(floating));

            // Make floating owned by main (keeps z-order + minimize follows)
            if (!ReferenceEquals(floating.Owner, main))
            {
                try { floating.Owner = main; } catch { }
            }

            var m = margin ?? new Thickness(0);

            // Sets floating's position from main's bounds each time it runs, so calling it
            // repeatedly is harmless. Right/Bottom use m.Left/m.Top as the gap; Left/Top use
            // m.Right/m.Bottom.
            void SnapToEdge()
            {
                // Use the live bounds in the normal state, otherwise the restore bounds
                var restore = (main.WindowState == WindowState.Normal) ? new Rect(main.Left, main.Top, main.Width, main.Height) : main.RestoreBounds;

                switch (edge)
                {
                    case DockEdge.Right:
                        floating.Left = restore.Left + restore.Width + m.Left;
                        floating.Top = restore.Top + m.Top;
                        break;
                    case DockEdge.Left:
                        // Subtracts floating's own width so its right edge meets main's left edge:
                        // main at 500, floating 300 wide, m.Right 10 puts it at 190.
                        floating.Left = restore.Left - floating.Width - m.Right;
                        floating.Top = restore.Top + m.Top;
                        break;
                    case DockEdge.Top:
                        floating.Left = restore.Left + m.Left;
                        floating.Top = restore.Top - floating.Height - m.Bottom;
                        break;
                    case DockEdge.Bottom:
                        floating.Left = restore.Left + m.Left;
                        floating.Top = restore.Top + restore.Height + m.Top;
                        break;
                }
            }

            // Keep updated
            EventHandler? locationChanged = (_, __) => SnapToEdge();
            SizeChangedEventHandler? sizeChanged = (_, __) => SnapToEdge();
            // Showing again is paired with a snap because main may have moved or resized while
            // floating was hidden.
            var floatingClosed = false;
            EventHandler? floatingClosedHandler = (_, __) => floatingClosed = true;
            EventHandler? stateChanged = (_, __) =>
            {
                // A closed window can no longer be hidden or shown
                if (floatingClosed) return;
                // When main minimizes, hide floating; when restored, show
                if (main.WindowState == WindowState.Minimized)
                    floating.Hide();
                else
                {
                    floating.Show();
                    SnapToEdge();
                }
            };
            // Only closes floating; handlers stay attached until the returned disposer runs.
            EventHandler? closed = (_, __) =>
            {
                // If main closes, close floating too
                try { floating.Close(); } catch { }
            };

            // Attach
            main.LocationChanged += locationChanged;
            main.SizeChanged += sizeChanged;
            main.StateChanged += stateChanged;
            main.Closed += closed;
            floating.Closed += floatingClosedHandler;

            // Initial snap
            SnapToEdge();

            // Return disposer
            return new Disposer(() =>
            {
                main.LocationChanged -= locationChanged;
                main.SizeChanged -= sizeChanged;
                main.StateChanged -= stateChanged;
                main.Closed -= closed;
                floating.Closed -= floatingClosedHandler;
            });
        }
    }
}
