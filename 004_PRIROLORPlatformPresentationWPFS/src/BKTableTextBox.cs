/*
 * BKTextBox subclass with its own default style key that clears its BKToolTip Reference value when
 * unloaded.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTableTextBox : BKTextBox
    {
        public BKTableTextBox()
        {
            Unloaded += BKTableTextBox_Unloaded;
        }

        private void BKTableTextBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (BKToolTip.GetReference(this) != null) BKToolTip.SetReference(this, null);
            // Because the handler unsubscribes itself, the clear runs on the first unload only,
            // and a later reload and unload leaves Reference as set.
            Unloaded -= BKTableTextBox_Unloaded;
        }

        static BKTableTextBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableTextBox),
                new FrameworkPropertyMetadata(typeof(BKTableTextBox)));
        }
    }
}
