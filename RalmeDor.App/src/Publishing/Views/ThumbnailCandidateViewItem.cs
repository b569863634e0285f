/*
 * Holds the data shown for one thumbnail candidate: its file path, display labels for name,
 * quality and size, and an optional preview image.
 */
using System.Windows.Media;

namespace RalmeDor.App.Publishing.Views;

public sealed class ThumbnailCandidateViewItem
{
	public string Path { get; set; } = string.Empty;
	public string Label { get; set; } = string.Empty;
	public string QualityLabel { get; set; } = string.Empty;
	public string QualityHint { get; set; } = string.Empty;
	public string SizeLabel { get; set; } = string.Empty;
	public ImageSource? Preview { get; set; }
}
