/*
 * A GroupBox subclass that adds a string Title and makes WPF look for its default style under this
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainMenuView : GroupBox
    {
        /// <summary>
        /// Falls back to "No Title" when nothing is set. There is no change callback, so the
        /// control itself does nothing when the title changes.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(BKMainMenuView), new PropertyMetadata("No Title"));

        static BKMainMenuView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainMenuView), new FrameworkPropertyMetadata(typeof(BKMainMenuView)));
        }

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }
    }
}
