/*
 * Code-behind for a WPF license panel that exposes its XAML-named controls as properties, leaving
 * token handling and button actions to outside code.
 */
using System.Windows.Controls;

namespace RalmeDor.App.Views.Settings;

public partial class LicenseSettingsView : UserControl
{
    public LicenseSettingsView()
    {
        InitializeComponent();
    }

    public TextBlock LicenseStatusTextBlock => lblLicenseStatus;
    public TextBox LicenseTokenTextBox => txtLicenseToken;
    public Button ApplyTokenButton => btnApplyToken;
    public Button ImportTokenButton => btnImportToken;
    public Button ClearLicenseButton => btnClearLicense;
}
