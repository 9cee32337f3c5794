/*
 * A TabControl that adds settings for its template: two custom content slots, a tab sizing mode,
 * tab collapsing, a tab orientation, an inverted look, and the visibility of a subtask toggle
 * button. All seven are plain dependency properties with defaults and no change callbacks, so the
 * control performs no layout or logic with them. The static constructor swaps the default style
 * key so the theme template for this type is used.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 子任务选项卡控件
    /// </summary>
    public class BKSubTaskTabControl : TabControl
    {
        /// <summary>
        /// 依赖项属性LeadingCustomContentProperty
        /// </summary>
        public static readonly DependencyProperty LeadingCustomContentProperty = DependencyProperty.Register("LeadingCustomContent", typeof(object), typeof(BKSubTaskTabControl), new PropertyMetadata(null));

        /// <summary>
        /// 依赖项属性TrailingCustomContentProperty
        /// </summary>
        public static readonly DependencyProperty TrailingCustomContentProperty = DependencyProperty.Register("TrailingCustomContent", typeof(object), typeof(BKSubTaskTabControl), new PropertyMetadata(null));

        /// <summary>
        /// 依赖项属性TabSizeProperty
        /// </summary>
        public static readonly DependencyProperty TabSizeProperty = DependencyProperty.Register("TabSize", typeof(BKTabSize), typeof(BKSubTaskTabControl), new PropertyMetadata(BKTabSize.Equal));

        /// <summary>
        /// 依赖项属性CollapseTabsProperty
        /// </summary>
        public static readonly DependencyProperty CollapseTabsProperty = DependencyProperty.Register("CollapseTabs", typeof(bool), typeof(BKSubTaskTabControl), new PropertyMetadata(false));

        /// <summary>
        /// 依赖项属性TabOrientationProperty
        /// </summary>
        public static readonly DependencyProperty TabOrientationProperty = DependencyProperty.Register("TabOrientation", typeof(Orientation), typeof(BKSubTaskTabControl), new PropertyMetadata(Orientation.Vertical));

        /// <summary>
        /// 依赖项属性InvertedAppearanceProperty
        /// </summary>
        public static readonly DependencyProperty InvertedAppearanceProperty = DependencyProperty.Register("InvertedAppearance", typeof(bool), typeof(BKSubTaskTabControl), new PropertyMetadata(false));

        /// <summary>
        /// 依赖项属性ShowSubtaskToggleButtonProperty
        /// </summary>
        public static readonly DependencyProperty ShowSubtaskToggleButtonProperty = DependencyProperty.Register("ShowSubtaskToggleButton", typeof(Visibility), typeof(BKSubTaskTabControl), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// 初始化 BKSubTaskTabControl 类的实例
        /// </summary>
        public BKSubTaskTabControl()
        {
        }

        /// <summary>
        /// 初始化 BKSubTaskTabControl 类
        /// </summary>
        static BKSubTaskTabControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKSubTaskTabControl), new FrameworkPropertyMetadata(typeof(BKSubTaskTabControl)));
        }

        /// <summary>
        /// 获取或设置领先的自定义内容
        /// </summary>
        public object LeadingCustomContent
        {
            get
            {
                // Returns the stored object without a cast, because the property is typed object
                // and defaults to null.
                return GetValue(LeadingCustomContentProperty);
            }

            set
            {
                SetValue(LeadingCustomContentProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置后置的自定义内容
        /// </summary>
        public object TrailingCustomContent
        {
            get
            {
                // Same as the leading slot: any object, null by default, with no callback to react
                // when it changes.
                return GetValue(TrailingCustomContentProperty);
            }

            set
            {
                SetValue(TrailingCustomContentProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置选项卡大小标识
        /// </summary>
        public BKTabSize TabSize
        {
            get
            {
                // Defaults to BKTabSize.Equal.
                return (BKTabSize)GetValue(TabSizeProperty);
            }

            set
            {
                SetValue(TabSizeProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置折叠选项卡标识
        /// </summary>
        public bool CollapseTabs
        {
            get
            {
                // Defaults to false.
                return (bool)GetValue(CollapseTabsProperty);
            }

            set
            {
                SetValue(CollapseTabsProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置选项卡排列方式
        /// </summary>
        public Orientation TabOrientation
        {
            get
            {
                // Defaults to Vertical; this is separate from the inherited TabStripPlacement, and
                // nothing here keeps the two consistent.
                return (Orientation)GetValue(TabOrientationProperty);
            }

            set
            {
                SetValue(TabOrientationProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置是否颠倒外观
        /// </summary>
        public bool InvertedAppearance
        {
            get
            {
                // Defaults to false.
                return (bool)GetValue(InvertedAppearanceProperty);
            }

            set
            {
                SetValue(InvertedAppearanceProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置是否显示子任务开关按钮
        /// </summary>
        public Visibility ShowSubtaskToggleButton
        {
            get
            {
                // Typed as Visibility rather than bool, so it can be bound straight to an
                // element's Visibility without a converter; it defaults to Visible, and Hidden and
                // Collapsed are both accepted.
                return (Visibility)GetValue(ShowSubtaskToggleButtonProperty);
            }

            set
            {
                SetValue(ShowSubtaskToggleButtonProperty, value);
            }
        }
    }
}
