/*
 * A RepeatButton with an Icon image and a HasIcon flag that the Icon change callback keeps in
 * step, so a template can test the flag instead of comparing the image with null. The static
 * constructor redirects the default style key to this type.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    /// <summary>
    /// 缩放滑块按钮控件
    /// </summary>
    public class BKZoomSliderRepeatButton : RepeatButton
    {
        /// <summary>
        /// Identifies the <see cref="HasIcon"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKZoomSliderRepeatButton), new PropertyMetadata(default(bool)));

        /// <summary>
        /// Identifies the <see cref="Icon"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKZoomSliderRepeatButton), new PropertyMetadata(null, new PropertyChangedCallback(OnIconPropertyChanged)));

        /// <summary>
        /// 静态构造
        /// </summary>
        static BKZoomSliderRepeatButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKZoomSliderRepeatButton), new FrameworkPropertyMetadata(typeof(BKZoomSliderRepeatButton)));
        }

        /// <summary>
        /// 获取或设置是否有图标
        /// </summary>
        public bool HasIcon
        {
            get
            {
                // HasIcon is writable too, so a value set directly holds only until the next Icon
                // change overwrites it.
                return (bool)GetValue(HasIconProperty);
            }

            set
            {
                SetValue(HasIconProperty, value);
            }
        }

        /// <summary>
        /// 获取或设置图标图像ImageSource
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                return (ImageSource)GetValue(IconProperty);
            }

            set
            {
                SetValue(IconProperty, value);
            }
        }

        /// <summary>
        /// Icon属性改变后调用
        /// </summary>
        /// <param name="d">依赖项对象</param>
        /// <param name="e">属性状态</param>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every effective change of Icon, including ClearValue: setting an image gives
            // true and clearing it to null gives false, while setting the same image again raises
            // no change and leaves the flag alone.
            BKZoomSliderRepeatButton repeatButton = d as BKZoomSliderRepeatButton;
            if (repeatButton != null)
                repeatButton.HasIcon = e.NewValue != null;
        }
    }
}
