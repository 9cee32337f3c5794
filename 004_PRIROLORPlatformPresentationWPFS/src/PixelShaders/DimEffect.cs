/*
 * Shader effect that runs a compiled pixel shader over its input, with one tunable Opacity value.
 * Input is bound to sampler register 0 and Opacity to constant register c0. The constructor loads
 * the shader from its pack URI and pushes both current values, so the shader sees the defaults
 * before any property changes.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.PixelShaders
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    public class DimEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(DimEffect), 0);

        /// <summary>
        /// Defaults to 0.2; later changes flow to c0 through the constant callback.
        /// </summary>
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(DimEffect), new UIPropertyMetadata(0.2, PixelShaderConstantCallback(0)));


        public DimEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("pack://application:,,,/BK.Platform.Presentation.WPFStyles;component/PixelShaders/DimEffect.ps", UriKind.Absolute);
            this.PixelShader = pixelShader;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(OpacityProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        public double Opacity
        {
            get { return (double)this.GetValue(OpacityProperty); }
            set { this.SetValue(OpacityProperty, value); }
        }

    }
}
