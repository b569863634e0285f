/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;


namespace RalmeDor.App.ObdemexCanvas.Views.Ranking;

public partial class RankingCreatorLegacyTab : UserControl
{
    public RankingCreatorLegacyTab()
    {
        InitializeComponent();
    }
}
