/*
 * WPF user control with no logic beyond loading its XAML layout on construction.
 */
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard
{
    public partial class FactsCreatorOutputTab : UserControl
    {
        public FactsCreatorOutputTab()
        {
            InitializeComponent();
        }
    }
}
