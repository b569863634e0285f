/*
 * Holds the display values for one image row in the story preview: image, role, state and cap
 * labels, a note, an accent colour string, and active and payoff flags.
 */
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Preview;

public sealed class StoryPreviewImageStateItem
{
    public string ImageLabel { get; set; } = string.Empty;
    public string RoleLabel { get; set; } = string.Empty;
    public string StateLabel { get; set; } = string.Empty;
    public string CapLabel { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string AccentBrush { get; set; } = "#4B7896";
    public bool IsActive { get; set; }
    public bool IsPayoffCarrier { get; set; }
}
