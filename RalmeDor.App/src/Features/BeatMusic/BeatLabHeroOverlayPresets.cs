/*
 * Defines immutable records describing the overlay effects and target placements offered by the
 * beat lab hero, with each effect deriving a category badge from its identifier.
 */
using Serilog;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfFontWeights = System.Windows.FontWeights;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfThickness = System.Windows.Thickness;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Carries display text, accent color, default target, duration and intensity for one effect, and
/// record equality compares all ten values.
/// </summary>
public sealed record BeatLabHeroEffectOption(
    string EffectId,
    string Label,
    string ShortLabel,
    string Emoji,
    string EffectChipName,
    string DefaultTarget,
    string AccentHex,
    double DurationSeconds,
    double Intensity,
    string Description)
{
    /// <summary>
    /// Known ids map to fixed categories, and any other id, such as "ripple", shows its
    /// DefaultTarget text instead.
    /// </summary>
    public string BadgeLabel => EffectId switch
    {
        "shockwave" or "step_sparks" => "Experimental",
        "body_glow" or "beat_zoom" or "color_pulse" or "beat_flash" or "vignette_pulse" => "Overlay",
        "bass_warp" or "camera_snap" or "core_orbit" or "pullback" => "Auto-ready",
        _ => DefaultTarget
    };
}

/// <summary>
/// DefaultX and DefaultY give the starting position for this target.
/// </summary>
public sealed record BeatLabHeroTargetOption(
    string TargetId,
    string Label,
    string ShortLabel,
    string Description,
    double DefaultX,
    double DefaultY);
