/*
 * Shows a TimeSpan through the base class's part strings. Changing Format or TimeSpan calls
 * SplitUpTimeSpan, which formats each component and then has the base rebuild Text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTimeSpanDisplay : BKTimeDisplayBase
    {

        /// <summary>
        /// Makes a theme style keyed by this type supply its template instead of the TextBox style.
        /// </summary>
        static BKTimeSpanDisplay()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTimeSpanDisplay), new FrameworkPropertyMetadata(typeof(BKTimeSpanDisplay)));
        }

        #region Format

        /// <summary>
        /// The default never passes through the callback, so the initial visibility comes from the
        /// base flags, which already match it.
        /// </summary>
        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register("Format", typeof(string), typeof(BKTimeSpanDisplay),
                        new FrameworkPropertyMetadata("HH:mm:ss.fff",
                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                            new PropertyChangedCallback(OnFormatPropertyChanged)));

        /// <summary>
        /// Format is only scanned for markers, never used to format: "mm:ss.ff" shows minutes,
        /// seconds and milliseconds, while digit counts still come from the per-part format
        /// properties.
        /// </summary>
        private static void OnFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
			BKTimeSpanDisplay ctrl = (BKTimeSpanDisplay)d;
            string newFormat = (string)e.NewValue;
            if (ctrl != null && newFormat != null)
            {
                ctrl.ShowHours = newFormat.Contains("H");
                ctrl.ShowMinutes = newFormat.Contains("m");
                ctrl.ShowSeconds = newFormat.Contains("ss");
                ctrl.ShowMilliseconds = newFormat.Contains("f");
                ctrl.ShowMicroseconds = newFormat.Contains("ffff");
                ctrl.SplitUpTimeSpan();
            }
        }

        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        #endregion

        #region TimeSpan

        public static readonly DependencyProperty TimeSpanProperty =
            DependencyProperty.Register("TimeSpan", typeof(TimeSpan), typeof(BKTimeSpanDisplay),
                        new PropertyMetadata(TimeSpan.Zero, OnTimeSpanChanged));

        private static void OnTimeSpanChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKTimeSpanDisplay bkTimeSpanDisplay)
            {
                bkTimeSpanDisplay.SplitUpTimeSpan();
            }
        }

        public TimeSpan TimeSpan
        {
            get { return (TimeSpan)GetValue(TimeSpanProperty); }
            set { SetValue(TimeSpanProperty, value); }
        }

		#endregion

		/// <summary>
		/// Hours excludes days, so 26 hours shows "02". Microseconds are the fourth to sixth
		/// fraction digits of the culture-formatted "G" string: 1.2345678 s gives
		/// "0:00:00:01.2345678" and Microsecond "567". The comma branch covers a comma decimal
		/// separator.
		/// </summary>
		internal void SplitUpTimeSpan()
		{
			Hour = TimeSpan.Hours.ToString(HourFormat);
			Minute = TimeSpan.Minutes.ToString(MinuteFormat);
			Second = TimeSpan.Seconds.ToString(SecondFormat);
			Millisecond = TimeSpan.Milliseconds.ToString(MillisecondFormat);
			Microsecond = TimeSpan.ToString("G");
			if (Microsecond.IndexOf(".") >= 0 && Microsecond.Substring(Microsecond.IndexOf(".") + 1).Length > 3) Microsecond = Microsecond.Substring(Microsecond.IndexOf(".") + 4, 3);
			else if (Microsecond.IndexOf(",") >= 0 && Microsecond.Substring(Microsecond.IndexOf(",") + 1).Length > 3) Microsecond = Microsecond.Substring(Microsecond.IndexOf(",") + 4, 3);
			else Microsecond = "";
			UpdateTextAndPartialStrings();
		}
	}
}
