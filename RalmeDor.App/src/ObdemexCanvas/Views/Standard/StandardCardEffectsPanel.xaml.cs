/*
 * Code-behind for a WPF user control that loads its XAML and exposes two named elements.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard;

public partial class StandardCardEffectsPanel : UserControl
{
    public StandardCardEffectsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Callers see only the base Panel type, not the concrete class declared in the XAML.
    /// </summary>
    public System.Windows.Controls.Panel EffectPillsPanel => EffectPills;

    public StackPanel EffectPanelRoot => EffectPanel;
}
