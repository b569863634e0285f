namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>
/// Camera drift applied to stills: strength, noise scale and speed, around an anchor in the 0 to 1
/// range (0.5, 0.5 is the centre).
/// </summary>
public sealed class VideoStoryDirectorMotionSettings
{
    public double Strength { get; set; } = 1.0;
    public double NoiseScale { get; set; } = 1.0;
    public double Speed { get; set; } = 1.0;
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    public double AnchorRadius { get; set; } = 0.2;
}
