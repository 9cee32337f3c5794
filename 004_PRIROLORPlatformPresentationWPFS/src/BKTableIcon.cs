/*
 * Image subclass that only redirects WPF's default style lookup to a style keyed by BKTableIcon.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
	public class BKTableIcon : Image
	{
		public BKTableIcon()
		{
		}

		static BKTableIcon()
		{
			System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTableIcon),
				new FrameworkPropertyMetadata(typeof(BKTableIcon)));
		}
	}
}
