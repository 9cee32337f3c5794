/*
 * A Menu with its own default style key and a boolean UseMinimumItemWidth dependency property that
 * defaults to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMenuBase : Menu
    {
 
        public static readonly DependencyProperty UseMinimumItemWidthProperty;

        #region public constructor methods
        public BKMenuBase()
        {
        }
        #endregion

        static BKMenuBase()
        {
            // Binds two-way by default, so a binding on this property with no explicit Mode also
            // writes back to its source; no code in this class reads the value.
            UseMinimumItemWidthProperty = DependencyProperty.Register("UseMinimumItemWidth", typeof(bool), typeof(BKMenuBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMenuBase), new FrameworkPropertyMetadata(typeof(BKMenuBase)));
        }


        public bool UseMinimumItemWidth
        {
            get
            {
                return (bool)GetValue(UseMinimumItemWidthProperty);
            }
            set
            {
                SetValue(UseMinimumItemWidthProperty, value);
            }
        }
    }
}
