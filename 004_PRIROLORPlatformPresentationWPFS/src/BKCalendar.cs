/*
 * Calendar subclass whose static constructor makes WPF look up a default style keyed by its own
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKCalendar : Calendar
	{
		public BKCalendar()
		{
		}

		static BKCalendar()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKCalendar),
				new FrameworkPropertyMetadata(typeof(BKCalendar)));
		}
	}
}
