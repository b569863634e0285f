/*
 * Code-behind for a WPF user control that adds no logic beyond loading its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Ranking;

public partial class RankingCreatorOverviewTab : UserControl
{
    public RankingCreatorOverviewTab()
    {
        InitializeComponent();
    }
}
