/*
 * Code-behind for a WPF panel of path settings that exposes its XAML-named text boxes, check boxes
 * and buttons as read-only properties. The view holds no logic of its own: outside code reads and
 * fills the text boxes and attaches handlers to the buttons.
 */
using System.Windows.Controls;

namespace RalmeDor.App.Views.Settings;

public partial class PathsSettingsView : UserControl
{
    public PathsSettingsView()
    {
        // Assigns the named fields from the XAML; each property below returns that same control
        // instance on every call.
        InitializeComponent();
    }

    public TextBox ToolsFolderTextBox => txtToolsFolder;
    public TextBox FfmpegPathTextBox => txtFfmpegPath;
    public TextBox FfprobePathTextBox => txtFfprobePath;
    public TextBox YtDlpPathTextBox => txtYtDlpPath;
    public TextBox MediaFolderTextBox => txtMediaFolder;
    public TextBox OutputFolderTextBox => txtOutputFolder;
    public TextBox LogsFolderTextBox => txtLogsFolder;
    public TextBox AutoScanRootTextBox => txtAutoScanRoot;
    public TextBox ScriptFileTextBox => txtScriptFile;
    public CheckBox AutoScanEnabledCheckBox => chkAutoScanEnabled;
    public CheckBox AutoScanPreferJsonCheckBox => chkAutoScanPreferJson;

    public Button BrowseToolsFolderButton => btnBrowseToolsFolder;
    public Button BrowseFfmpegButton => btnBrowseFfmpeg;
    public Button BrowseFfprobeButton => btnBrowseFfprobe;
    public Button BrowseYtDlpButton => btnBrowseYtDlp;
    public Button BrowseMediaButton => btnBrowseMedia;
    public Button BrowseOutputButton => btnBrowseOutput;
    public Button BrowseLogsButton => btnBrowseLogs;
    public Button BrowseAutoScanRootButton => btnBrowseAutoScanRoot;
    public Button BrowseScriptFileButton => btnBrowseScriptFile;
}
