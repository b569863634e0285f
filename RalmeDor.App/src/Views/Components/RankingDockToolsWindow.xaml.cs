/*
 * Hosts the ranking tool drawers in a tabbed window that exists once at a time and can dock to the
 * left or right edge of the main window, or float. On load it builds the tabs and attaches the
 * globally focused card to the shared ranking dock context. It then restores the saved docking
 * mode, shows which card is active and follows later active-card changes. Docking choices go into
 * the in-memory settings as they happen. They are saved only when the window closes, after the
 * dock binding is disposed and the single instance is released.
 */
using RalmeDor.App.Interop;
using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Services;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalmeDor.App.Views.Components;

public partial class RankingDockToolsWindow : Window
{
    /// <summary>
    /// Single shared instance handed out by GetOrCreate; the Closed handler clears it so the next
    /// call builds a fresh window.
    /// </summary>
    private static RankingDockToolsWindow _instance;

    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<RankingDockToolsWindow>();

    /// <summary>
    /// Current dock edge; starts at Left and is overwritten by ApplyPersistedDocking and
    /// BindToMain.
    /// </summary>
    private Interop.DockBinding.DockEdge _edge = Interop.DockBinding.DockEdge.Left;
    /// <summary>
    /// Handle returned by DockBinding.Bind; disposing it ends the docking, and it is null while
    /// floating or not yet bound.
    /// </summary>
    private IDisposable _dockBinding;

    /// <summary>
    /// Returns the live window if one exists, otherwise creates one; it does not show the window.
    /// </summary>
    public static RankingDockToolsWindow GetOrCreate()
    {
        if (_instance is null)
        {
            _instance = new RankingDockToolsWindow();
        }

        return _instance;
    }

    public RankingDockToolsWindow()
    {
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            try
            {
                // SyncFocusedCard, ApplyPersistedDocking and UpdateActiveCardHint each catch and
                // log their own errors; an exception from BuildTabs is caught here and skips every
                // later step.
                BuildTabs();

                // Always sync focused card at open.
                SyncFocusedCard();

                // Restore docking after UI is shown.
                ApplyPersistedDocking();

                // Runs after SyncFocusedCard so the hint shows the card attached just above.
                UpdateActiveCardHint();

                // Removed before adding so a reload keeps one subscription; Closed removes it.
                RankingDockContext.Instance.ActiveCardChanged -= OnActiveCardChanged;
                RankingDockContext.Instance.ActiveCardChanged += OnActiveCardChanged;

                Logger.Information("[RANKING_DOCK_WINDOW] Loaded. Tabs built and docking restored.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RANKING_DOCK_WINDOW_LOAD_FAIL] Fix: verify drawer type names and XAML build action.");
            }
        };

        Closed += async (_, _) =>
        {
            // Released before saving, so a new window can always be created and is never cleared here.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }

            RankingDockContext.Instance.ActiveCardChanged -= OnActiveCardChanged;

            try
            {
                // Disposing ends the docking but leaves the RankingDockBound flag as it was, so
                // the saved mode is the one last chosen.
                _dockBinding?.Dispose();
                _dockBinding = null;

                // ConfigureAwait(false) means the code after this await may run off the UI thread;
                // only the logger is touched there.
                await PersistDockingAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[RANKING_DOCK_WINDOW_CLOSE_FAIL] Fix: verify settings save path.");
            }

            Logger.Information("[RANKING_DOCK_WINDOW] Closed and instance released.");
        };
    }

    /// <summary>
    /// Kept as a named method so the same delegate can be removed in Loaded and Closed.
    /// </summary>
    private void OnActiveCardChanged(object sender, EventArgs e)
    {
        UpdateActiveCardHint();
    }

    /// <summary>
    /// The preview pass runs before the focused child handles the key, so Escape closes the window
    /// from inside any drawer; marking it handled stops further routing.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Logger.Information("[RANKING_DOCK_WINDOW_ESC] Close requested via ESC.");
            Close();
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Shows "Active: &lt;id&gt;" for the context's current card, or a placeholder when there is
    /// none; it returns quietly if the XAML element is absent.
    /// </summary>
    private void UpdateActiveCardHint()
    {
        try
        {
            var active = RankingDockContext.Instance.ActiveCard;

            if (ActiveCardHint == null)
            {
                return;
            }

            if (active == null)
            {
                ActiveCardHint.Text = "No active ranking card";
                return;
            }

            ActiveCardHint.Text = $"Active: {active.Id}";
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_WINDOW_HINT_FAIL] Fix: verify ActiveCardHint exists in XAML.");
        }
    }

    private void ApplyPersistedDocking()
    {
        try
        {
            var settings = SettingsService.Current;

            // Any value other than "Right" in any letter case gives Left, including null or an
            // unknown word: "RIGHT" gives Right, "Top" gives Left.
            var edgeText = settings.RankingDockEdge ?? "Left";
            _edge = string.Equals(edgeText, "Right", StringComparison.OrdinalIgnoreCase)
                ? Interop.DockBinding.DockEdge.Right
                : Interop.DockBinding.DockEdge.Left;

            var bound = settings.RankingDockBound;

            if (bound)
            {
                BindToMain(_edge);
            }
            else
            {
                // Floating clears the bound flag but keeps the stored edge, so a later restore
                // uses the same side.
                Unbind();
            }

            Logger.Information("[RANKING_DOCK_WINDOW_DOCK_RESTORE] Bound={Bound} Edge={Edge}", bound, _edge);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_WINDOW_DOCK_RESTORE_FAIL] Fix: verify SettingsService serialization.");
            // If reading the settings throws, the window falls back to docking on the left.
            BindToMain(Interop.DockBinding.DockEdge.Left);
        }
    }

    /// <summary>
    /// Replaces any existing binding with one to the application's main window on the given edge
    /// and records the bound state and edge in settings; with no main window it changes nothing.
    /// </summary>
    private void BindToMain(Interop.DockBinding.DockEdge edge)
    {
        try
        {
            var main = Application.Current?.MainWindow;

            if (main == null)
            {
                Logger.Warning("[RANKING_DOCK_WINDOW_BIND] No MainWindow available.");
                return;
            }

            // The old binding is disposed first so only one docking link is active at a time.
            _dockBinding?.Dispose();
            _dockBinding = null;

            _edge = edge;
            _dockBinding = Interop.DockBinding.Bind(main, this, _edge, null);

            SettingsService.Current.RankingDockBound = true;
            // Stored as text so ApplyPersistedDocking can parse it back.
            SettingsService.Current.RankingDockEdge = _edge == Interop.DockBinding.DockEdge.Right ? "Right" : "Left";

            Logger.Information("[RANKING_DOCK_WINDOW_BIND] Bound to main. Edge={Edge}", edge);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_WINDOW_BIND_FAIL] Fix: verify DockBinding and window handles.");
        }
    }

    /// <summary>
    /// Switches to floating mode by ending any binding and clearing the bound flag; the stored edge
    /// is left unchanged.
    /// </summary>
    private void Unbind()
    {
        try
        {
            _dockBinding?.Dispose();
            _dockBinding = null;

            SettingsService.Current.RankingDockBound = false;

            Logger.Information("[RANKING_DOCK_WINDOW_UNBIND] Floating mode enabled.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_WINDOW_UNBIND_FAIL] Fix: verify disposer safety.");
        }
    }

    /// <summary>
    /// Writes the whole settings object, including the dock values set by BindToMain and Unbind;
    /// failures are logged and not rethrown.
    /// </summary>
    private async Task PersistDockingAsync()
    {
        try
        {
            await SettingsService.Current.SaveAsync().ConfigureAwait(false);
            Logger.Information("[RANKING_DOCK_WINDOW_DOCK_SAVE] Saved docking settings.");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_WINDOW_DOCK_SAVE_FAIL] Fix: verify SettingsService.SaveAsync.");
        }
    }

    /// <summary>
    /// Looks up the focused card id in global storage and attaches that card to the shared dock
    /// context; with no id, or no stored card for it, the context is left unchanged.
    /// </summary>
    private void SyncFocusedCard()
    {
        try
        {
            var focusedId = Core.Obdemex.Storage.GlobalCardStorage.GetCurrentlyFocusedCardId();

            if (focusedId == null)
            {
                Logger.Debug("[RANKING_DOCK_FOCUS_SYNC] No focused card at dock open.");
                return;
            }

            var focused = Core.Obdemex.Storage.GlobalCardStorage.Get(focusedId.Value);

            if (focused == null)
            {
                Logger.Warning("[RANKING_DOCK_FOCUS_SYNC] FocusedCardId={CardId} not found in storage.", focusedId.Value);
                return;
            }

            RankingDockContext.Instance.AttachCard(focused);
            Logger.Information("[RANKING_DOCK_FOCUS_SYNC] ActiveCard synced on dock open. CardId={CardId}", focused.Id);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RANKING_DOCK_FOCUS_SYNC_FAIL] Fix: verify GlobalCardStorage and RankingDockContext lifecycle.");
        }
    }

    private void BuildTabs()
    {
        // Clearing first means a repeated Loaded rebuilds the four tabs rather than appending
        // duplicates.
        Tabs.Items.Clear();

        // These tabs host the drawers (controls).
        AddDrawerTab("Text", "RalmeDor.App.Views.Tools.Ranking.RankingTextStyleToolDrawer");
        AddDrawerTab("Slots", "RalmeDor.App.Views.Tools.Ranking.RankingSlotsToolDrawer");
        AddDrawerTab("Actions", "RalmeDor.App.Views.Tools.Ranking.RankingActionsToolDrawer");
        AddDrawerTab("Settings", "RalmeDor.App.Views.Tools.Ranking.RankingCardSettingsToolDrawer");
    }

    /// <summary>
    /// Adds exactly one tab per call: the drawer itself when it can be created, otherwise a text
    /// message for a missing type, a non-FrameworkElement type or a creation error.
    /// </summary>
    private void AddDrawerTab(string header, string fullTypeName)
    {
        var tab = new TabItem { Header = header };

        try
        {
            // A name without an assembly part is looked up only in the calling assembly and the
            // core library; a miss returns null instead of throwing.
            var type = Type.GetType(fullTypeName, throwOnError: false);

            if (type == null)
            {
                tab.Content = BuildMissingContent(fullTypeName);
                Logger.Warning("[RANKING_DOCK_WINDOW] Drawer type not found: {Type}.", fullTypeName);
                Tabs.Items.Add(tab);
                return;
            }

            // Use Activator to keep instantiation dynamic.
            var instance = Activator.CreateInstance(type) as FrameworkElement;

            if (instance == null)
            {
                tab.Content = BuildInvalidContent(fullTypeName);
                Logger.Error("[RANKING_DOCK_WINDOW] Drawer type is not a FrameworkElement: {Type}.", fullTypeName);
                Tabs.Items.Add(tab);
                return;
            }

            tab.Content = instance;
            Logger.Information("[RANKING_DOCK_WINDOW] Drawer loaded: {Type}", fullTypeName);
        }
        catch (Exception ex)
        {
            // The catch falls through to the shared Add below, so a failed drawer still gets a
            // tab.
            tab.Content = BuildErrorContent(fullTypeName, ex);
            Logger.Error(ex, "[RANKING_DOCK_WINDOW] Failed to create drawer: {Type}.", fullTypeName);
        }

        Tabs.Items.Add(tab);
    }

    /// <summary>
    /// Placeholder shown in the tab when the drawer type cannot be found.
    /// </summary>
    private static UIElement BuildMissingContent(string typeName)
    {
        return new TextBlock
        {
            Text =
                "Missing drawer:\n" + typeName + "\n\n" +
                "Fix: add the drawer UserControl and ensure the namespace/class name matches.",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10),
        };
    }

    /// <summary>
    /// Placeholder for a type that loads but is not a FrameworkElement.
    /// </summary>
    private static UIElement BuildInvalidContent(string typeName)
    {
        return new TextBlock
        {
            Text =
                "Invalid drawer type:\n" + typeName + "\n\n" +
                "Fix: the drawer must be a WPF UserControl (FrameworkElement).",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10),
        };
    }

    /// <summary>
    /// Placeholder that includes the exception message from creating the drawer.
    /// </summary>
    private static UIElement BuildErrorContent(string typeName, Exception ex)
    {
        return new TextBlock
        {
            Text =
                "Error creating drawer:\n" + typeName + "\n\n" +
                ex.Message + "\n\n" +
                "Fix: check constructor, XAML codegen, and referenced assemblies.",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10),
        };
    }

    /// <summary>
    /// Each dock button rebinds to its edge, replacing any current binding; the float button
    /// unbinds.
    /// </summary>
    private void OnDockLeftClick(object sender, RoutedEventArgs e)
    {
        BindToMain(Interop.DockBinding.DockEdge.Left);
    }

    private void OnDockRightClick(object sender, RoutedEventArgs e)
    {
        BindToMain(Interop.DockBinding.DockEdge.Right);
    }

    private void OnFloatClick(object sender, RoutedEventArgs e)
    {
        Unbind();
    }
}
