/*
 * A ScrollViewer that adds an IsInverted flag for its template; the static constructor redirects
 * the default style key to this type so the theme's own style applies, and nothing here reacts to
 * the flag.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 滚动查看控件
    /// </summary>
    public class BKScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Identifies the <see cref="IsInverted"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(BKScrollViewer), new PropertyMetadata(default(bool)));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKScrollViewer), new FrameworkPropertyMetadata(typeof(BKScrollViewer)));
        }

        /// <summary>
        /// 获取或设置面板是否翻转
        /// </summary>
        public bool IsInverted
        {
            get
            {
                // False by default; this is a separate registration from the scroll bar's
                // IsInverted, and code does not tie the two together.
                return (bool)GetValue(IsInvertedProperty);
            }

            set
            {
                SetValue(IsInvertedProperty, value);
            }
        }
    }
}
