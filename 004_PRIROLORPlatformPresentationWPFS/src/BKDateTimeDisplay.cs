/*
 * Shows a DateTime split into hour, minute, second, millisecond and microsecond strings held by
 * the base class. Changing DateTime re-splits the value, while changing Format first sets the Show
 * flags from the letters in the format and then re-splits. SplitUpDateTime fills every part before
 * calling the base refresh.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDateTimeDisplay : BKTimeDisplayBase
    {
	    public static readonly DependencyProperty DateTimeProperty;
	    public static readonly DependencyProperty FormatProperty;

        static BKDateTimeDisplay()
        {
            // The default is DateTime.Today, read once when the type initializes, so it stays that
            // date with a midnight time.
            DateTimeProperty =
	            DependencyProperty.Register("DateTime", typeof(System.DateTime), typeof(BKDateTimeDisplay),
		            new PropertyMetadata((System.DateTime.Today), OnDateTimeChanged));

			FormatProperty =
				DependencyProperty.Register("Format", typeof(string), typeof(BKDateTimeDisplay),
					new FrameworkPropertyMetadata("HH:mm:ss.fff", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFormatPropertyChanged));

			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDateTimeDisplay),
				new FrameworkPropertyMetadata(typeof(BKDateTimeDisplay)));

        }

        public BKDateTimeDisplay()
        {
        }
        
        private static void OnDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKDateTimeDisplay owner = d as BKDateTimeDisplay;
            if (owner != null)
            {
                owner.SplitUpDateTime();
            }
        }

        public System.DateTime DateTime
        {
            get { return (System.DateTime)GetValue(DateTimeProperty); }
            set { SetValue(DateTimeProperty, value); }
        }

        private static void OnFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
	        BKDateTimeDisplay owner = (BKDateTimeDisplay)d;
	        var format = (string)e.NewValue;

	        // A null format leaves the flags and parts as they were.
	        if (owner != null && format != null)
	        {
		        // These checks are case-sensitive: the default "HH:mm:ss.fff" turns on hours,
		        // minutes, seconds and milliseconds but not microseconds, which need "ffff".
		        owner.ShowHours = format.Contains("H") ? true : false;
		        owner.ShowMinutes = format.Contains("m") ? true : false;
		        owner.ShowSeconds = format.Contains("ss") ? true : false;
		        owner.ShowMilliseconds = format.Contains("f") ? true : false;
		        owner.ShowMicroseconds = format.Contains("ffff") ? true : false;

		        owner.SplitUpDateTime();
	        }
        }

		public string Format
		{
			get
			{
				return (string)GetValue(FormatProperty);
			}
			set
			{
				SetValue(FormatProperty, value);
			}
		}

        internal void SplitUpDateTime()
        {
	        Hour = DateTime.Hour.ToString(HourFormat);
	        Minute = DateTime.Minute.ToString(MinuteFormat);
	        Second = DateTime.Second.ToString(SecondFormat);
	        Millisecond = DateTime.Millisecond.ToString(MillisecondFormat);
	        // For 14:05:09.123456 the string is "14:05:09.123456", and skipping 12 characters
	        // drops the three millisecond digits to keep "456".
	        Microsecond = DateTime.ToString("HH:mm:ss.ffffff").Substring(12);

			// This runs only after all parts are set, so the refresh works from current values.
			UpdateTextAndPartialStrings();
        }
    }
}
