/*
 * WPF user control whose constructor only loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard
{
    public partial class FactsCreatorConceptTab : UserControl
    {
        public FactsCreatorConceptTab()
        {
            InitializeComponent();
        }
    }
}
