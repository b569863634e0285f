/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.Standard;

public partial class FactsCreatorStyleTab : UserControl
{
    public FactsCreatorStyleTab()
    {
        InitializeComponent();
    }
}
