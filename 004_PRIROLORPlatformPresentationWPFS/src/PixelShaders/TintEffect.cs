/*
 * Shader effect that tints its input with one colour through a compiled pixel shader. Input uses
 * sampler 0, and TintColor uses constant register c0. The constructor loads the shader resource
 * and pushes both current values, so the default tint applies before any change.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.PixelShaders
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    public class TintEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(TintEffect), 0);

        /// <summary>
        /// Defaults to opaque blue, with ARGB components ff, 00, 00 and ff.
        /// </summary>
        public static readonly DependencyProperty TintColorProperty =
            DependencyProperty.Register("TintColor", typeof(Color), typeof(TintEffect), new UIPropertyMetadata(Color.FromArgb(0xff, 0x00, 0x00, 0xff), PixelShaderConstantCallback(0)));


        public TintEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("pack://application:,,,/BK.Platform.Presentation.WPFStyles;component/PixelShaders/TintEffect.ps", UriKind.Absolute);
            this.PixelShader = pixelShader;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(TintColorProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        public Color TintColor
        {
            get { return (Color)this.GetValue(TintColorProperty); }
            // The setter pushes the value to the shader again after SetValue; bindings and styles
            // bypass this setter and rely on the callback alone.
            set { this.SetValue(TintColorProperty, value); UpdateShaderValue(TintColorProperty); }
        }

    }
}
