using System;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Views.Dialogs;

/// <summary>
/// Asks for the ElevenLabs API key when text to speech needs setup. Activate saves the key and
/// opens the voice preview for the text; Cancel closes the overlay.
/// </summary>
public partial class TTSSetupOverlay : UserControl
{
    private readonly string _initialText;

    public TTSSetupOverlay(string initialText)
    {
        InitializeComponent();
        _initialText = initialText ?? string.Empty;
        Loaded += OnLoaded;
        BtnActivate.Click += OnActivateClick;
        BtnCancel.Click += OnCloseClick;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApiKeyInput.Text = SettingsService.Current.ElevenLabsApiKey ?? string.Empty;
    }

    /// <summary>
    /// The key is saved before the preview opens, since the preview reads it from the settings.
    /// </summary>
    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            SettingsService.Current.ElevenLabsApiKey = ApiKeyInput.Text.Trim();
            await SettingsService.Current.SaveAsync();
            Close();
            new TTSPreviewDialog(_initialText) { Owner = Application.Current.MainWindow }.Show();
        }
        catch (Exception ex)
        {
            LoggerService.LogError("TTSSetupOverlay", "Saving the API key or opening the preview failed.", ex);
        }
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
