/*
 * Code-behind for a WPF user control; all layout comes from the paired XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Ranking;

public partial class RankingCreatorEntriesTab : UserControl
{
    public RankingCreatorEntriesTab()
    {
        InitializeComponent();
    }
}
