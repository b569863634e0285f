/*
 * Fills a what's-new dialog from an UpdateCheckResult and records in Choice which button closed
 * it, for the caller to read after the window closes. A missing title, summary or version falls
 * back to fixed text or "unknown".
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.Features.Updates;

/// <summary>
/// What's-new prompt shown when a newer version is available.
/// </summary>
public partial class UpdatePromptWindow : Window
{
    public UpdatePromptChoice Choice { get; private set; }

    public UpdatePromptWindow(UpdateCheckResult result)
    {
        InitializeComponent();

        var manifest = result.Manifest;
        var title = manifest is null || string.IsNullOrWhiteSpace(manifest.Title)
            ? "RalmeDor update available"
            : manifest.Title.Trim();

        TitleText.Text = title;
        VersionText.Text = $"Installed {SafeVersion(result.CurrentVersion)}  →  Available {SafeVersion(result.LatestVersion)}";

        // Without a manifest the constructor stops here, so ChangesList and MandatoryBadge keep
        // whatever the XAML sets.
        if (manifest is null)
        {
            BodyText.Text = "A new Early Access ZIP is available. Download it and replace your local app folder.";
            ChangelogButton.Visibility = Visibility.Collapsed;
            return;
        }

        BodyText.Text = string.IsNullOrWhiteSpace(manifest.Summary)
            ? "A new Early Access ZIP is available. Download it and replace your local app folder."
            : manifest.Summary.Trim();

        // At most six non-blank changes are shown, each trimmed and bulleted; blanks are removed
        // before counting.
        var lines = manifest.Changes
            .Where(change => !string.IsNullOrWhiteSpace(change))
            .Take(6)
            .Select(change => "• " + change.Trim())
            .ToArray();
        ChangesList.ItemsSource = lines;
        MandatoryBadge.Visibility = manifest.Mandatory ? Visibility.Visible : Visibility.Collapsed;
        ChangelogButton.Visibility = string.IsNullOrWhiteSpace(manifest.ChangelogUrl)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private static string SafeVersion(string? value)
        => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();

    /// <summary>
    /// Each button sets Choice before closing. If the window is closed any other way, Choice keeps
    /// its default value.
    /// </summary>
    private void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        Choice = UpdatePromptChoice.Download;
        Close();
    }

    private void OnChangelogClick(object sender, RoutedEventArgs e)
    {
        Choice = UpdatePromptChoice.Changelog;
        Close();
    }

    private void OnLaterClick(object sender, RoutedEventArgs e)
    {
        Choice = UpdatePromptChoice.Later;
        Close();
    }
}
