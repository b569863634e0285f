/*
 * WPF user control; constructing it only builds its XAML-declared visual tree.
 */
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard
{
    public partial class FactsCreatorMediaTab : UserControl
    {
        public FactsCreatorMediaTab()
        {
            InitializeComponent();
        }
    }
}
