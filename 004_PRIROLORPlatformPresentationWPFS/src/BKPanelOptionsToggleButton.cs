/*
 * A toggle button with two image slots, Icon and ToggledStateIcon, plus a default style keyed by
 * its own type. The class only stores the two images. It never reads them or its checked state, so
 * any switch between the images has to come from the style.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPanelOptionsToggleButton : ToggleButton
    {
        #region Fields

        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty ToggledStateIconProperty;

        #endregion

        #region Ctor
        public BKPanelOptionsToggleButton()
        {
        }

        static BKPanelOptionsToggleButton()
        {
            // Both images default to null, so the getters return null until a style, a binding or
            // a caller assigns an image.
            IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKPanelOptionsToggleButton), new PropertyMetadata(null));
            ToggledStateIconProperty = DependencyProperty.Register("ToggledStateIcon", typeof(ImageSource), typeof(BKPanelOptionsToggleButton), new PropertyMetadata(null));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelOptionsToggleButton), new FrameworkPropertyMetadata(typeof(BKPanelOptionsToggleButton)));
        }

        #endregion

        #region Properties

        public ImageSource Icon
        {
            get { return (ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        public ImageSource ToggledStateIcon
        {
            get { return (ImageSource)this.GetValue(ToggledStateIconProperty); }
            set { this.SetValue(ToggledStateIconProperty, value); }
        }
        #endregion

    }
}
