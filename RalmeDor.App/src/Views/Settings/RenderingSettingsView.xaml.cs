/*
 * Code-behind for a WPF panel exposing two XAML text boxes whose raw text callers must parse.
 */
using System.Windows.Controls;

namespace RalmeDor.App.Views.Settings;

public partial class RenderingSettingsView : UserControl
{
    public RenderingSettingsView()
    {
        InitializeComponent();
    }

    public TextBox ResolutionTextBox => txtResolution;
    public TextBox FpsTextBox => txtFps;
}
