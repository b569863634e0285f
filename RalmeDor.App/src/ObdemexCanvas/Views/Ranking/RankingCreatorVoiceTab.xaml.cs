/*
 * WPF user control whose constructor only loads its XAML markup through InitializeComponent.
 */
namespace RalmeDor.App.ObdemexCanvas.Views.Ranking {

    public partial class RankingCreatorVoiceTab : global::System.Windows.Controls.UserControl {

        public RankingCreatorVoiceTab() {
            InitializeComponent();
        }
    }
}
