/*
 * Holds five color-energy readings for one image, weighted into caption theme scores and copied
 * into embedding vectors.
 */
using System.Drawing.Imaging;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding.Providers;

internal sealed class SceneColorProbeResult
{
    public double RedEnergy { get; set; }
    public double BlueEnergy { get; set; }
    public double GreenEnergy { get; set; }
    public double DarkEnergy { get; set; }
    public double BrightEnergy { get; set; }
}
