/*
 * Settings for micro-life motion in a video story. They hold profile ids and amounts for the
 * persistent, reveal and payoff stages, two anchors each with X, Y and radius, and strengths for
 * drift, particles, lighting, shadow, carry-over and anchor inheritance. CreateDefaults returns
 * exactly what the constructor gives.
 */
namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public sealed class VideoStoryMicroLifeSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// String ids default to empty rather than null, and the three stage amounts default to 0.
    /// </summary>
    public string SequenceFamily { get; set; } = string.Empty;
    public string PersistentProfileId { get; set; } = string.Empty;
    public string RevealProfileId { get; set; } = string.Empty;
    public string PayoffProfileId { get; set; } = string.Empty;
    public string PreferredDriverLane { get; set; } = string.Empty;
    public double PersistentAmount { get; set; }
    public double RevealAmount { get; set; }
    public double PayoffAmount { get; set; }
    public double PrimaryAnchorX { get; set; } = 0.5;
    public double PrimaryAnchorY { get; set; } = 0.5;
    public double PrimaryAnchorRadius { get; set; } = 0.22;
    public double SecondaryAnchorX { get; set; } = 0.5;
    public double SecondaryAnchorY { get; set; } = 0.5;
    public double SecondaryAnchorRadius { get; set; } = 0.18;
    public double TransitionSoftness { get; set; } = 0.58;
    public double TargetPresenceBias { get; set; } = 0.2;
    public double SourceDriftAmount { get; set; } = 0.05;
    public double DestinationDriftAmount { get; set; } = 0.1;
    public double ParticleAmount { get; set; } = 0.18;
    public double LightingPulseAmount { get; set; } = 0.08;
    public double ShadowBreathAmount { get; set; } = 0.1;
    public double RevealCarryOverAmount { get; set; } = 0.76;
    public double PayoffCarryOverAmount { get; set; } = 0.66;
    public double AnchorInheritance { get; set; } = 0.8;
    public double TransitionMotionBoost { get; set; } = 0.18;

    /// <summary>
    /// No preset values are applied; this equals calling new.
    /// </summary>
    public static VideoStoryMicroLifeSettings CreateDefaults()
    {
        return new VideoStoryMicroLifeSettings();
    }
}
