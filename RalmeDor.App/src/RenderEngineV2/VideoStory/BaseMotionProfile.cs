/*
 * Holds a fixed set of motion tuning values, each with a default, so callers set only what they
 * change through object initializers or with-expressions; as a record, two profiles holding equal
 * values compare equal.
 */
namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    public sealed record BaseMotionProfile
    {
        public string EffectId { get; init; } = "VS|Motion.CineAnchorFlow";
        /// <summary>
        /// Most multipliers default to 1.0.
        /// </summary>
        public double IntensityMultiplier { get; init; } = 1.0;
        public double StrengthMultiplier { get; init; } = 1.0;
        public double SpeedMultiplier { get; init; } = 1.0;
        public double NoiseMultiplier { get; init; } = 1.0;
        public double RadiusMultiplier { get; init; } = 1.0;
        public double SubjectPriority { get; init; } = 0.5;
        public double AtmosphericStrength { get; init; } = 0.5;
        /// <summary>
        /// Unlike its neighbours, this has no initializer and defaults to 0.
        /// </summary>
        public double PressureImpulse { get; init; }
        public double ParticleMultiplier { get; init; } = 1.0;
        public double LightPulseMultiplier { get; init; } = 1.0;
        public double ShadowMultiplier { get; init; } = 1.0;
        public double SourceDriftMultiplier { get; init; } = 1.0;
        public double DestDriftMultiplier { get; init; } = 1.0;
        /// <summary>
        /// Both bias coordinates default to 0.5.
        /// </summary>
        public double CenterBiasX { get; init; } = 0.5;
        public double CenterBiasY { get; init; } = 0.5;
    }
}
