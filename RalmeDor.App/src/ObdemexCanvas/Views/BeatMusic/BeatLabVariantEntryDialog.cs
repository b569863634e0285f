/*
 * Shows a fixed-size modal window asking how a variant should be opened in Beat Lab, and returns
 * the chosen BeatLabVariantEntryMode. Ask creates the window, whose constructor builds a title, an
 * Auto-FX message and four choice buttons through BuildContent and AddChoice. Each button's click
 * handler stores its mode in _result and closes the window, and Ask reads that field afterwards.
 * Options that need an Auto-FX stack are disabled when no Auto-FX entries were counted.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.Features.BeatMusic;
using Button = System.Windows.Controls.Button;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic;

internal sealed class BeatLabVariantEntryDialog : Window
{
    /// <summary>
    /// Written only by a choice button's click handler; if the window is closed some other way, it
    /// keeps the enum's default value, which Ask then returns.
    /// </summary>
    private BeatLabVariantEntryMode _result;

    private BeatLabVariantEntryDialog(string variantName, int autoFxCount, string autoFxSummary)
    {
        Title = "Open in Beat Lab";
        Width = 520;
        Height = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(5, 8, 18));
        Foreground = Brushes.White;
        ShowInTaskbar = false;
        Content = BuildContent(variantName, autoFxCount, autoFxSummary);
    }

    public static BeatLabVariantEntryMode Ask(Window owner, string variantName, int autoFxCount, string autoFxSummary)
    {
        var dialog = new BeatLabVariantEntryDialog(variantName, autoFxCount, autoFxSummary);
        // A null owner leaves the dialog unowned, so CenterOwner has no owner window to center on.
        if (owner is not null)
            dialog.Owner = owner;
        // ShowDialog blocks until the window closes, so _result is settled by the time the next
        // line reads it.
        dialog.ShowDialog();
        return dialog._result;
    }

    private UIElement BuildContent(string variantName, int autoFxCount, string autoFxSummary)
    {
        var root = new Grid { Margin = new Thickness(22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row gives the choice buttons all the height left below the two auto-sized text
        // rows.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var title = new TextBlock
        {
            Text = $"{variantName} ins Beat Lab öffnen?",
            FontSize = 22,
            FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Color.FromRgb(140, 246, 255)),
            Margin = new Thickness(0, 0, 0, 8)
        };
        root.Children.Add(title);

        var message = new TextBlock
        {
            Text = autoFxCount > 0
                ? $"Auto-FX gefunden: {autoFxCount}\n{autoFxSummary}"
                : "Kein Auto-FX Manifest gefunden. Du kannst trotzdem den Core-Mix öffnen.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(205, 232, 245)),
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 18)
        };
        Grid.SetRow(message, 1);
        root.Children.Add(message);

        var choices = new StackPanel();
        Grid.SetRow(choices, 2);
        // Both Auto-FX options are enabled only when autoFxCount > 0; with a count of 0, only Ohne
        // Effekte and Abbrechen can be clicked.
        AddChoice(choices, "Mit Auto-Effekten", "Lädt den Auto-FX Stack editierbar. Du kannst einzelne FX entfernen oder eigene oben drauf setzen.", BeatLabVariantEntryMode.WithAutoFx, autoFxCount > 0);
        AddChoice(choices, "Ohne Effekte", "Öffnet nur den gewählten Core-Mix. Kein Auto-FX Stack.", BeatLabVariantEntryMode.WithoutAutoFx, true);
        AddChoice(choices, "Direkt rendern", "Nutzt den Auto-FX Stack und startet den finalen Beat Render.", BeatLabVariantEntryMode.DirectRender, autoFxCount > 0);
        AddChoice(choices, "Abbrechen", "Zurück zum 4-Varianten-Deck.", BeatLabVariantEntryMode.Cancel, true);
        root.Children.Add(choices);
        return root;
    }

    private void AddChoice(Panel parent, string title, string subtitle, BeatLabVariantEntryMode mode, bool enabled)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Black, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        // Long subtitles are cut off with an ellipsis rather than wrapped, which keeps each button
        // at its fixed height of 50.
        content.Children.Add(new TextBlock { Text = subtitle, FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(190, 239, 255)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var button = new Button
        {
            IsEnabled = enabled,
            Height = 50,
            Margin = new Thickness(0, 0, 0, 9),
            Background = new SolidColorBrush(enabled ? Color.FromRgb(17, 24, 45) : Color.FromRgb(28, 28, 34)),
            BorderBrush = new SolidColorBrush(enabled ? Color.FromRgb(255, 118, 232) : Color.FromRgb(80, 80, 86)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(1.2),
            Cursor = enabled ? System.Windows.Input.Cursors.Hand : null,
            Content = content
        };
        button.Click += (_, _) =>
        {
            // The mode has to be stored before the window closes, because Ask reads _result as
            // soon as ShowDialog returns.
            _result = mode;
            DialogResult = true;
            Close();
        };
        parent.Children.Add(button);
    }
}
