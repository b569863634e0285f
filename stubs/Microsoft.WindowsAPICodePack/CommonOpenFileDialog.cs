// Stand-in for the Microsoft.WindowsAPICodePack package (Microsoft.WindowsAPICodePack.Dialogs),
// which no registry here serves. The project imports this namespace but calls none of its members,
// so the stand-in holds only the folder/file picker type that gives the namespace its name.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>The shell's common open-file dialog.</summary>
    public class CommonOpenFileDialog
    {
    }
}
