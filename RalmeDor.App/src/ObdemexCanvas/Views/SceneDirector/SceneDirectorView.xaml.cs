using System.Windows.Controls;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector;

public partial class SceneDirectorView : UserControl
{
}
