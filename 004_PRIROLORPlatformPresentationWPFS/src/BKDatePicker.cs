/*
 * DatePicker subclass whose only purpose is its own default theme style, keyed by this type rather
 * than by DatePicker.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDatePicker : DatePicker
	{
		public BKDatePicker()
		{
		}

		static BKDatePicker()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDatePicker),
				new FrameworkPropertyMetadata(typeof(BKDatePicker)));
		}
	}
}
