namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// How a story shader layer is composited over the frame below it; the value goes to the shader
/// as "shaderBlendMode". Replace (0) is the default.
/// </summary>
public enum StoryShaderBlendMode
{
    Replace = 0,
    AlphaMix = 1,
    AdditiveEnergy = 2,
    ScreenLight = 3,
    MaxLight = 4,
    SoftLock = 5,
    IntegratedComposite = 6
}
