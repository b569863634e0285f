using System.Windows;
using System.Windows.Controls;
using RalmeDor.ObdemexCanvas;
using RalmeDor.App.ObdemexCanvas.Models;
using RalmeDor.App.ObdemexCanvas.Services;
using RalmeDor.App.ObdemexCanvas.Models.Ranking;
using RalmeDor.Services;


namespace RalmeDor.App.ObdemexCanvas.Views.Ranking;

public partial class RankingCreatorLegacyTab : UserControl
{
    public RankingCreatorLegacyTab()
    {
        // Loads the XAML; AdvancedHostContent starts empty, so the bordered host shows no content.
        InitializeComponent();
    }
}
