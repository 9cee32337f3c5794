/*
 * Shader effect that applies a compiled pixel shader to its input with three tunable values.
 * ShadowDepth, ShadowOpacity and Opacity feed constant registers c0, c1 and c2 in that order, and
 * Input uses sampler 0, so the register numbers must match the shader file. The constructor loads
 * the shader and pushes all four current values, because the callbacks only run on later changes.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.PixelShaders
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    public class PressedEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(PressedEffect), 0);

        /// <summary>
        /// A Point reaches the shader as a two-component value; the default offsets are 0.2 and
        /// 0.1.
        /// </summary>
        public static readonly DependencyProperty ShadowDepthProperty =
            DependencyProperty.Register("ShadowDepth", typeof(Point), typeof(PressedEffect), new UIPropertyMetadata(new Point(0.2, 0.1), PixelShaderConstantCallback(0)));

        /// <summary>
        /// Defaults to 0.4 and is sent to c1.
        /// </summary>
        public static readonly DependencyProperty ShadowOpacityProperty =
            DependencyProperty.Register("ShadowOpacity", typeof(double), typeof(PressedEffect), new UIPropertyMetadata(0.4, PixelShaderConstantCallback(1)));

        /// <summary>
        /// Kept separate from ShadowOpacity; it defaults to 0.1 and goes to c2.
        /// </summary>
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(PressedEffect), new UIPropertyMetadata(0.1, PixelShaderConstantCallback(2)));


        public PressedEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("pack://application:,,,/BK.Platform.Presentation.WPFStyles;component/PixelShaders/PressedEffect.ps", UriKind.Absolute);
            this.PixelShader = pixelShader;
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(ShadowDepthProperty);
            this.UpdateShaderValue(ShadowOpacityProperty);
            // These calls push the defaults, which would otherwise not reach the shader until a
            // property is set.
            this.UpdateShaderValue(OpacityProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        public Point ShadowDepth
        {
            get { return (Point)this.GetValue(ShadowDepthProperty); }
            set { this.SetValue(ShadowDepthProperty, value); }
        }

        public double ShadowOpacity
        {
            get { return (double)this.GetValue(ShadowOpacityProperty); }
            set { this.SetValue(ShadowOpacityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)this.GetValue(OpacityProperty); }
            set { this.SetValue(OpacityProperty, value); }
        }
    }
}
