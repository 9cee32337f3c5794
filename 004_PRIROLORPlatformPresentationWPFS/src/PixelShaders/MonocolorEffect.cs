/*
 * Shader effect that recolours its input with a single filter colour through a compiled pixel
 * shader. FilterColor feeds constant register c0, BlackLevel feeds c1, and Input uses sampler 0.
 * The constructor loads the shader resource and pushes every property's current value, because the
 * constant callbacks only fire when a value later changes.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.PixelShaders
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    public class MonocolorEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(MonocolorEffect), 0);

        /// <summary>
        /// The default is an opaque, near-white colour, and WPF passes a Color to the shader as a
        /// four-component constant.
        /// </summary>
        public static readonly DependencyProperty FilterColorProperty =
            DependencyProperty.Register("FilterColor", typeof(Color), typeof(MonocolorEffect), new UIPropertyMetadata(Color.FromArgb(0xff, 0xfa, 0xfa, 0xfa), PixelShaderConstantCallback(0)));

        /// <summary>
        /// Defaults to 0.251 and reaches the shader through register c1, so its register index must
        /// match the shader file.
        /// </summary>
        public static readonly DependencyProperty BlackLevelProperty =
            DependencyProperty.Register("BlackLevel", typeof(double), typeof(MonocolorEffect), new UIPropertyMetadata(0.251D, PixelShaderConstantCallback(1)));


        public MonocolorEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("pack://application:,,,/BK.Platform.Presentation.WPFStyles;component/PixelShaders/MonocolorEffect.ps", UriKind.Absolute);
            this.PixelShader = pixelShader;
            // Without these three calls, the shader would run with its registers unset until each
            // property first changes.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(FilterColorProperty);
            this.UpdateShaderValue(BlackLevelProperty);
        }

        public Brush Input
        {
            get { return (Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        // Filter color.
        public Color FilterColor
        {
            get { return (Color)this.GetValue(FilterColorProperty); }
            set { this.SetValue(FilterColorProperty, value); }
        }

        // Filter Black Level --
        // below this level the filter color will be treated as mask. Hence black
        // would be completly masked by the FilterColor.
        public double BlackLevel
        {
            get { return (double)this.GetValue(BlackLevelProperty); }
            set { this.SetValue(BlackLevelProperty, value); }
        }

    }
}
