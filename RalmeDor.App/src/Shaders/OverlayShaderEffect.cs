/*
 * A WPF ShaderEffect that runs a compiled pixel shader from the app's resources, sampling its
 * input from register 0 and feeding glow color, glow intensity, opacity, noise amount and time to
 * constant registers 0 to 4. All instances share one PixelShader, loaded lazily on the first
 * construction. The constructor pushes each property's current value so defaults reach the shader
 * before anything is set, and later changes flow through PixelShaderConstantCallback.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Shaders
{
    public class OverlayShaderEffect : ShaderEffect
    {
        /// <summary>
        /// Shared shader cache, filled by GetShader.
        /// </summary>
        private static PixelShader? _shader;

        private static PixelShader GetShader()
        {
            // Later constructions reuse the cached instance.
            if (_shader != null) return _shader;
            try
            {
                // The relative pack URI points at the shader resource in the RalmeDor.App
                // assembly.
                _shader = new PixelShader();
                // We'll load the compiled .ps file as a resource
                _shader.UriSource = new Uri("/RalmeDor.App;component/Shaders/OverlayShader.ps", UriKind.Relative);
            }
            catch (Exception ex)
            {
                LoggerService.LogWarning("OverlayShaderEffect", $"Could not load PixelShader: {ex.Message}");
                // An empty PixelShader is cached on failure, so later calls skip the retry and
                // construction can still proceed.
                _shader = new PixelShader();
            }
            return _shader;
        }

        public OverlayShaderEffect()
        {
            try
            {
                PixelShader = GetShader();
                // Without these calls the registers would keep no values until each property first
                // changed.
                UpdateShaderValue(InputProperty);
                UpdateShaderValue(GlowColorProperty);
                UpdateShaderValue(GlowIntensityProperty);
                UpdateShaderValue(OpacityProperty);
                UpdateShaderValue(NoiseAmountProperty);
                UpdateShaderValue(TimeProperty);
                LoggerService.LogDebug("OverlayShaderEffect", "Shader effect constructed.");
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the effect object still exists even if
                // setup failed.
                LoggerService.LogError("OverlayShaderEffect", $"Failed to initialize shader effect: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Bound to shader sampler register 0.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(OverlayShaderEffect), 0);

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// The Color reaches register c0 as a float4, defaulting to cyan.
        /// </summary>
        public static readonly DependencyProperty GlowColorProperty =
            DependencyProperty.Register("GlowColor", typeof(Color), typeof(OverlayShaderEffect),
                new UIPropertyMetadata(Colors.Cyan, PixelShaderConstantCallback(0)));

        public Color GlowColor
        {
            get => (Color)GetValue(GlowColorProperty);
            set => SetValue(GlowColorProperty, value);
        }

        /// <summary>
        /// Register c1, default 0.5.
        /// </summary>
        public static readonly DependencyProperty GlowIntensityProperty =
            DependencyProperty.Register("GlowIntensity", typeof(double), typeof(OverlayShaderEffect),
                new UIPropertyMetadata(0.5, PixelShaderConstantCallback(1)));

        public double GlowIntensity
        {
            get => (double)GetValue(GlowIntensityProperty);
            set => SetValue(GlowIntensityProperty, value);
        }

        /// <summary>
        /// Register c2, default 1.0; this is the effect's own property, not the host element's
        /// Opacity.
        /// </summary>
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(OverlayShaderEffect),
                new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

        public double Opacity
        {
            get => (double)GetValue(OpacityProperty);
            set => SetValue(OpacityProperty, value);
        }

        /// <summary>
        /// Register c3, default 0.05.
        /// </summary>
        public static readonly DependencyProperty NoiseAmountProperty =
            DependencyProperty.Register("NoiseAmount", typeof(double), typeof(OverlayShaderEffect),
                new UIPropertyMetadata(0.05, PixelShaderConstantCallback(3)));

        public double NoiseAmount
        {
            get => (double)GetValue(NoiseAmountProperty);
            set => SetValue(NoiseAmountProperty, value);
        }

        /// <summary>
        /// Register c4, default 0; nothing in this class advances it, so callers must set Time to
        /// animate the shader.
        /// </summary>
        public static readonly DependencyProperty TimeProperty =
            DependencyProperty.Register("Time", typeof(double), typeof(OverlayShaderEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(4)));

        public double Time
        {
            get => (double)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }
    }
}
