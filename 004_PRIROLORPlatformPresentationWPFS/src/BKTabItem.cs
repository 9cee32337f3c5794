/*
 * A TabItem with extra properties for its template: a hover background, an icon image and its
 * colour, and a TabStyle. BKTabControl generates it as the container for items that are not
 * already tabs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// 提供用于<see cref="BKTabControl"/>控件使用的选项卡项的自定义模型。
    /// </summary>
    public class BKTabItem : TabItem
    {
        /// <summary>
        /// BackgroundHover and Icon default to null, so a template using them has to cope with an
        /// absent brush or image.
        /// </summary>
        public static readonly DependencyProperty BackgroundHoverProperty = DependencyProperty.Register("BackgroundHover", typeof(Brush), typeof(BKTabItem), new PropertyMetadata(null));
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKTabItem), new PropertyMetadata(null));
        /// <summary>
        /// IconColor starts at the default Color value until it is set.
        /// </summary>
        public static readonly DependencyProperty IconColorProperty = DependencyProperty.Register("IconColor", typeof(Color), typeof(BKTabItem), new PropertyMetadata(default(Color)));
        public static readonly DependencyProperty TabStyleProperty = DependencyProperty.Register("TabStyle", typeof(BKTabStyle), typeof(BKTabItem), new PropertyMetadata(BKTabStyle.Default));
        
        static BKTabItem()
        {
            // Points the default style at the theme style keyed on BKTabItem.
            BKTabItem.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTabItem), new FrameworkPropertyMetadata(typeof(BKTabItem)));
        }

        public Brush BackgroundHover
        {
            get { return (Brush)GetValue(BackgroundHoverProperty); }
            set { SetValue(BackgroundHoverProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        
        public Color IconColor
        {
            get { return (Color)GetValue(IconColorProperty); }
            set { SetValue(IconColorProperty, value); }
        }

        public BKTabStyle TabStyle
        {
            get { return (BKTabStyle)GetValue(TabStyleProperty); }
            set { SetValue(TabStyleProperty, value); }
        }
    }
}
