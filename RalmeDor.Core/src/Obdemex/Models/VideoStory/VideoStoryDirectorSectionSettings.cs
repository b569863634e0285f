/*
 * Parameter set for one section of a video story's director effect. It covers hit timing and rate,
 * intensity and ramp-up, crack shape, dust, impacts and spread, and an anchor point with a focus
 * radius. Three factories return presets for tease, reveal and payoff sections, each as a new
 * instance that callers may edit freely.
 */
namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public sealed class VideoStoryDirectorSectionSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Defaults to 0 with the plain constructor, unlike the tease and reveal presets.
    /// </summary>
    public double EventsPerSecond { get; set; }
    public double FirstHitSec { get; set; } = 0.15;
    public double BurstDurationSec { get; set; } = 0.12;
    public double Intensity { get; set; } = 1.0;
    public double RampUp { get; set; }

    public double CrackWidth { get; set; } = 0.0065;
    public double Branchiness { get; set; } = 1.25;
    public double Power { get; set; } = 1.1;

    public double Dust { get; set; } = 1.0;
    public int Impacts { get; set; } = 3;
    public double Spread { get; set; } = 1.1;

    /// <summary>
    /// No factory sets the anchor or focus radius, so every preset keeps 0.5, 0.5 and 0.2.
    /// </summary>
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    public double FocusRadius { get; set; } = 0.2;

    public static VideoStoryDirectorSectionSettings CreateTeaseDefaults()
    {
        return new VideoStoryDirectorSectionSettings
        {
            Enabled = true,
            EventsPerSecond = 0.55,
            FirstHitSec = 0.15,
            BurstDurationSec = 0.12,
            Intensity = 0.85,
            RampUp = 0.10,
            CrackWidth = 0.0048,
            Branchiness = 1.2,
            Power = 1.0,
            Dust = 0.85,
            Impacts = 1,
            Spread = 0.85
        };
    }

    /// <summary>
    /// Matches the plain constructor defaults except EventsPerSecond 1.05, FirstHitSec 0.25,
    /// BurstDurationSec 0.14 and RampUp 0.65.
    /// </summary>
    public static VideoStoryDirectorSectionSettings CreateRevealDefaults()
    {
        return new VideoStoryDirectorSectionSettings
        {
            Enabled = true,
            EventsPerSecond = 1.05,
            FirstHitSec = 0.25,
            BurstDurationSec = 0.14,
            Intensity = 1.0,
            RampUp = 0.65,
            CrackWidth = 0.0065,
            Branchiness = 1.25,
            Power = 1.1,
            Dust = 1.0,
            Impacts = 3,
            Spread = 1.1
        };
    }

    /// <summary>
    /// Sets rate, first hit and burst length to zero, while intensity, impacts and spread are the
    /// highest of the three presets.
    /// </summary>
    public static VideoStoryDirectorSectionSettings CreatePayoffDefaults()
    {
        return new VideoStoryDirectorSectionSettings
        {
            Enabled = true,
            EventsPerSecond = 0.0,
            FirstHitSec = 0.0,
            BurstDurationSec = 0.0,
            Intensity = 1.15,
            RampUp = 0.8,
            CrackWidth = 0.0072,
            Branchiness = 1.3,
            Power = 1.2,
            Dust = 1.05,
            Impacts = 4,
            Spread = 1.25
        };
    }
}
