/*
 * A ComboBoxItem subclass with its own default style key that adds an Icon image source and keeps
 * a HasIcon flag in step with whether Icon is non-null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarSplitButtonItem

    public class BKToolBarSplitButtonItem : ComboBoxItem
    {
        static BKToolBarSplitButtonItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarSplitButtonItem), new FrameworkPropertyMetadata(typeof(BKToolBarSplitButtonItem)));
        }

        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKToolBarSplitButtonItem), new PropertyMetadata(null, OnIconPropertyChanged));

        /// <summary>
        /// Runs whenever Icon changes: setting an image makes HasIcon true, and setting it back to
        /// null makes it false. The default null fires no callback, so HasIcon starts at its own
        /// default of false, which matches.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKToolBarSplitButtonItem tmp = (BKToolBarSplitButtonItem)d;
            if (tmp != null)
                tmp.HasIcon = (e.NewValue != null);
        }

        /// <summary>
        /// Publicly settable, but the next Icon change overwrites any value set here directly.
        /// </summary>
        public bool HasIcon
        {
            get { return (bool)GetValue(HasIconProperty); }
            set { SetValue(HasIconProperty, value); }
        }


        public static readonly DependencyProperty HasIconProperty =
            DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKToolBarSplitButtonItem), new PropertyMetadata(false));
    }

    #endregion
}
