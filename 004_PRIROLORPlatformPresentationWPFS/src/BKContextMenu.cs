/*
 * A ContextMenu subclass with one extra boolean property; the static constructor makes WPF look
 * for its default style under this type instead of ContextMenu's.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKContextMenu : ContextMenu
    {
        /// <summary>
        /// Binds two-way by default, so a binding with no explicit Mode writes changes back; this
        /// class never reads the value.
        /// </summary>
        public static readonly DependencyProperty UseMinimumItemWidthProperty =
            DependencyProperty.Register("UseMinimumItemWidth", typeof(bool), typeof(BKContextMenu), new FrameworkPropertyMetadata(default(bool), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool UseMinimumItemWidth
        {
            get { return (bool)GetValue(UseMinimumItemWidthProperty); }
            set { SetValue(UseMinimumItemWidthProperty, value); }
        }

        static BKContextMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKContextMenu), new FrameworkPropertyMetadata(typeof(BKContextMenu)));
        }
    }
}
