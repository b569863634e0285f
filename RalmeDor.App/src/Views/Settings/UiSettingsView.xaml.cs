/*
 * Code-behind for a WPF panel exposing its named text boxes and check box, whose unparsed values
 * outside code must read.
 */
using System.Windows.Controls;

namespace RalmeDor.App.Views.Settings;

public partial class UiSettingsView : UserControl
{
    public UiSettingsView()
    {
        InitializeComponent();
    }

    public TextBox AutoSaveIntervalTextBox => txtAutoSaveInterval;
    public TextBox UiAnimationSpeedTextBox => txtUiAnimationSpeed;
    public TextBox GlobalUiScaleTextBox => txtGlobalUiScale;
    public CheckBox QuietModeCheckBox => chkQuietMode;
}
