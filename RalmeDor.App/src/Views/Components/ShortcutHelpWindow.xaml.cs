/*
 * Shows a single, toggleable help window listing keyboard shortcuts. The static Toggle method
 * either closes the open instance or creates one, centres it on the given owner, fills it through
 * Reload and shows it. Reload rebuilds the bound Items list from fixed entries plus extra entries
 * chosen by matching the owner's type name. The shared static _instance is cleared both in Toggle
 * and in OnClosed. Because of that, closing with Esc, Ctrl+/ or the title bar lets the next Toggle
 * open a fresh window.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Serilog;

namespace RalmeDor.App.Views.Components
{
    public partial class ShortcutHelpWindow : Window, INotifyPropertyChanged
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<ShortcutHelpWindow>();

        /// <summary>
        /// The open overlay, or null when none is shown; being static, only one exists at a time
        /// across all owners.
        /// </summary>
        private static ShortcutHelpWindow? _instance;

        private string _headerText = "Global shortcuts + current context shortcuts.";
        public string HeaderText
        {
            get => _headerText;
            set { _headerText = value; OnPropertyChanged(); }
        }

        public ObservableCollection<ShortcutHelpItem> Items { get; } = new();

        public ShortcutHelpWindow()
        {
            InitializeComponent();
            // Bindings in the XAML resolve HeaderText and Items against the window itself.
            DataContext = this;

            // The preview (tunnelling) event sees keys before focused child controls can mark them
            // handled.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        // -------------------------
        // Toggle / Reload
        // -------------------------
        public static void Toggle(Window? owner)
        {
            if (_instance != null)
            {
                // Close also runs OnClosed, which clears _instance; errors from Close are
                // swallowed so the field is reset either way.
                try { _instance.Close(); } catch { }
                _instance = null;
                return;
            }

            _instance = new ShortcutHelpWindow();

            if (owner != null)
            {
                _instance.Owner = owner;
                _instance.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // The owner doubles as the active window for context entries, and the list is filled
            // before the first render.
            _instance.Reload(owner);
            _instance.Show();
            _instance.Activate();
        }

        private void Reload(Window? activeWindow)
        {
            Items.Clear();

            // With no owner the header reads "Showing shortcuts for: Main/Stage".
            var activeType = activeWindow?.GetType().Name ?? "Main/Stage";
            HeaderText = "Showing shortcuts for: " + activeType;

            // GLOBAL
            AddGlobal("Ctrl+/", "Toggle this shortcut help overlay");
            AddGlobal("Ctrl+W", "Close active tool/dialog (does not close main window)");
            // These stage entries are added regardless of the active window; items appear in
            // insertion order, so they sit among the global ones.
            AddContext("Stage / Canvas", "Ctrl+A", "Select all cards (UI selection)");
            AddContext("Stage / Canvas", "Del", "Delete UI selected cards");
            AddContext("Stage / Canvas", "Ctrl+Enter", "Render focused card or UI selection");
            AddGlobal("Ctrl+O", "Open Media Browser");
            AddGlobal("Ctrl+,", "Open Settings");
            AddGlobal("Ctrl+N", "Spawn new Standard card");

            // CONTEXTUAL (best-effort; but now type is accurate)
            if (activeWindow != null)
            {
                var t = activeWindow.GetType().Name;

                // Case-insensitive substring checks where the first match wins; an owner of type
                // SettingsWindow adds Ctrl+S and ESC under "Settings" and skips the later
                // branches.
                if (t.Contains("SettingsWindow", StringComparison.OrdinalIgnoreCase))
                {
                    AddContext("Settings", "Ctrl+S", "Save settings");
                    AddContext("Settings", "ESC", "Close (cancel)");
                }
                else if (t.Contains("VideoStoryStoryEditorWindow", StringComparison.OrdinalIgnoreCase))
                {
                    AddContext("Story Editor", "Ctrl+S", "Save (OK) and close");
                    AddContext("Story Editor", "ESC", "Close (cancel)");
                }
                else if (t.Contains("RankingDockToolsWindow", StringComparison.OrdinalIgnoreCase))
                {
                    AddContext("Dock Tools", "ESC", "Close");
                }
                else if (t.Contains("MediaBrowserWindow", StringComparison.OrdinalIgnoreCase))
                {
                    AddContext("Media Browser", "ESC", "Close");
                }
            }

            // Stage / focus (these mostly work in Main)
            AddContext("Focused Card", "Left / Right", "Previous / next slide");
            AddContext("Focused Card", "P / Space", "Toggle Swap Preview mode (current behavior)");
            AddContext("Focused Card", "F12", "Render focused card (enqueue)");
        }

        private void AddGlobal(string keys, string desc) =>
            Items.Add(new ShortcutHelpItem(keys, desc, "Global"));

        /// <summary>
        /// The context label fills the same slot that AddGlobal fills with "Global".
        /// </summary>
        private void AddContext(string context, string keys, string desc) =>
            Items.Add(new ShortcutHelpItem(keys, desc, context));

        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // ESC closes
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking the key handled stops Esc from reaching controls underneath.
                e.Handled = true;
                return;
            }

            // Ctrl+/ (main or numpad slash) closes the overlay too
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Shift is not checked, so Ctrl+Shift with either key also closes; other keys pass
                // through unhandled.
                if (e.Key == Key.OemQuestion || e.Key == Key.Divide)
                {
                    Close();
                    e.Handled = true;
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Runs on every close path, so the next Toggle creates a new window instead of
            // touching a closed one.
            _instance = null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in "HeaderText" when called from that setter, which updates the
        /// bound header.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
