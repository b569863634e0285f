using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.Views.Dialogs;

public partial class TTSSetupOverlay : UserControl
{
    private readonly string _initialText;

    public TTSSetupOverlay(string initialText)
    {
        InitializeComponent();
        _initialText = initialText ?? string.Empty;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (FindName("InputTextBox") is TextBox tb)
            tb.Text = _initialText;
    }

    public static void ShowForText(string text)
    {
        var overlay = new TTSSetupOverlay(text ?? string.Empty);

        // Try to add to existing Grid first
        if (Application.Current.MainWindow?.Content is Grid rootGrid)
        {
            // Added last, the overlay draws above the grid's existing children.
            rootGrid.Children.Add(overlay);
            return;
        }

        // Fallback: wrap in Grid
        if (Application.Current.MainWindow is Window mw)
        {
            var grid = new Grid();
            var existing = mw.Content as UIElement;
            // An element can have only one logical parent, so the old content is detached from the
            // window before the new grid takes it. Adding it while still attached would throw.
            mw.Content = null;
            if (existing != null)
            {
                grid.Children.Add(existing);
            }

            grid.Children.Add(overlay);
            mw.Content = grid;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Detaches from whatever panel holds it; otherwise tries the main window's root grid.
    /// </summary>
    private void Close()
    {
        if (Parent is Panel panel)
        {
            panel.Children.Remove(this);
            return;
        }

        if (Application.Current.MainWindow?.Content is Grid rootGrid)
        {
            rootGrid.Children.Remove(this);
        }
    }
}
