/*
 * A ScrollViewer with two boolean dependency properties, Overlay and ShowButtonsAtOneEnd, that
 * exist only for its style and template to read; no code here reacts when either changes. The
 * static constructor switches the default style key to this type, which is what lets the theme
 * apply a dedicated template.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 面板滚动查看控件
    /// </summary>
    public class BKPanelScrollViewer : ScrollViewer
    {
        /// <summary>
        /// Identifies the <see cref="Overlay"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty OverlayProperty = DependencyProperty.Register("Overlay", typeof(bool), typeof(BKPanelScrollViewer), new PropertyMetadata(true));

        /// <summary>
        /// Identifies the <see cref="ShowButtonsAtOneEnd"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowButtonsAtOneEndProperty = DependencyProperty.Register("ShowButtonsAtOneEnd", typeof(bool), typeof(BKPanelScrollViewer), new PropertyMetadata(default(bool)));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKPanelScrollViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPanelScrollViewer), new FrameworkPropertyMetadata(typeof(BKPanelScrollViewer)));
        }

        /// <summary>
        /// 获取或设置滚动条是否悬浮，不与内容坐标水平或垂直排列
        /// </summary>
        public bool Overlay
        {
            get
            {
                // Overlay defaults to true, unlike the other flag, so an instance with no setting
                // anywhere reports true here.
                return (bool)GetValue(OverlayProperty);
            }

            set
            {
                SetValue(OverlayProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置按钮是否集中显示在一块
        /// </summary>
        public bool ShowButtonsAtOneEnd
        {
            get
            {
                // Defaults to false; this is a separate registration from the same-named property
                // on the panel scroll bar, and nothing in code links the two.
                return (bool)GetValue(ShowButtonsAtOneEndProperty);
            }

            set
            {
                SetValue(ShowButtonsAtOneEndProperty, value);
            }
        }
    }
}
