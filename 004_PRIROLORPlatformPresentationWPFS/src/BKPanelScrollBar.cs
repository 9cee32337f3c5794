/*
 * A ScrollBar that carries one extra boolean, ShowButtonsAtOneEnd, for its style to read; the
 * class itself never consults the value. The static constructor redirects the default style key,
 * so a theme style keyed to this type is used instead of the plain ScrollBar look.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// 面板滚动条控件
    /// </summary>
    public class BKPanelScrollBar : ScrollBar
    {
        /// <summary>
        /// Identifies the <see cref="ShowButtonsAtOneEnd"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowButtonsAtOneEndProperty = DependencyProperty.Register("ShowButtonsAtOneEnd", typeof(bool), typeof(BKPanelScrollBar), new PropertyMetadata(default(bool)));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKPanelScrollBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelScrollBar), new FrameworkPropertyMetadata(typeof(BKPanelScrollBar)));
        }

        /// <summary>
        /// 获取或设置按钮是否集中显示在一块
        /// </summary>
        public bool ShowButtonsAtOneEnd
        {
            get
            {
                // Returns the effective value, which stays false until it is set locally, by a
                // style or by a binding.
                return (bool)GetValue(ShowButtonsAtOneEndProperty);
            }

            set
            {
                SetValue(ShowButtonsAtOneEndProperty, value);
            }
        }
    }
}
