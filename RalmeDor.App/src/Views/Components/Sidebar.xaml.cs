/*
 * Code-behind for the sidebar control. Its click handlers turn button and menu presses into app
 * actions: spawning video story or beat cards on the canvas host, opening demo copies, the media
 * browser, settings or the tools menu, and starting a render. The constructor hides and disables
 * the standard and ranking buttons and fills the demo menu from DemoProjectFactory, one item per
 * available demo. TryResolveVisualGuideTarget exposes the named buttons to callers by key. Each
 * handler catches and logs its own exceptions through Serilog, so a failing action doesn't
 * propagate out of the click.
 */
namespace RalmeDor.App.Views.Components
{
    using System.Windows.Controls;
    using System.Windows;
    using Serilog;
    using System;

    public partial class Sidebar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Resolves the sidebar button used as visual guide target for the given key.
        /// </summary>
        public System.Windows.FrameworkElement? TryResolveVisualGuideTarget(string key)
        {
            // Keys match exactly and case-sensitively, and unknown keys give null. "Standard" and
            // "Ranking" still return their buttons even though the constructor collapses and
            // disables them.
            return key switch
            {
                "Standard" => CreateStandardCardButton,
                "Ranking" => CreateRankingCardButton,
                "Story" => CreateStoryCardButton,
                "Tools" => ToolsButton,
                "Settings" => SettingsButton,
                _ => null
            };
        }

        public Sidebar()
        {
            // Must run first, because the named buttons and DemoProjectsMenuItem are null until
            // the XAML is loaded.
            this.InitializeComponent();

            // Retire classic standard/ranking spawn buttons.
            // Keep defensive runtime disable in case old XAML remains in a stale binary.
            if (this.CreateStandardCardButton != null)
            {
                this.CreateStandardCardButton.Visibility = System.Windows.Visibility.Collapsed;
                this.CreateStandardCardButton.IsEnabled = false;
            }

            if (this.CreateRankingCardButton != null)
            {
                this.CreateRankingCardButton.Visibility = System.Windows.Visibility.Collapsed;
                this.CreateRankingCardButton.IsEnabled = false;
            }

            // Menu items are built once, at construction. Demos that become available later don't
            // appear until a new Sidebar is created.
            foreach (var demo in new RalmeDor.App.Features.DemoProjects.DemoProjectFactory().GetAvailableDemos())
            {
                var item = new MenuItem { Header = demo.Title };
                var key = demo.Key;
                // Marking the click handled stops it from bubbling to the parent menu item. The
                // demo key is captured per item, so each item opens its own demo.
                item.Click += (_, e) => { e.Handled = true; OpenDemoProject(key); };
                this.DemoProjectsMenuItem.Items.Add(item);
            }
        }

        /// <summary>
        /// Registers an editable copy of the demo as a new video story card; the licence decides
        /// as for any new card.
        /// </summary>
        private void OpenDemoProject(string demoKey)
        {
            try
            {
                // The licence check comes before any copying. When it blocks, the returned reason
                // is both logged and shown to the user as a toast.
                if (!RalmeDor.Core.Licensing.LicenseService.Instance.CanCreateNewCard(out var reason))
                {
                    Serilog.Log.Warning("[SIDEBAR][DEMO_BLOCKED] Demo={Demo} Reason={Reason}", demoKey, reason);
                    RalmeDor.App.UI.UiFeedback.Toast(reason);
                    return;
                }

                // Copies the demo, then registers the card in GlobalCardStorage. A failure in
                // either step is logged and reported with a generic toast.
                var card = new RalmeDor.App.Features.DemoProjects.DemoProjectFactory().CreateEditableCopy(demoKey);
                RalmeDor.Core.Obdemex.Storage.GlobalCardStorage.Register(card);
                Serilog.Log.Information("[SIDEBAR][DEMO_OPEN] Demo={Demo} Card={CardId} Folder={Folder}", demoKey, card.Id, card.SourceFolder);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][DEMO_OPEN_FAIL] Demo={Demo}", demoKey);
                RalmeDor.App.UI.UiFeedback.Toast("The demo project could not be copied.");
            }
        }

        /// <summary>
        /// Only marks the event handled and logs; no card is created.
        /// </summary>
        private void OnCreateStandardCardClick(object sender, RoutedEventArgs e)
        {
            // Standard Core is deprecated from legacy spawn path.
            e.Handled = true;
            Serilog.Log.Information("[EA_STANDARD_CREATE_BLOCKED] Source=SidebarTab");
        }

        private void OnCreateRankingCardClick(object sender, RoutedEventArgs e)
        {
            // Ranking Core is deprecated from legacy spawn path.
            e.Handled = true;
            Serilog.Log.Information("[EA_RANKING_CREATE_BLOCKED] Source=SidebarTab");
        }

        private void OnCreateVideoStoryCardClick(object sender, RoutedEventArgs e)
        {
            // The "Story" button spawns a video story card, the kind the story editor and the
            // render route handle.
            CreateCard(RalmeDor.Core.Obdemex.Models.ObdemexCardKind.VideoStory, "SidebarTab");
        }

        private void OnCreateBeatCardClick(object sender, RoutedEventArgs e)
        {
            CreateCard(RalmeDor.Core.Obdemex.Models.ObdemexCardKind.BeatMusic, "SidebarTab");
        }

        /// <summary>
        /// Shared by the spawn buttons; entryPoint is passed through to SpawnCard and to the log.
        /// Unlike opening a demo, a failure here is only logged, with no toast.
        /// </summary>
        private void CreateCard(RalmeDor.Core.Obdemex.Models.ObdemexCardKind kind, string entryPoint)
        {
            try
            {
                var host = RalmeDor.App.ObdemexCanvas.ObdemexCanvasHost.Instance;
                // The canvas host is a static instance that may still be null; in that case
                // spawning is skipped with a warning.
                if (host == null)
                {
                    Serilog.Log.Warning("[SIDEBAR][SPAWN_FAIL_NO_HOST] ObdemexCanvasHost.Instance is null. Fix=Ensure host is initialized before spawning. Kind={Kind}", kind);
                    return;
                }

                host.SpawnCard(kind, entryPoint, true);
                Serilog.Log.Information("[SIDEBAR][SPAWN_OK] Kind={Kind} EntryPoint={EntryPoint}", kind, entryPoint);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][SPAWN_FAIL] Kind={Kind} EntryPoint={EntryPoint}", kind, entryPoint);
            }
        }

        private void OnRenderMultiClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // A false result means nothing was rendered, with no UI selection and no focused
                // card. It is logged only at Debug level.
                if (!RalmeDor.App.QoL.Actions.RenderRequestV1.ExecuteFocusedOrUiSelected("sidebar-multi"))
                {
                    Serilog.Log.Debug("[SIDEBAR][RENDER_MULTI] Ignored: no UI selection and no focused card.");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][RENDER_MULTI_FAIL] Fix=Verify RenderRequestV1 + RenderSelectionService UI selection.");
            }
        }

        private void OnMediaBrowserClick(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Opens a new non-modal window on every click, and earlier windows stay open.
                var window = new MediaBrowserWindow();
                window.Show();
                Serilog.Log.Information("[SIDEBAR][MEDIA_BROWSER_OPEN]");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][MEDIA_BROWSER_OPEN_FAIL]");
            }
        }

        private void OnToolsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Opens the button's own context menu on a normal click; setting PlacementTarget
                // positions the menu against the button.
                if (sender is Button btn && btn.ContextMenu != null)
                {
                    btn.ContextMenu.PlacementTarget = btn;
                    btn.ContextMenu.IsOpen = true;
                    Serilog.Log.Information("[SIDEBAR][TOOLS_MENU_OPEN]");
                }
                else
                {
                    Serilog.Log.Warning("[SIDEBAR][TOOLS_MENU_OPEN_FAIL] Reason=MissingContextMenu");
                }
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][TOOLS_MENU_OPEN_FAIL]");
            }
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                var window = new SettingsWindow();
                // ShowDialog blocks until the settings window closes, so the open log entry is
                // written only after it closes.
                window.ShowDialog();
                Serilog.Log.Information("[SIDEBAR][SETTINGS_OPEN]");
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "[SIDEBAR][SETTINGS_OPEN_FAIL]");
            }
        }
    }
}
