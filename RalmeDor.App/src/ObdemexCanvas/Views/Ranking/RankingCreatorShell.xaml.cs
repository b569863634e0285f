using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Ranking;

/// <summary>
/// Editor of a ranking card: hosts the overview, entries, voice and advanced tabs. The card is the
/// DataContext set by the card view.
/// </summary>
public partial class RankingCreatorShell : UserControl
{
    public RankingCreatorShell()
    {
        InitializeComponent();
    }
}
