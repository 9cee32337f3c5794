/*
 * A RepeatButton for tab strips, raising Click repeatedly while held down. Its TabStyle lets the
 * template pick a look, and its default style is keyed on its own type.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 标签控件中滚动按钮呈现的自定义控件
    /// </summary>
    public class BKTabScrollButton : RepeatButton
    {
        public static readonly DependencyProperty TabStyleProperty = DependencyProperty.Register("TabStyle", typeof(BKTabStyle), typeof(BKTabScrollButton), new PropertyMetadata(BKTabStyle.Default));

        static BKTabScrollButton()
        {
            BKTabScrollButton.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabScrollButton), new FrameworkPropertyMetadata(typeof(BKTabScrollButton)));
        }

        public BKTabStyle TabStyle
        {
            get { return (BKTabStyle)GetValue(TabStyleProperty); }
            set { SetValue(TabStyleProperty, value); }
        }
    }
}
