/*
 * Extends the WPF DatePicker with hour, minute, second and sub-second text boxes, and keeps one
 * decimal TotalSeconds value as the source for every other selected value. TotalSeconds holds
 * whole seconds since DateTime.MinValue plus a fraction down to femtoseconds. A change to the
 * hour, minute, second, millisecond, femtosecond, SelectedDate or SelectedDateTime property
 * rebuilds TotalSeconds. The TotalSeconds callback then writes the parts back out while the
 * IgnorePropertyChanged flag stops those writes from recomputing it. Keyboard, text-input,
 * mouse-wheel and spin-button handlers attached to named template parts in OnApplyTemplate change
 * either the boxes' text or the part properties, wrapping at each range's ends, and per-box digit
 * counters move focus to the next box after two accepted digits.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
	/// <summary>
	/// The template must supply TextBoxes named PART_Hours, PART_Minutes, PART_Seconds and
	/// PART_Decimals and a BKSpinButton named PART_SpinButton, because the handlers below use these
	/// fields directly once the template is applied.
	/// </summary>
	public class BKDateTimePicker : DatePicker {
		private TextBox part_Hours;
		private TextBox part_Minutes;
		private TextBox part_Seconds;
		/// <summary>
		/// Holds the sub-second digits as a left-aligned fraction, so "5" means 0.5 s; it is read
		/// by right-padding the text to 15 digits of femtoseconds.
		/// </summary>
		private TextBox part_Decimals;
		private BKSpinButton part_SpinButton;

		public static readonly DependencyProperty DefaultUpDownBindingProperty;
		public static readonly DependencyProperty ModeProperty;
		public static readonly DependencyProperty OrientationProperty;
		public static readonly DependencyProperty PrecisionProperty;
		/// <summary>
		/// Carries date and time only to the millisecond; digits finer than that live in
		/// SelectedFemtosecond.
		/// </summary>
		public static readonly DependencyProperty SelectedDateTimeProperty;
		/// <summary>
		/// Fraction of the current second in femtoseconds, 0 to 10^15 − 1; for example 0.25 s is
		/// 250000000000000.
		/// </summary>
		public static readonly DependencyProperty SelectedFemtosecondProperty;
		public static readonly DependencyProperty SelectedHourProperty;
		public static readonly DependencyProperty SelectedMillisecondProperty;
		public static readonly DependencyProperty SelectedMinuteProperty;
		public static readonly DependencyProperty SelectedSecondProperty;
		/// <summary>
		/// Whole seconds since DateTime.MinValue plus the sub-second fraction; every part property
		/// is derived from this value in OnTotalSecondsChanged.
		/// </summary>
		public static readonly DependencyProperty TotalSecondsProperty;

		static BKDateTimePicker() {
			DefaultUpDownBindingProperty = DependencyProperty.Register("DefaultUpDownBinding", typeof(BKDateTimeDefaultUpDownBinding), typeof(BKDateTimePicker), new PropertyMetadata(BKDateTimeDefaultUpDownBinding.LowestPrecision));
			ModeProperty = DependencyProperty.Register("Mode", typeof(BKDateTimePickerMode), typeof(BKDateTimePicker), new PropertyMetadata(BKDateTimePickerMode.DateTime));
			OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BKDateTimePicker), new PropertyMetadata(Orientation.Horizontal));
			PrecisionProperty = DependencyProperty.Register("Precision", typeof(BKDateTimePickerPrecision), typeof(BKDateTimePicker), new PropertyMetadata(BKDateTimePickerPrecision.Milliseconds));
			// The default DateTime.Today is evaluated once, when this static constructor runs, not
			// per instance.
			SelectedDateTimeProperty = DependencyProperty.Register("SelectedDateTime", typeof(DateTime), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(DateTime.Today, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateTimeChanged));
			SelectedFemtosecondProperty = DependencyProperty.Register("SelectedFemtosecond", typeof(long), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(Convert.ToInt64(0), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedFemtosecondChanged));
			SelectedHourProperty = DependencyProperty.Register("SelectedHour", typeof(int), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedHourChanged));
			SelectedMillisecondProperty = DependencyProperty.Register("SelectedMillisecond", typeof(int), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedMillisecondChanged));
			SelectedMinuteProperty = DependencyProperty.Register("SelectedMinute", typeof(int), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedMinuteChanged));
			SelectedSecondProperty = DependencyProperty.Register("SelectedSecond", typeof(int), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedSecondChanged));
			// new decimal(0, 0, 0, false, 1) is zero written with one decimal place, that is 0.0.
			TotalSecondsProperty = DependencyProperty.Register("TotalSeconds", typeof(decimal), typeof(BKDateTimePicker), new FrameworkPropertyMetadata(new decimal(0, 0, 0, false, 1), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTotalSecondsChanged));

			DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDateTimePicker), new FrameworkPropertyMetadata(typeof(BKDateTimePicker)));
			// Re-registers the inherited SelectedDate metadata with a null default and a callback,
			// so a day picked in the calendar feeds TotalSeconds.
			SelectedDateProperty.OverrideMetadata(typeof(BKDateTimePicker), new FrameworkPropertyMetadata(null, OnSelectedDatePropertyChanged));
		}

		/// <summary>
		/// Looks up the template parts and subscribes through WeakEventManager, so the text boxes'
		/// event sources do not hold strong references to these handlers.
		/// </summary>
		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			part_Hours = GetTemplateChild("PART_Hours") as TextBox;
			part_Minutes = GetTemplateChild("PART_Minutes") as TextBox;
			part_Seconds = GetTemplateChild("PART_Seconds") as TextBox;
			part_Decimals = GetTemplateChild("PART_Decimals") as TextBox;
			part_SpinButton = GetTemplateChild("PART_SpinButton") as BKSpinButton;

			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Hours, "PreviewKeyDown", NumericTextBox_PreviewKeyDown);
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Minutes, "PreviewKeyDown", NumericTextBox_PreviewKeyDown);
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Seconds, "PreviewKeyDown", NumericTextBox_PreviewKeyDown);
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Decimals, "PreviewKeyDown", NumericTextBox_PreviewKeyDown);

			// Only the three whole-number boxes get key-up, focus and hit-counter handling; the
			// decimals box never triggers auto-advance.
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Hours, "PreviewKeyUp", NumericTextBox_PreviewKeyUp);
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Minutes, "PreviewKeyUp", NumericTextBox_PreviewKeyUp);
			WeakEventManager<TextBox, KeyEventArgs>.AddHandler(part_Seconds, "PreviewKeyUp", NumericTextBox_PreviewKeyUp);

			WeakEventManager<TextBox, RoutedEventArgs>.AddHandler(part_Hours, "GotFocus", Part_Hours_GotFocus);
			WeakEventManager<TextBox, RoutedEventArgs>.AddHandler(part_Minutes, "GotFocus", Part_Minutes_GotFocus);
			WeakEventManager<TextBox, RoutedEventArgs>.AddHandler(part_Seconds, "GotFocus", Part_Seconds_GotFocus);

			WeakEventManager<TextBox, MouseWheelEventArgs>.AddHandler(part_Hours, "MouseWheel", Part_Hours_MouseWheel);
			WeakEventManager<TextBox, MouseWheelEventArgs>.AddHandler(part_Minutes, "MouseWheel", Part_Minutes_MouseWheel);
			WeakEventManager<TextBox, MouseWheelEventArgs>.AddHandler(part_Seconds, "MouseWheel", Part_Seconds_MouseWheel);
			WeakEventManager<TextBox, MouseWheelEventArgs>.AddHandler(part_Decimals, "MouseWheel", Part_Decimals_MouseWheel);

			WeakEventManager<TextBox, TextCompositionEventArgs>.AddHandler(part_Hours, "PreviewTextInput", NumericTextBox_PreviewTextInput);
			WeakEventManager<TextBox, TextCompositionEventArgs>.AddHandler(part_Minutes, "PreviewTextInput", NumericTextBox_PreviewTextInput);
			WeakEventManager<TextBox, TextCompositionEventArgs>.AddHandler(part_Seconds, "PreviewTextInput", NumericTextBox_PreviewTextInput);
			WeakEventManager<TextBox, TextCompositionEventArgs>.AddHandler(part_Decimals, "PreviewTextInput", NumericTextBox_PreviewTextInput);

			// The tunneling preview event runs before the button's own mouse handlers, so the
			// focused box's text is pushed into its property first.
			WeakEventManager<BKSpinButton, MouseButtonEventArgs>.AddHandler(part_SpinButton, "PreviewMouseLeftButtonDown", Part_SpinButton_PreviewMouseLeftButtonDown);
		}

		/// <summary>
		/// Pushes the text of whichever box holds keyboard focus into its matching property; an
		/// empty or whitespace box counts as zero for the whole-number parts.
		/// </summary>
		private void Part_SpinButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			if (part_Hours.IsKeyboardFocusWithin)
				this.SelectedHour = part_Hours.Text.Trim() == "" ? 0 : int.Parse(part_Hours.Text);
			else if (part_Minutes.IsKeyboardFocusWithin)
				this.SelectedMinute = part_Minutes.Text.Trim() == "" ? 0 : int.Parse(part_Minutes.Text);
			else if (part_Seconds.IsKeyboardFocusWithin)
				this.SelectedSecond = part_Seconds.Text.Trim() == "" ? 0 : int.Parse(part_Seconds.Text);
			else if (part_Decimals.IsKeyboardFocusWithin) {
				// Right-pads to 15 digits, so "123" becomes 123000000000000 femtoseconds, which is
				// 123 ms.
				string DecimalStr = part_Decimals.Text + (new string('0', 15 - part_Decimals.Text.Length));
				this.SelectedFemtosecond = long.Parse(DecimalStr);
			}
		}

		/// <summary>
		/// A standard wheel notch reports Delta 120, so Delta / 120 counts notches; integer
		/// division turns a partial delta such as 60 into 0.
		/// </summary>
		private void Part_Hours_MouseWheel(object sender, MouseWheelEventArgs e) {
			// Calculate next SelectedHour value
			int HourNext = this.SelectedHour + e.Delta / 120;
			// Wrap around for values that are outside minimum and maximum
			if (HourNext > 23) {
				// Wraps past the top, e.g. 23 plus one notch gives 24 and 24 % 24 is 0.
				this.SelectedHour = HourNext % 24;
			}
			else if (HourNext < 0) {
				// C# remainder keeps the dividend's sign, so 0 minus one notch gives -1, and 24 +
				// (-1) is 23.
				this.SelectedHour = 24 + (HourNext % 24);
			}
			else {
				this.SelectedHour = HourNext;
			}
		}

		private void Part_Minutes_MouseWheel(object sender, MouseWheelEventArgs e) {
			// Calculate next SelectedMinute value
			int MinuteNext = this.SelectedMinute + e.Delta / 120;
			// Wrap around for values that are outside minimum and maximum
			if (MinuteNext > 59) {
				// Same wrap as hours on a 0–59 range, e.g. 59 + 1 becomes 0 and 0 − 1 becomes 59.
				this.SelectedMinute = MinuteNext % 60;
			}
			else if (MinuteNext < 0) {
				this.SelectedMinute = 60 + (MinuteNext % 60);
			}
			else {
				this.SelectedMinute = MinuteNext;
			}
		}

		private void Part_Seconds_MouseWheel(object sender, MouseWheelEventArgs e) {
			// Calculate next SelectedSecond value
			int SecondNext = this.SelectedSecond + e.Delta / 120;
			// Wrap around for values that are outside minimum and maximum
			if (SecondNext > 59) {
				this.SelectedSecond = SecondNext % 60;
			}
			else if (SecondNext < 0) {
				this.SelectedSecond = 60 + (SecondNext % 60);
			}
			else {
				this.SelectedSecond = SecondNext;
			}
		}

		/// <summary>
		/// Steps SelectedFemtosecond by one unit of the current Precision per wheel notch and wraps
		/// within one second.
		/// </summary>
		private void Part_Decimals_MouseWheel(object sender, MouseWheelEventArgs e) {
			long TickPow = Convert.ToInt64(Math.Pow(10, 15));
			long TickMax = TickPow - 1;
			// Femtoseconds precision has no case below, so its step stays at 1 femtosecond.
			long TickOffset = 1;

			switch (this.Precision) {
				case BKDateTimePickerPrecision.Picoseconds:
					TickOffset = Convert.ToInt64(Math.Pow(10, 3));
					break;
				case BKDateTimePickerPrecision.Nanoseconds:
					TickOffset = Convert.ToInt64(Math.Pow(10, 6));
					break;
				case BKDateTimePickerPrecision.Microseconds:
					TickOffset = Convert.ToInt64(Math.Pow(10, 9));
					break;
				case BKDateTimePickerPrecision.Milliseconds:
					TickOffset = Convert.ToInt64(Math.Pow(10, 12));
					break;
			}

			// Calculate next SelectedFemtosecond value
			long TicksNext = this.SelectedFemtosecond + (e.Delta / 120 * TickOffset);

			// Wrap around for values that are outside minimum and maximum
			if (TicksNext > TickMax) {
				// With Milliseconds precision, 999 ms plus one notch gives 10^15, which wraps to
				// 0.
				this.SelectedFemtosecond = TicksNext % TickPow;
			}
			else if (TicksNext < 0) {
				this.SelectedFemtosecond = TickPow + (TicksNext % TickPow);
			}
			else {
				this.SelectedFemtosecond = TicksNext;
			}
		}

		/// <summary>
		/// Count digits accepted in each box since it last got focus or since the counters were
		/// reset; NumericTextBox_PreviewKeyUp moves focus once a count reaches 2.
		/// </summary>
		private int keyHits_Hours = 0;
		private int keyHits_Minutes = 0;
		private int keyHits_Seconds = 0;
		private void Part_Hours_GotFocus(object sender, RoutedEventArgs e) {
			this.keyHits_Hours = 0;
		}

		private void Part_Minutes_GotFocus(object sender, RoutedEventArgs e) {
			this.keyHits_Minutes = 0;
		}

		private void Part_Seconds_GotFocus(object sender, RoutedEventArgs e) {
			this.keyHits_Seconds = 0;
		}

		/// <summary>
		/// Handles arrow-key stepping, moving between boxes at text edges, and swallowing the space
		/// key; it changes only the box text and assigns no selected property.
		/// </summary>
		private void NumericTextBox_PreviewKeyDown(object sender, KeyEventArgs e) {

			TextBox tb = (sender as TextBox);
			if (tb != null) {
				long TickMax;
				long TickCurrent;
				long TickOffset;
				string NumericFormat;

				if (tb == part_Decimals) { // Our Femtoseconds/Picoseconds/Nanoseconds/Microseconds/Milliseconds TextBox
					// In the decimals box the arrow keys always step one millisecond (10^12 fs)
					// with a top of 999 ms, whatever Precision is; Precision only selects
					// NumericFormat.
					TickMax = 999 * Convert.ToInt64(Math.Pow(10, 12));
					TickOffset = Convert.ToInt64(Math.Pow(10, 12));

					switch (this.Precision) {
						case BKDateTimePickerPrecision.Femtoseconds:
							// For the decimals box only the length of these formats is used,
							// capping the digits shown at 15, 12, 9, 6 or 3.
							NumericFormat = "000############";
							break;
						case BKDateTimePickerPrecision.Picoseconds:
							NumericFormat = "000#########";
							break;
						case BKDateTimePickerPrecision.Nanoseconds:
							NumericFormat = "000######";
							break;
						case BKDateTimePickerPrecision.Microseconds:
							NumericFormat = "000###";
							break;
						case BKDateTimePickerPrecision.Milliseconds:
							NumericFormat = "000";
							break;
						default:
							NumericFormat = "000";
							break;
					}
				}
				else if (tb == part_Seconds || tb == part_Minutes) { // Our Seconds and/or Minutes TextBox
					TickMax = 59;
					TickOffset = 1;
					NumericFormat = "00";
				}
				else { // Our Hours TextBox
					TickMax = 23;
					TickOffset = 1;
					NumericFormat = "00";
				}

				if (tb.Text.Trim() == "") {
					TickCurrent = 0;
				}
				else if (tb == part_Decimals) {
					string DecimalString = tb.Text;
					// Right-pads to a 15-digit femtosecond count, so "5" reads as 500000000000000,
					// which is 500 ms.
					if (DecimalString.Length < 15) DecimalString = DecimalString + (new string('0', 15 - DecimalString.Length));
					TickCurrent = long.Parse(DecimalString);
				}
				else {
					TickCurrent = long.Parse(tb.Text);
				}

				if (e.Key == Key.Up) {
					// Wraps at the top: hours 23 goes to 0. An overshoot adds the step and
					// subtracts the maximum, so 999.5 ms becomes 1000.5 ms minus 999 ms, which is
					// 1.5 ms.
					if (TickCurrent == TickMax)
						TickCurrent = 0;
					else if (TickCurrent + TickOffset > TickMax)
						TickCurrent = TickCurrent + TickOffset - TickMax;
					else
						TickCurrent += TickOffset;

					if (tb == part_Decimals) { // Our Picosecond/Nanosecond/Microsecond/Millisecond TextBox
						// Turns the count back into left-aligned digits. For 20 ms, 20000000000000
						// pads left to "020000000000000", trims to "02", and pads right to "020".
						string DecimalString = TickCurrent.ToString();

						// Format so that left-most characters have 0's
						if (DecimalString.Length < 15) 
							DecimalString = (new string('0', 15 - DecimalString.Length)) + DecimalString;

						// Remove any trailing 0's since we explicitly format it later.
						// This allows for easier padding and cutting of length since we explicitly modify the length next.
						DecimalString = DecimalString.TrimEnd(new char[] { '0' });

						if (DecimalString.Length > NumericFormat.Length) // Cut off excess right-most numbers
							DecimalString = DecimalString.Substring(0, NumericFormat.Length);
						else if (DecimalString.Length < 3) // Pad with 0's on the right-most so that format structure remains the same
							DecimalString = DecimalString + (new string('0', 3 - DecimalString.Length));

						tb.Text = DecimalString;
					}
					else {
						tb.Text = TickCurrent.ToString(NumericFormat);
					}

					// Selecting all lets the next typed digit replace the value, and marking the
					// event handled stops the default caret movement.
					tb.SelectAll();
					e.Handled = true;
				}
				else if (e.Key == Key.Down) {
					// Wraps at the bottom: hours 0 goes to 23, and an empty decimals box goes to
					// 999 ms and shows "999".
					if (TickCurrent == 0)
						TickCurrent = TickMax;
					else if (TickCurrent - TickOffset < 0)
						TickCurrent = TickCurrent - TickOffset + TickMax;
					else
						TickCurrent -= TickOffset;

					if (tb == part_Decimals) { // Our Picosecond/Nanosecond/Microsecond/Millisecond TextBox
						string DecimalString = TickCurrent.ToString();

						// Format so that left-most characters have 0's
						if (DecimalString.Length < 15) 
							DecimalString = (new string('0', 15 - DecimalString.Length)) + DecimalString;

						// Remove any trailing 0's since we explicitly format it later.
						// This allows for easier padding and cutting of length since we explicitly modify the length next.
						DecimalString = DecimalString.TrimEnd(new char[] { '0' });

						if (DecimalString.Length > NumericFormat.Length) // Cut off excess right-most numbers
							DecimalString = DecimalString.Substring(0, NumericFormat.Length);
						else if (DecimalString.Length < 3) // Pad with 0's on the right-most so that format structure remains the same
							DecimalString = DecimalString + (new string('0', 3 - DecimalString.Length));

						tb.Text = DecimalString;
					}
					else {
						tb.Text = TickCurrent.ToString(NumericFormat);
					}

					tb.SelectAll();
					e.Handled = true;
				}
				else if (e.Key == Key.Right && tb.SelectionStart == tb.Text.Length) {
					if (tb == part_Hours) {
						this.part_Minutes.Focus();
						this.part_Minutes.SelectAll();
					}
					else if (tb == part_Minutes) {
						this.part_Seconds.Focus();
						this.part_Seconds.SelectAll();
					}
					else if (tb == part_Seconds) {
						this.part_Decimals.Focus();
						this.part_Decimals.SelectAll();
					}
					e.Handled = true;
				}
				else if (e.Key == Key.Left && tb.SelectionStart == 0 && tb.SelectionLength == 0) {
					if (tb == part_Minutes) {
						this.part_Hours.Focus();
					}
					else if (tb == part_Seconds) {
						this.part_Minutes.Focus();
					}
					else if (tb == part_Decimals) {
						this.part_Seconds.Focus();
					}
					e.Handled = true;
				}
				else if (e.Key == Key.Space) { // If spacebar was pressed we don't want to do anything
					e.Handled = true;
				}
				else if (e.Key == Key.Left || 
					e.Key == Key.LeftAlt || 
					e.Key == Key.LeftCtrl || 
					e.Key == Key.LeftShift || 
					e.Key == Key.Right || 
					e.Key == Key.RightAlt || 
					e.Key == Key.RightCtrl || 
					e.Key == Key.RightShift || 
					e.Key == Key.Delete ||
					e.Key == Key.Back) {
					// Caret, modifier and deletion keys clear all hit counters, so auto-advance
					// needs two fresh digits after any such edit.
					this.ResetHitCounters();
				}
			}
		}

		/// <summary>
		/// Rejects non-digit input, and rejects any digit that would push the box above its range
		/// or past MaxLength, beeping on Windows.
		/// </summary>
		private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
			Regex re = new Regex("^[0-9]+$");
			if (re.IsMatch(e.Text) == false) {
				e.Handled = true;
			}
			else {
				TextBox tb = (sender as TextBox);
				if (tb!= null) {
					long TickMax;
					long TickInputDigits;

					if (tb == part_Decimals) { // Our Femtoseconds/Picoseconds/Nanoseconds/Microseconds/Milliseconds TextBox
						TickMax = Convert.ToInt64(Math.Pow(10, 15)) - 1;
					}
					else if (tb == part_Seconds || tb == part_Minutes) { // Our Seconds and/or Minutes TextBox
						TickMax = 59;
					}
					else { // Our Hours TextBox
						TickMax = 23;
					}

					if (e.Text.Trim() != "") {
						if (tb.Text.Length == tb.MaxLength && tb.SelectionLength == 0) { // Our text is at our maximum length, beep at the user
							if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) System.Media.SystemSounds.Beep.Play();
							e.Handled = true;
						}
						else {
							// An empty box also takes this path, since a selection length of 0
							// equals a text length of 0.
							if (tb.SelectionLength == tb.Text.Length) {
								TickInputDigits = long.Parse(e.Text); // Replace entire number
							}
							else {
								// Splices the digit into the current text at the caret or
								// selection. With "5" in minutes and the caret at the end, typing
								// "9" tests 59, which is accepted.
								String strNewInput = tb.Text.Substring(0, tb.SelectionStart) + e.Text + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);
								TickInputDigits = long.Parse(strNewInput); // Insert character at caret location
							}

							// With "7" in minutes, typing another "7" tests 77, which is above 59,
							// so the input is cancelled.
							if (TickInputDigits > TickMax) {
								if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) System.Media.SystemSounds.Beep.Play();
								e.Handled = true;
							}
							else {
								// Only accepted digits count toward auto-advance.
								if (tb == part_Hours) {
									keyHits_Hours += 1;
								}
								else if (tb == part_Minutes) {
									keyHits_Minutes += 1;
								}
								else if (tb == part_Seconds) {
									keyHits_Seconds += 1;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// After a top-row digit key is released, if two digits have been accepted in this box,
		/// focus jumps to the next box with its text selected; D9 counts only when the box is full.
		/// </summary>
		private void NumericTextBox_PreviewKeyUp(object sender, KeyEventArgs e) {
			TextBox tb = (sender as TextBox);

			if (
				e.Key == Key.D0 ||
				e.Key == Key.D1 ||
				e.Key == Key.D2 ||
				e.Key == Key.D3 ||
				e.Key == Key.D4 ||
				e.Key == Key.D5 ||
				e.Key == Key.D6 ||
				e.Key == Key.D7 ||
				e.Key == Key.D8 ||
				(e.Key == Key.D9 && tb.Text.Length == tb.MaxLength)
				) {

				// Typing "1" then "4" in hours brings keyHits_Hours to 2, so minutes gets focus.
				if (tb == part_Hours && keyHits_Hours == 2) {
					this.part_Minutes.Focus();
					this.part_Minutes.SelectAll();
				}
				else if (tb == part_Minutes && keyHits_Minutes == 2) {
					this.part_Seconds.Focus();
					this.part_Seconds.SelectAll();
				}
				else if (tb == part_Seconds && keyHits_Seconds == 2) {
					this.part_Decimals.Focus();
					this.part_Decimals.SelectAll();
				}
			}
		}

		private void ResetHitCounters() {
			this.keyHits_Hours = 0;
			this.keyHits_Minutes = 0;
			this.keyHits_Seconds = 0;
		}

		/// <summary>
		/// Set only while OnTotalSecondsChanged writes the derived parts; every change callback
		/// returns early while it is true, so those writes do not rebuild TotalSeconds.
		/// </summary>
		private Boolean IgnorePropertyChanged { get; set; }

		public BKDateTimeDefaultUpDownBinding DefaultUpDownBinding {
			get {
				return (BKDateTimeDefaultUpDownBinding)GetValue(DefaultUpDownBindingProperty);
			}
			set {
				SetValue(DefaultUpDownBindingProperty, value);
			}
		}

		public BKDateTimePickerMode Mode {
			get {
				return (BKDateTimePickerMode)GetValue(ModeProperty);
			}
			set {
				SetValue(ModeProperty, value);
			}
		}

		public Orientation Orientation {
			get {
				return (Orientation)GetValue(OrientationProperty);
			}
			set {
				SetValue(OrientationProperty, value);
			}
		}

		/// <summary>
		/// Read by the decimals wheel handler for its step size and by the key-down handler for the
		/// number of digits shown.
		/// </summary>
		public BKDateTimePickerPrecision Precision {
			get {
				return (BKDateTimePickerPrecision)GetValue(PrecisionProperty);
			}
			set {
				SetValue(PrecisionProperty, value);
			}
		}

		/// <summary>
		/// A null new date returns early, so clearing the date leaves the time parts and
		/// TotalSeconds as they were.
		/// </summary>
		private static void OnSelectedDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				// A cleared date leaves the time parts untouched
				if (e.NewValue == null) return;

				DateTime NewDate = (DateTime)e.NewValue;
				// Rebuilds the current date from the whole seconds of TotalSeconds, at 10^7 ticks
				// per second.
				DateTime TotalDateTime = new DateTime(Convert.ToInt64(Math.Truncate(Instance.TotalSeconds)) * Convert.ToInt64(Math.Pow(10, 7)));

				// Only update everything if we have a new date
				if (TotalDateTime.Year != NewDate.Year || TotalDateTime.Month != NewDate.Month || TotalDateTime.Day != NewDate.Day) {
					DateTime newDateTime = new DateTime(NewDate.Year, NewDate.Month, NewDate.Day, Instance.SelectedHour, Instance.SelectedMinute, Instance.SelectedSecond, Instance.SelectedMillisecond);

					// Keeps the current time of day on the new day. Ticks / 10^7 truncated drops
					// the milliseconds, and the full fraction comes back from SelectedFemtosecond
					// / 10^15.
					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(newDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(Instance.SelectedFemtosecond) / Math.Pow(10, 15));
				}
			}
		}

		/// <summary>
		/// A different millisecond means the DateTime was set directly, so the fraction becomes
		/// that millisecond alone; otherwise the femtosecond fraction is kept.
		/// </summary>
		private static void OnSelectedDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				DateTime NewDateTime = (DateTime)e.NewValue;
				decimal newTotalSeconds;

				// If our millisecond value does not match a possible combination of our Femtosecond value
				// then we're dealing with moving the slider thumb or modifying SelectedDateTime directly
				// and subsequently need to recalculate our TotalSeconds so that our Femtosecond value can
				// have all the true digits to go along with the millisecond value
				if (Instance.SelectedMillisecond != NewDateTime.Millisecond) {
					// For example, a new DateTime with 300 ms when SelectedMillisecond is 250
					// gives a fraction of exactly 0.3, dropping any finer digits.
					newTotalSeconds = Convert.ToDecimal(Math.Truncate(NewDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(NewDateTime.Millisecond / 1000d);
				}
				else { // Otherwise we're modifying our Femtosecond value digit-by-digit
					// With SelectedMillisecond 250 and SelectedFemtosecond 250123000000000, the
					// fraction stays 0.250123.
					newTotalSeconds = Convert.ToDecimal(Math.Truncate(NewDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(Instance.SelectedFemtosecond) / Math.Pow(10, 15));

				}

				// Skipping an equal value avoids a redundant TotalSeconds fan-out.
				if (Instance.TotalSeconds != newTotalSeconds) {
					Instance.TotalSeconds = newTotalSeconds;
				}
			}
		}

		public DateTime SelectedDateTime {
			get {
				return (DateTime)GetValue(SelectedDateTimeProperty);
			}
			set {
				SetValue(SelectedDateTimeProperty, value);
			}
		}

		private static void OnSelectedFemtosecondChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			long NewFemtoseconds = (long)e.NewValue;
			// Integer division by 10^12 gives whole milliseconds, e.g. 250123000000000 gives 250.
			int NewMilliseconds = (int)(NewFemtoseconds / Convert.ToInt64(Math.Pow(10, 12)));

			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				// If our millisecond value does not equal our newest value switch over to it
				if (Instance.SelectedMillisecond != NewMilliseconds) {
					// This runs first. If the millisecond differs from SelectedDateTime's,
					// OnSelectedMillisecondChanged rebuilds TotalSeconds using the already stored
					// new SelectedFemtosecond.
					Instance.SelectedMillisecond = NewMilliseconds;
				}

				// If our Femtosecond value does not equal TotalSeconds then
				// we're modifying our Femtosecond value digit-by-digit
				if ((Instance.TotalSeconds - (Convert.ToDecimal(Math.Truncate(Instance.TotalSeconds)) * Convert.ToDecimal(Math.Pow(10, 15)))) != NewFemtoseconds) {
					// Rebuilds TotalSeconds from SelectedDateTime's whole seconds plus
					// NewFemtoseconds / 10^15, so finer digits are kept even when the millisecond
					// did not change.
					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(Instance.SelectedDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(NewFemtoseconds) / Math.Pow(10, 15));
				}
			}
		}

		public long SelectedFemtosecond {
			get {
				return (long)GetValue(SelectedFemtosecondProperty);
			}
			set {
				SetValue(SelectedFemtosecondProperty, value);
			}
		}

		/// <summary>
		/// Replaces the hour in SelectedDateTime and keeps the rest; the DateTime constructor
		/// throws ArgumentOutOfRangeException for an hour outside 0–23.
		/// </summary>
		private static void OnSelectedHourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				int NewHour = (int)e.NewValue;

				// Compares against SelectedDateTime rather than the old property value, so a value
				// already matching it does nothing.
				if (NewHour != Instance.SelectedDateTime.Hour) {
					DateTime newDateTime = new DateTime(Instance.SelectedDateTime.Year, Instance.SelectedDateTime.Month, Instance.SelectedDateTime.Day, NewHour, Instance.SelectedDateTime.Minute, Instance.SelectedDateTime.Second, Instance.SelectedDateTime.Millisecond);

					// Truncating Ticks / 10^7 drops the milliseconds, and the fraction is restored
					// from SelectedFemtosecond, so sub-second digits survive an hour change.
					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(newDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(Instance.SelectedFemtosecond) / Math.Pow(10, 15));
				}
			}
		}

		public int SelectedHour {
			get {
				return (int)GetValue(SelectedHourProperty);
			}
			set {
				SetValue(SelectedHourProperty, value);
			}
		}

		private static void OnSelectedMillisecondChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				int NewMillisecond = (int)e.NewValue;

				if (NewMillisecond != Instance.SelectedDateTime.Millisecond) {
					DateTime newDateTime = new DateTime(Instance.SelectedDateTime.Year, Instance.SelectedDateTime.Month, Instance.SelectedDateTime.Day, Instance.SelectedDateTime.Hour, Instance.SelectedDateTime.Minute, Instance.SelectedDateTime.Second, NewMillisecond);

					// Replaces the millisecond digits and keeps the finer ones. With femtoseconds
					// 123456000000000 and a new millisecond of 500, the fraction is
					// 500456000000000 / 10^15, which is 0.500456.
					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(newDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(NewMillisecond * Convert.ToInt64(Math.Pow(10, 12)) + Instance.SelectedFemtosecond % Convert.ToInt64(Math.Pow(10, 12))) / Math.Pow(10, 15));
				}
			}
		}

		public int SelectedMillisecond {
			get {
				return (int)GetValue(SelectedMillisecondProperty);
			}
			set {
				SetValue(SelectedMillisecondProperty, value);
			}
		}

		private static void OnSelectedMinuteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				int NewMinute = (int)e.NewValue;

				// Same pattern as the hour: only the minute changes, and a value outside 0–59
				// throws in the constructor.
				if (NewMinute != Instance.SelectedDateTime.Minute) {
					DateTime newDateTime = new DateTime(Instance.SelectedDateTime.Year, Instance.SelectedDateTime.Month, Instance.SelectedDateTime.Day, Instance.SelectedDateTime.Hour, NewMinute, Instance.SelectedDateTime.Second, Instance.SelectedDateTime.Millisecond);

					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(newDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(Instance.SelectedFemtosecond) / Math.Pow(10, 15));
				}
			}
		}

		public int SelectedMinute {
			get {
				return (int)GetValue(SelectedMinuteProperty);
			}
			set {
				SetValue(SelectedMinuteProperty, value);
			}
		}

		private static void OnSelectedSecondChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				// Don't overwrite any underlying data if we're in the middle of updating below
				if (Instance.IgnorePropertyChanged) return;

				int NewSecond = (int)e.NewValue;

				// Same pattern for seconds on a 0–59 range, with the fraction taken from
				// SelectedFemtosecond.
				if (NewSecond != Instance.SelectedDateTime.Second) {
					DateTime newDateTime = new DateTime(Instance.SelectedDateTime.Year, Instance.SelectedDateTime.Month, Instance.SelectedDateTime.Day, Instance.SelectedDateTime.Hour, Instance.SelectedDateTime.Minute, NewSecond, Instance.SelectedDateTime.Millisecond);

					Instance.TotalSeconds = Convert.ToDecimal(Math.Truncate(newDateTime.Ticks / Math.Pow(10, 7))) + Convert.ToDecimal(Convert.ToDouble(Instance.SelectedFemtosecond) / Math.Pow(10, 15));
				}
			}
		}

		public int SelectedSecond {
			get {
				return (int)GetValue(SelectedSecondProperty);
			}
			set {
				SetValue(SelectedSecondProperty, value);
			}
		}

		/// <summary>
		/// The single fan-out point: it derives every part from the new TotalSeconds under the
		/// IgnorePropertyChanged guard.
		/// </summary>
		private static void OnTotalSecondsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			BKDateTimePicker Instance = d as BKDateTimePicker;
			if (Instance != null) {
				if (Instance.IgnorePropertyChanged) return;

				try {
					Instance.IgnorePropertyChanged = true;

					// new decimal(10000, 0, 0, false, 1) is 1000.0, so the DateTime gets whole
					// milliseconds times 10^4 ticks and drops finer digits. The fraction times
					// 10^15, rounded by Convert.ToInt64, becomes femtoseconds, e.g. 0.123456 gives
					// 123456000000000.
					decimal NewTotalSeconds = (decimal)e.NewValue;

					// Conversion from TotalSeconds to DateTime
					DateTime NewDateTime = new DateTime(Convert.ToInt64(Math.Truncate(NewTotalSeconds * new decimal(10000, 0, 0, false, 1)) * Convert.ToInt64(Math.Pow(10, 4))));

					// Extract Femtosecond value out into seperate Int64 so that we externalize some of the digits most relevant
					// to only the Femtoseconds place and above by removing our decimal values from TotalSeconds
					// it's important to note that it is any additional digits that are significantly unaccurate of the value being held
					long NewFemtoSeconds = Convert.ToInt64((NewTotalSeconds - Convert.ToDecimal(Math.Truncate(NewTotalSeconds))) * Convert.ToDecimal(Math.Pow(10, 15)));

					// Each part is written only when it differs; their callbacks return at once
					// because the guard is set.
					if (Instance.SelectedHour != NewDateTime.Hour) Instance.SelectedHour = NewDateTime.Hour;

					if (Instance.SelectedMinute != NewDateTime.Minute) Instance.SelectedMinute = NewDateTime.Minute;

					if (Instance.SelectedSecond != NewDateTime.Second) Instance.SelectedSecond = NewDateTime.Second;

					if (Instance.SelectedMillisecond != NewDateTime.Millisecond) Instance.SelectedMillisecond = NewDateTime.Millisecond;

					if (Instance.SelectedFemtosecond != NewFemtoSeconds) Instance.SelectedFemtosecond = NewFemtoSeconds;

					// SelectedDate is assigned when it is empty or on another day, and receives
					// the full DateTime including the time of day.
					if (!Instance.SelectedDate.HasValue || Instance.SelectedDate.Value.Year != NewDateTime.Year || Instance.SelectedDate.Value.Month != NewDateTime.Month || Instance.SelectedDate.Value.Day != NewDateTime.Day) {
						Instance.SelectedDate = NewDateTime;
					}

					// Compares down to the millisecond, which is the finest part a DateTime field
					// holds here.
					if (Instance.SelectedDateTime.Year != NewDateTime.Year || Instance.SelectedDateTime.Month != NewDateTime.Month || Instance.SelectedDateTime.Day != NewDateTime.Day || Instance.SelectedDateTime.Hour != NewDateTime.Hour || Instance.SelectedDateTime.Minute != NewDateTime.Minute || Instance.SelectedDateTime.Second != NewDateTime.Second || Instance.SelectedDateTime.Millisecond != NewDateTime.Millisecond) {
						Instance.SelectedDateTime = NewDateTime;
					}
				}
				finally {
					// Runs even when the DateTime constructor throws, for example on a negative
					// TotalSeconds, so later edits are not silently ignored.
					Instance.IgnorePropertyChanged = false;
				}
			}
		}

		public decimal TotalSeconds {
			get {
				return (decimal)GetValue(TotalSecondsProperty);
			}
			set {
				SetValue(TotalSecondsProperty, value);
			}
		}
	}
}
