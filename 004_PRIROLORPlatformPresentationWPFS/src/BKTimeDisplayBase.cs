/*
 * Extends TextBox with dependency properties that hold a time split into hour, minute, second,
 * millisecond and microsecond strings. Alongside those strings it keeps the separators between
 * them, a visibility flag for each part and a numeric format string for each part.
 * BKTimeSpanDisplay fills the part strings and then calls UpdateTextAndPartialStrings, which joins
 * the visible parts into Text and blanks the hidden ones. None of these properties has a change
 * callback, so assigning a part or a flag directly leaves Text stale until that method runs again.
 */
using System.Text;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
	/// <summary>
	/// Holds display state only and does no parsing; the shown Text is whatever the last
	/// UpdateTextAndPartialStrings call built from the part strings.
	/// </summary>
	public class BKTimeDisplayBase : System.Windows.Controls.TextBox
	{

		#region IconBase

		#region Colon1

		/// <summary>
		/// Separator before the minutes. UpdateTextAndPartialStrings rewrites Colon1, Colon2 and
		/// Dot1 to their symbol or to "" depending on whether anything precedes them, so these
		/// defaults matter only before that first call.
		/// </summary>
		internal static readonly DependencyProperty Colon1Property = DependencyProperty.Register("Colon1", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(":"));

		internal string Colon1
		{
			get { return (string)GetValue(Colon1Property); }
			set { SetValue(Colon1Property, value); }
		}

		#endregion

		#region Colon2

		internal static readonly DependencyProperty Colon2Property = DependencyProperty.Register("Colon2", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(":"));

		internal string Colon2
		{
			get { return (string)GetValue(Colon2Property); }
			set { SetValue(Colon2Property, value); }
		}

		#endregion

		#region Dot1

		internal static readonly DependencyProperty Dot1Property = DependencyProperty.Register("Dot1", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata("."));

		internal string Dot1
		{
			get { return (string)GetValue(Dot1Property); }
			set { SetValue(Dot1Property, value); }
		}

		#endregion

		#region Dot2

		/// <summary>
		/// Unlike the other separators, this defaults to empty, which matches ShowMicroseconds
		/// starting false. It becomes "." only when microseconds are shown after another part.
		/// </summary>
		internal static readonly DependencyProperty Dot2Property = DependencyProperty.Register("Dot2", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(""));

		internal string Dot2
		{
			get { return (string)GetValue(Dot2Property); }
			set { SetValue(Dot2Property, value); }
		}

		#endregion

		#region FontSizeMilliseconds

		public static readonly DependencyProperty FontSizeMillisecondsProperty = DependencyProperty.Register("FontSizeMilliseconds", typeof(double), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			24.0)
			);

		public double FontSizeMilliseconds
		{
			get { return (double)GetValue(FontSizeMillisecondsProperty); }
			set
			{
				SetValue(FontSizeMillisecondsProperty, value);
			}
		}

		#endregion

		#region FontSizeMicroseconds

		public static readonly DependencyProperty FontSizeMicrosecondsProperty = DependencyProperty.Register("FontSizeMicroseconds", typeof(double), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			24.0)
			);

		public double FontSizeMicroseconds
		{
			get { return (double)GetValue(FontSizeMicrosecondsProperty); }
			set
			{
				SetValue(FontSizeMicrosecondsProperty, value);
			}
		}

		#endregion

		#region Hour

		/// <summary>
		/// Holds the hour as ready-to-append text rather than a number. UpdateTextAndPartialStrings
		/// copies it verbatim and overwrites it with "" when ShowHours is false.
		/// </summary>
		public static readonly DependencyProperty HourProperty = DependencyProperty.Register("Hour", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string Hour
		{
			get { return (string)GetValue(HourProperty); }
			set
			{
				SetValue(HourProperty, value);
			}
		}

		#endregion

		#region HourFormat

		/// <summary>
		/// Numeric format string applied to an integer component, so "00" pads 7 to "07".
		/// BKTimeSpanDisplay.SplitUpTimeSpan uses it for the hour part, and the other format
		/// properties work the same way for their parts.
		/// </summary>
		public static readonly DependencyProperty HourFormatProperty = DependencyProperty.Register("HourFormat", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string HourFormat
		{
			get { return (string)GetValue(HourFormatProperty); }
			set
			{
				SetValue(HourFormatProperty, value);
			}
		}

		#endregion

		#region ShowHours

		/// <summary>
		/// The visibility flags are internal; BKTimeSpanDisplay sets them from its Format string.
		/// </summary>
		internal static readonly DependencyProperty ShowHoursProperty = DependencyProperty.Register("ShowHours", typeof(bool), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			true)
			);

		internal bool ShowHours
		{
			get { return (bool)GetValue(ShowHoursProperty); }
			set { SetValue(ShowHoursProperty, value); }
		}

		#endregion

		#region Label

		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"")
			);

		public string Label
		{
			get { return (string)GetValue(LabelProperty); }
			set
			{
				SetValue(LabelProperty, value);
			}
		}

		#endregion

		#region Microsecond

		/// <summary>
		/// Defaults to empty because microseconds start hidden. BKTimeSpanDisplay fills it with the
		/// three digits that follow the milliseconds.
		/// </summary>
		public static readonly DependencyProperty MicrosecondProperty = DependencyProperty.Register("Microsecond", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"")
			);

		public string Microsecond
		{
			get { return (string)GetValue(MicrosecondProperty); }
			set
			{
				SetValue(MicrosecondProperty, value);
			}
		}

		#endregion

		#region MicrosecondFormat

		public static readonly DependencyProperty MicrosecondFormatProperty = DependencyProperty.Register("MicrosecondFormat", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"000")
			);

		public string MicrosecondFormat
		{
			get { return (string)GetValue(MicrosecondFormatProperty); }
			set
			{
				SetValue(MicrosecondFormatProperty, value);
			}
		}

		#endregion

		#region ShowMicroseconds

		/// <summary>
		/// This is the only visibility flag that starts false, so the default layout is hours,
		/// minutes, seconds and milliseconds.
		/// </summary>
		internal static readonly DependencyProperty ShowMicrosecondsProperty = DependencyProperty.Register("ShowMicroseconds", typeof(bool), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			false)
			);

		internal bool ShowMicroseconds
		{
			get { return (bool)GetValue(ShowMicrosecondsProperty); }
			set { SetValue(ShowMicrosecondsProperty, value); }
		}

		#endregion

		#region Millisecond

		public static readonly DependencyProperty MillisecondProperty = DependencyProperty.Register("Millisecond", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"000")
			);

		public string Millisecond
		{
			get { return (string)GetValue(MillisecondProperty); }
			set
			{
				SetValue(MillisecondProperty, value);
			}
		}

		#endregion

		#region MillisecondFormat

		public static readonly DependencyProperty MillisecondFormatProperty = DependencyProperty.Register("MillisecondFormat", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"000")
			);

		public string MillisecondFormat
		{
			get { return (string)GetValue(MillisecondFormatProperty); }
			set
			{
				SetValue(MillisecondFormatProperty, value);
			}
		}

		#endregion

		#region ShowMilliseconds

		internal static readonly DependencyProperty ShowMillisecondsProperty = DependencyProperty.Register("ShowMilliseconds", typeof(bool), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			true)
			);

		internal bool ShowMilliseconds
		{
			get { return (bool)GetValue(ShowMillisecondsProperty); }
			set { SetValue(ShowMillisecondsProperty, value); }
		}

		#endregion

		#region Minute

		public static readonly DependencyProperty MinuteProperty = DependencyProperty.Register("Minute", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string Minute
		{
			get { return (string)GetValue(MinuteProperty); }
			set
			{
				SetValue(MinuteProperty, value);
			}
		}

		#endregion

		#region MinuteFormat

		public static readonly DependencyProperty MinuteFormatProperty = DependencyProperty.Register("MinuteFormat", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string MinuteFormat
		{
			get { return (string)GetValue(MinuteFormatProperty); }
			set
			{
				SetValue(MinuteFormatProperty, value);
			}
		}

		#endregion

		#region ShowMinutes

		internal static readonly DependencyProperty ShowMinutesProperty = DependencyProperty.Register("ShowMinutes", typeof(bool), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			true)
			);

		internal bool ShowMinutes
		{
			get { return (bool)GetValue(ShowMinutesProperty); }
			set { SetValue(ShowMinutesProperty, value); }
		}

		#endregion

		#region Second

		public static readonly DependencyProperty SecondProperty = DependencyProperty.Register("Second", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string Second
		{
			get { return (string)GetValue(SecondProperty); }
			set
			{
				SetValue(SecondProperty, value);
			}
		}

		#endregion

		#region SecondFormat

		public static readonly DependencyProperty SecondFormatProperty = DependencyProperty.Register("SecondFormat", typeof(string), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			"00")
			);

		public string SecondFormat
		{
			get { return (string)GetValue(SecondFormatProperty); }
			set
			{
				SetValue(SecondFormatProperty, value);
			}
		}

		#endregion

		#region ShowSeconds

		internal static readonly DependencyProperty ShowSecondsProperty = DependencyProperty.Register("ShowSeconds", typeof(bool), typeof(BKTimeDisplayBase),
			new PropertyMetadata(
			true)
			);

		internal bool ShowSeconds
		{
			get { return (bool)GetValue(ShowSecondsProperty); }
			set { SetValue(ShowSecondsProperty, value); }
		}

		#endregion


		#endregion

		#region methods

		/// <summary>
		/// Builds Text left to right in the fixed order hour, minute, second, millisecond,
		/// microsecond. Each part's separator is emitted only when the builder is already
		/// non-empty, so the first visible part never gets a leading separator. Example: with hours
		/// hidden, Minute "05", Second "09", Millisecond "123" and microseconds hidden, the result
		/// is Colon1 "", Colon2 ":", Dot1 "." and Text "05:09.123".
		/// </summary>
		internal void UpdateTextAndPartialStrings()
		{
			StringBuilder sb = new StringBuilder("");
			// A hidden part is blanked in place, so it must be refilled, as SplitUpTimeSpan does,
			// before its flag is turned back on.
			if (ShowHours) sb.Append(Hour); else Hour = "";
			if (ShowMinutes)
			{
				// The separator is stored on the control as well as appended, so after this call
				// the separator properties agree with what Text shows.
				if (sb.Length > 0) Colon1 = ":"; else Colon1 = "";
				sb.Append(Colon1);
				sb.Append(Minute);
			}
			else { Minute = ""; Colon1 = ""; }
			// Seconds follow the same rule; with hours and minutes both hidden, Colon2 is "" and
			// Text starts with the seconds.
			if (ShowSeconds)
			{
				if (sb.Length > 0) Colon2 = ":"; else Colon2 = "";
				sb.Append(Colon2);
				sb.Append(Second);
			}
			else { Second = ""; Colon2 = ""; }
			// Milliseconds take a dot instead of a colon, so "00:00:01" becomes "00:00:01.250".
			if (ShowMilliseconds)
			{
				if (sb.Length > 0) Dot1 = "."; else Dot1 = "";
				sb.Append(Dot1);
				sb.Append(Millisecond);
			}
			else { Millisecond = ""; Dot1 = ""; }
			// Microseconds follow a second dot; with only seconds, milliseconds and microseconds
			// shown, Text is, for example, "01.250.300".
			if (ShowMicroseconds)
			{
				if (sb.Length > 0) Dot2 = "."; else Dot2 = "";
				sb.Append(Dot2);
				sb.Append(Microsecond);
			}
			else { Microsecond = ""; Dot2 = ""; }
			// Assigning Text replaces whatever the TextBox held before, including anything typed
			// into it.
			Text = sb.ToString();
		}
		#endregion


	}
}
