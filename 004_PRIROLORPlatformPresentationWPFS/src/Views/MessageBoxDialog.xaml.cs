/*
 * Shows a modal message dialog whose button captions are chosen from the current UI culture when
 * it is built, and whose outcome is kept in MessageBoxResult. Setting MessageBoxButton shows the
 * matching buttons and gives one default status and focus. DefaultButton can then move that
 * default to No or Cancel, and because its callback reads MessageBoxButton, the button type has to
 * be set first. On Loaded the dialog measures the message, image and check box text to pick a
 * minimum width, so those values should be in place before it is shown. Ctrl+C copies the title,
 * text and button captions to the clipboard.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Views
{
	public partial class MessageBoxDialog : BKDialog
	{
		/// <summary>
		/// The buttons exist only after InitializeComponent, so LocalizeButtons must come after it;
		/// the culture is read once here, so a later culture change does not relabel an open
		/// dialog.
		/// </summary>
		public MessageBoxDialog()
		{
			InitializeComponent();
			LocalizeButtons();
		}

		/// <summary>
		/// Records Cancel for the close button without calling Close itself; OnClosing would also
		/// produce Cancel if no result were set.
		/// </summary>
		private void MessageBoxDialog_CloseButtonClick(object sender, RoutedEventArgs e)
		{
			this.MessageBoxResult = MessageBoxResult.Cancel;
		}

		/// <summary>
		/// Any close that no button handler has decided, such as Alt+F4, ends as Cancel, so once
		/// this has run the result is no longer None.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (this.MessageBoxResult == MessageBoxResult.None)
				this.MessageBoxResult = MessageBoxResult.Cancel;

			base.OnClosing(e);
		}

		/// <summary>
		/// The result is set before Close so that OnClosing finds a value other than None and keeps
		/// it.
		/// </summary>
		private void btnYes_Click(object sender, RoutedEventArgs e)
		{
			this.MessageBoxResult = MessageBoxResult.Yes;
			Close();
		}

		private void btnNo_Click(object sender, RoutedEventArgs e)
		{
			this.MessageBoxResult = MessageBoxResult.No;
			Close();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.MessageBoxResult = MessageBoxResult.OK;
			Close();
		}

		/// <summary>
		/// Records Cancel but, unlike the Yes, No and OK handlers, does not call Close here.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.MessageBoxResult = MessageBoxResult.Cancel;
		}

		/// <summary>
		/// Setting Topmost to true and then straight back to false lifts the dialog above other
		/// windows once without pinning it there.
		/// </summary>
		private void MessageBoxDialog_Loaded(object sender, RoutedEventArgs e)
		{
			Topmost = true;
			Topmost = false;
			// Runs at Loaded, so it measures with the text, image and check box values set before
			// showing.
			Resize();
		}

		private void MessageBoxDialog_KeyDown(object sender, KeyEventArgs e)
		{
			// Only Ctrl+C with either Ctrl key held reacts; every other key passes through
			// untouched.
			if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine(this.Title);
				sb.AppendLine("------------------------------------------------------");
				sb.AppendLine(this.MessageText);
				sb.AppendLine("------------------------------------------------------");
				string close;
				// Each case lists the visible buttons with their localized captions in brackets,
				// for example YesNo under German culture gives "Yes (Ja) + No (Nein)".
				switch (this.MessageBoxButton)
				{
					case MessageBoxButton.OK:
						// In the OK case the caption is taken as it stands, so its access-key
						// underscore stays in the copied text, for example "OK (_OK)". The other
						// cases strip underscores.
						close = btnOK.Content?.ToString();
						sb.AppendLine("OK (" + close + ")");
						break;
					case MessageBoxButton.OKCancel:
						close = btnOK.Content.ToString().Replace("_","");
						sb.AppendLine("OK (" + close + ") + Cancel (" + btnCancel.Content.ToString().Replace("_", "") + ")");
						break;
					case MessageBoxButton.YesNo:
						close = btnYes.Content.ToString().Replace("_", "");
						sb.AppendLine("Yes (" + close + ") + No (" + btnNo.Content.ToString().Replace("_", "") + ")");
						break;
					case MessageBoxButton.YesNoCancel:
						close = btnYes.Content.ToString().Replace("_", "");
						sb.AppendLine("Yes (" + close + ") + No (" + btnNo.Content.ToString().Replace("_", "") + ") + Cancel (" + btnCancel.Content.ToString().Replace("_", "") + ")");
						break;
					default:
						sb.AppendLine("Buttons: confused !");
						break;
				}
				Clipboard.SetText(sb.ToString());
			}
		}

		#region Dependency properties

		/// <summary>
		/// Only Cancel and No do anything here, and only with a button type that shows that button.
		/// Yes, OK and None keep the default chosen by the MessageBoxButton callback. Cancel with
		/// YesNo, for example, is ignored.
		/// </summary>
		private static void OnDefaultButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MessageBoxDialog dlg = (MessageBoxDialog)d;
			MessageBoxButton type = dlg.MessageBoxButton;
			MessageBoxResult newValue = (MessageBoxResult)e.NewValue;
			if (newValue == MessageBoxResult.Cancel)
			{
				if (type == MessageBoxButton.OKCancel)
				{
					dlg.btnOK.IsDefault = false;
					dlg.btnCancel.IsDefault = true;
					// Focus is posted at Render priority rather than set at once, so it happens
					// after the pending layout pass, when the button is visible and can take
					// keyboard focus.
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnCancel); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
				else if (type == MessageBoxButton.YesNoCancel)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = false;
					dlg.btnCancel.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnCancel); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
			}
			else if (newValue == MessageBoxResult.No)
			{
				if (type == MessageBoxButton.YesNo)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnNo); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
				else if (type == MessageBoxButton.YesNoCancel)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = true;
					dlg.btnCancel.IsDefault = false;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnNo); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
			}
		} // OnDefaultButtonPropertyChanged

		/// <summary>
		/// Defaults to None, which leaves the default button as chosen by MessageBoxButton. The
		/// callback reads the current MessageBoxButton, so this property must be set after it to
		/// take effect.
		/// </summary>
		public static readonly DependencyProperty DefaultButtonProperty =
			DependencyProperty.Register("DefaultButton", typeof(MessageBoxResult), typeof(MessageBoxDialog),
				new PropertyMetadata(MessageBoxResult.None, new PropertyChangedCallback(OnDefaultButtonPropertyChanged))
			);

		public MessageBoxResult DefaultButton
		{
			get { return (MessageBoxResult)GetValue(DefaultButtonProperty); }
			set { SetValue(DefaultButtonProperty, value); }
		}

		/// <summary>
		/// This is the caption Resize measures. Any value other than an empty string adds its width
		/// to the minimum width when ShowExtraCheckBox is true.
		/// </summary>
		public static readonly DependencyProperty ExtraCheckBoxContentProperty
			= DependencyProperty.Register("ExtraCheckBoxContent", typeof(string), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				"Don't show again"
			));

        public string ExtraCheckBoxContent
        {
            get { return (string)GetValue(ExtraCheckBoxContentProperty); }
            set { SetValue(ExtraCheckBoxContentProperty, value); }
        }

		public static readonly DependencyProperty ExtraCheckBoxValueProperty
			= DependencyProperty.Register("ExtraCheckBoxValue", typeof(bool), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				false
			));

        public bool ExtraCheckBoxValue
        {
            get { return (bool)GetValue(ExtraCheckBoxValueProperty); }
            set { SetValue(ExtraCheckBoxValueProperty, value); }
        }

		/// <summary>
		/// A null image changes nothing. A non-null one makes imgLarge visible and shows it, and
		/// Resize then reserves 76 units for it.
		/// </summary>
		private static void OnImagePropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MessageBoxDialog dlg = (MessageBoxDialog)d;
			ImageSource newValue = (ImageSource)e.NewValue;
			if (dlg != null && newValue != null)
			{
				dlg.imgLarge.Visibility = System.Windows.Visibility.Visible;
				dlg.imgLarge.Source = newValue;
			}
		}

		public static readonly DependencyProperty ImageProperty
			= DependencyProperty.Register("Image", typeof(ImageSource), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				(ImageSource)null, new PropertyChangedCallback(OnImagePropertyChange)
			));

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

		/// <summary>
		/// WPF calls this only when the value changes. Because OK is the registered default,
		/// leaving the type at OK never runs the OK case, and btnOK keeps whatever state the markup
		/// gave it.
		/// </summary>
		private static void OnMessageBoxButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MessageBoxDialog dlg = (MessageBoxDialog)d;
			MessageBoxButton newValue = (MessageBoxButton)e.NewValue;
			switch (newValue)
			{
				case MessageBoxButton.OK:
					dlg.btnOK.Visibility = Visibility.Visible;
					dlg.btnOK.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnOK); })
						, System.Windows.Threading.DispatcherPriority.Render);
					break;
				case MessageBoxButton.OKCancel:
					dlg.btnCancel.Visibility = Visibility.Visible;
					dlg.btnOK.Visibility = Visibility.Visible;
					dlg.btnOK.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnOK); })
						, System.Windows.Threading.DispatcherPriority.Render);
					break;
				case MessageBoxButton.YesNo:
					// For Yes/No sets, OK is collapsed and loses default status, so Enter goes to
					// Yes.
					dlg.btnOK.Visibility = Visibility.Collapsed;
					dlg.btnOK.IsDefault = false;
					dlg.btnNo.Visibility = Visibility.Visible;
					dlg.btnYes.Visibility = Visibility.Visible;
					dlg.btnYes.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnYes); })
						, System.Windows.Threading.DispatcherPriority.Render);
					break;
				case MessageBoxButton.YesNoCancel:
					dlg.btnOK.Visibility = Visibility.Collapsed;
					dlg.btnOK.IsDefault = false;
					dlg.btnCancel.Visibility = Visibility.Visible;
					dlg.btnNo.Visibility = Visibility.Visible;
					dlg.btnYes.Visibility = Visibility.Visible;
					dlg.btnYes.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnYes); })
						, System.Windows.Threading.DispatcherPriority.Render);
					// YesNoCancel sets a fixed width of 440 because it shows three buttons. Resize
					// later still raises MinWidth above it if the content needs more.
					dlg.Width = 440;
					break;
			}
		} // OnMessageBoxButtonPropertyChanged

		public static readonly DependencyProperty MessageBoxButtonProperty =
			DependencyProperty.Register("MessageBoxButton", typeof(MessageBoxButton), typeof(MessageBoxDialog),
				new PropertyMetadata(MessageBoxButton.OK, new PropertyChangedCallback(OnMessageBoxButtonPropertyChanged))
			);

        public MessageBoxButton MessageBoxButton
        {
            get { return (MessageBoxButton)GetValue(MessageBoxButtonProperty); }
            set { SetValue(MessageBoxButtonProperty, value); }
        }

		private static void OnMessageBoxResultPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			MessageBoxDialog dlg = (MessageBoxDialog)d;
			MessageBoxButton whichSet = dlg.MessageBoxButton;
			MessageBoxResult newValue = (MessageBoxResult)e.NewValue;
			if (newValue == MessageBoxResult.Cancel)
			{
				if (whichSet == MessageBoxButton.OKCancel)
				{
					dlg.btnOK.IsDefault = false;
					dlg.btnCancel.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnCancel); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
				else if (whichSet == MessageBoxButton.YesNoCancel)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = false;
					dlg.btnCancel.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnCancel); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
			}
			else if (newValue == MessageBoxResult.No)
			{
				if (whichSet == MessageBoxButton.YesNo)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = true;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnNo); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
				else if (whichSet == MessageBoxButton.YesNoCancel)
				{
					dlg.btnYes.IsDefault = false;
					dlg.btnNo.IsDefault = true;
					dlg.btnCancel.IsDefault = false;
					dlg.Dispatcher.BeginInvoke(new Action(() => { Keyboard.Focus(dlg.btnNo); })
						, System.Windows.Threading.DispatcherPriority.Render);
				}
			}
		} // OnMessageBoxResultPropertyChanged

		/// <summary>
		/// Starts as None and is set by the button handlers, the close-button handler and
		/// OnClosing.
		/// </summary>
		public static readonly DependencyProperty MessageBoxResultProperty
			= DependencyProperty.Register("MessageBoxResult", typeof(MessageBoxResult), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				MessageBoxResult.None
			));

        public MessageBoxResult MessageBoxResult
        {
            get { return (MessageBoxResult)GetValue(MessageBoxResultProperty); }
            set { SetValue(MessageBoxResultProperty, value); }
        }

		/// <summary>
		/// Resize measures this text with txtMessage's font to size the dialog, and Ctrl+C copies
		/// it.
		/// </summary>
		public static readonly DependencyProperty MessageTextProperty
			= DependencyProperty.Register("MessageText", typeof(string), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				""
			));

        public string MessageText
        {
            get { return (string)GetValue(MessageTextProperty); }
            set { SetValue(MessageTextProperty, value); }
        }

		/// <summary>
		/// Only changes Resize's minimum width: with it true, the check box caption width replaces
		/// the fixed minimum for the button set.
		/// </summary>
		public static readonly DependencyProperty ShowExtraCheckBoxProperty
			= DependencyProperty.Register("ShowExtraCheckBox", typeof(bool), typeof(MessageBoxDialog),
			   new PropertyMetadata(
				false
			));

        public bool ShowExtraCheckBox
        {
            get { return (bool)GetValue(ShowExtraCheckBoxProperty); }
            set { SetValue(ShowExtraCheckBoxProperty, value); }
        }

		#endregion // dependencyproperties

		#region Button constants

		/// <summary>
		/// English "OK" button constant.
		/// </summary>
		private readonly string en_OK = "_OK";

		/// <summary>
		/// English "Cancel" button constant.
		/// </summary>
		private readonly string en_Cancel = "_Cancel";

		/// <summary>
		/// English "Yes" button constant.
		/// </summary>
		private readonly string en_Yes = "_Yes";

		/// <summary>
		/// English "No" button constant.
		/// </summary>
		private readonly string en_No = "_No";

		/// <summary>
		/// German "OK" button constant.
		/// </summary>
		private readonly string de_OK = "_OK";

		/// <summary>
		/// German "Cancel" button constant.
		/// </summary>
		private readonly string de_Cancel = "_Abbrechen";

		/// <summary>
		/// German "Yes" button constant.
		/// </summary>
		private readonly string de_Yes = "_Ja";

		/// <summary>
		/// German "No" button constant.
		/// </summary>
		private readonly string de_No = "_Nein";

		/// <summary>
		/// French "OK" button constant.
		/// </summary>
		private readonly string fr_OK = "_OK";

		/// <summary>
		/// French "Cancel" button constant.
		/// </summary>
		private readonly string fr_Cancel = "_Annuler";

		/// <summary>
		/// French "Yes" button constant.
		/// </summary>
		private readonly string fr_Yes = "_Oui";

		/// <summary>
		/// French "No" button constant.
		/// </summary>
		private readonly string fr_No = "_Non";

		/// <summary>
		/// Italian "OK" button constant.
		/// </summary>
		private readonly string it_OK = "_OK";

		/// <summary>
		/// Italian "Cancel" button constant.
		/// </summary>
		private readonly string it_Cancel = "_Annulla";

		/// <summary>
		/// Italian "Yes" button constant.
		/// </summary>
		private readonly string it_Yes = "_Sì";

		/// <summary>
		/// Italian "No" button constant.
		/// </summary>
		private readonly string it_No = "_No";

		/// <summary>
		/// Spanish "OK" button constant.
		/// </summary>
		private readonly string es_OK = "_Aceptar";

		/// <summary>
		/// Spanish "Cancel" button constant.
		/// </summary>
		private readonly string es_Cancel = "_Cancelar";

		/// <summary>
		/// Spanish "Yes" button constant.
		/// </summary>
		private readonly string es_Yes = "_Sí";

		/// <summary>
		/// Spanish "No" button constant.
		/// </summary>
		private readonly string es_No = "_No";

		/// <summary>
		/// Czech "OK" button constant.
		/// </summary>
		private readonly string cs_OK = "_OK";

		/// <summary>
		/// Czech "Cancel" button constant.
		/// </summary>
		private readonly string cs_Cancel = "_Zrušit";

		/// <summary>
		/// Czech "Yes" button constant.
		/// </summary>
		private readonly string cs_Yes = "_Ano";

		/// <summary>
		/// Czech "No" button constant.
		/// </summary>
		private readonly string cs_No = "_Ne";

		/// <summary>
		/// Danish "OK" button constant.
		/// </summary>
		private readonly string da_OK = "_OK";

		/// <summary>
		/// Danish "Cancel" button constant.
		/// </summary>
		private readonly string da_Cancel = "_Cancel";

		/// <summary>
		/// Danish "Yes" button constant.
		/// </summary>
		private readonly string da_Yes = "_Ja";

		/// <summary>
		/// Danish "No" button constant.
		/// </summary>
		private readonly string da_No = "_Nej";

		/// <summary>
		/// Russian "OK" button constant.
		/// </summary>
		private readonly string ru_OK = "_OK";

		/// <summary>
		/// Russian "Cancel" button constant.
		/// </summary>
		private readonly string ru_Cancel = "_Отменить";

		/// <summary>
		/// Russian "Yes" button constant.
		/// </summary>
		private readonly string ru_Yes = "_Да";

		/// <summary>
		/// Russian "No" button constant.
		/// </summary>
		private readonly string ru_No = "_Нет";

		/// <summary>
		/// Japanese "OK" button constant.
		/// </summary>
		private readonly string ja_OK = "_OK";

		/// <summary>
		/// Japanese "Cancel" button constant.
		/// </summary>
		private readonly string ja_Cancel = "キャンセル";

		/// <summary>
		/// Japanese "Yes" button constant.
		/// </summary>
		private readonly string ja_Yes = "はい";

		/// <summary>
		/// Japanese "No" button constant.
		/// </summary>
		private readonly string ja_No = "いいえ";

		/// <summary>
		/// Chinese "OK" button constant.
		/// </summary>
		private readonly string zh_OK = "确定";

		/// <summary>
		/// Chinese "Cancel" button constant.
		/// </summary>
		private readonly string zh_Cancel = "取消";

		/// <summary>
		/// Chinese "Yes" button constant.
		/// </summary>
		private readonly string zh_Yes = "是";

		/// <summary>
		/// Chinese "No" button constant.
		/// </summary>
		private readonly string zh_No = "否";

		#endregion // Button constants

		/// <summary>
		/// Only the two-letter language code counts, so every regional variant (for example de-AT
		/// and de-CH) gets the German captions. Any language not listed falls back to English.
		/// </summary>
		private void LocalizeButtons()
		{
			CultureInfo ci = Thread.CurrentThread.CurrentUICulture;

			switch (ci.TwoLetterISOLanguageName)
			{
				// The leading underscore marks the next letter as the access key, so "_Ano" can be
				// pressed with Alt+A. Captions without it, such as the Chinese ones, have no
				// access key.
				case "cs":
					this.btnOK.Content = cs_OK;
					this.btnCancel.Content = cs_Cancel;
					this.btnYes.Content = cs_Yes;
					this.btnNo.Content = cs_No;
					break;
				case "da":
					this.btnOK.Content = da_OK;
					this.btnCancel.Content = da_Cancel;
					this.btnYes.Content = da_Yes;
					this.btnNo.Content = da_No;
					break;
				case "de":
					this.btnOK.Content = de_OK;
					this.btnCancel.Content = de_Cancel;
					this.btnYes.Content = de_Yes;
					this.btnNo.Content = de_No;
					break;
				case "en":
					this.btnOK.Content = en_OK;
					this.btnCancel.Content = en_Cancel;
					this.btnYes.Content = en_Yes;
					this.btnNo.Content = en_No;
					break;
				case "es":
					this.btnOK.Content = es_OK;
					this.btnCancel.Content = es_Cancel;
					this.btnYes.Content = es_Yes;
					this.btnNo.Content = es_No;
					break;
				case "fr":
					this.btnOK.Content = fr_OK;
					this.btnCancel.Content = fr_Cancel;
					this.btnYes.Content = fr_Yes;
					this.btnNo.Content = fr_No;
					break;
				case "it":
					this.btnOK.Content = it_OK;
					this.btnCancel.Content = it_Cancel;
					this.btnYes.Content = it_Yes;
					this.btnNo.Content = it_No;
					break;
				// Only the Japanese OK caption carries an underscore, so among the Japanese
				// buttons only OK has an access key.
				case "ja":
					this.btnOK.Content = ja_OK;
					this.btnCancel.Content = ja_Cancel;
					this.btnYes.Content = ja_Yes;
					this.btnNo.Content = ja_No;
					break;
				case "ru":
					this.btnOK.Content = ru_OK;
					this.btnCancel.Content = ru_Cancel;
					this.btnYes.Content = ru_Yes;
					this.btnNo.Content = ru_No;
					break;
				case "zh":
					this.btnOK.Content = zh_OK;
					this.btnCancel.Content = zh_Cancel;
					this.btnYes.Content = zh_Yes;
					this.btnNo.Content = zh_No;
					break;
				default:
					this.btnOK.Content = en_OK;
					this.btnCancel.Content = en_Cancel;
					this.btnYes.Content = en_Yes;
					this.btnNo.Content = en_No;
					break;
			}
		} // LocalizeButtons

		#region Auto-resizing dialog

		/// <summary>
		/// Measures the string as one unwrapped run in txtMessage's font family, style, weight,
		/// stretch and size, scaled by the window's current DPI. Explicit line breaks are kept, so
		/// the width is that of the widest line. The brush does not affect the size.
		/// </summary>
		private Size MeasureString(string candidate)
		{
			// Passing PixelsPerDip keeps the measurement right on high-DPI screens; an unscaled
			// value would misjudge widths there.
			double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
			var formattedText = new FormattedText(
				candidate,
				CultureInfo.CurrentUICulture,
				FlowDirection.LeftToRight,
				new Typeface(this.txtMessage.FontFamily, this.txtMessage.FontStyle, this.txtMessage.FontWeight, this.txtMessage.FontStretch),
				this.txtMessage.FontSize,
				Brushes.Black,
				pixelsPerDip);

			return new Size(formattedText.Width, formattedText.Height);
		}

		/// <summary>
		/// This is a somewhat primitive method for resizing the dialog width based on content, image, message box button and extra chechbox.
		/// The goal is to keep dialog size as small as possible but rendering content neatly. 
		/// </summary>
		private void Resize()
		{
			// Sets MinWidth, not Width, so the dialog can still grow beyond the result but not
			// shrink below it.
			double imgSize = 0;
			double msgLength;
			double itemsend = 0;

			if (this.Image != null)
				imgSize = 76;

			// Only the width is used. The height of multi-line text does not affect the result.
			msgLength = MeasureString(this.MessageText).Width;

			// Widths above 7000 are held at 680, and widths from just over 352 up to 7000 at 372,
			// so a long message grows the dialog only to a bounded width. For example, 500 becomes
			// 372, and 300 stays 300.
			if (msgLength > 7000)
				msgLength = 680;
			else if (msgLength > 352)
				msgLength = 372;

			// The added 26 makes room beside the caption text. For example, a caption 100 wide
			// gives itemsend 126. This is computed whenever the caption is not empty, but only
			// used when ShowExtraCheckBox is true.
			if (ExtraCheckBoxContent != "")
				itemsend = MeasureString(ExtraCheckBoxContent).Width + 26;

			double minWidth;
			// With the check box shown, the fixed base is 340 for YesNoCancel, 120 for OK and 230
			// for the other sets, plus itemsend. Without it, the minimum is 360 for YesNoCancel
			// and 320 for the rest.
			if (MessageBoxButton == MessageBoxButton.YesNoCancel)
				minWidth = (ShowExtraCheckBox) ? 340 + itemsend : 360;
			else if (MessageBoxButton == MessageBoxButton.OK)
				minWidth = (ShowExtraCheckBox) ? 120 + itemsend : 320;
			else
				minWidth = (ShowExtraCheckBox) ? 230 + itemsend : 320;

			// The larger of the button-row minimum and image plus message width wins, and 32 is
			// added. For example, with an image, a message measuring 500 and OKCancel without the
			// check box: 76 + 372 = 448 beats 320, so MinWidth is 480. With OK, a shown check box
			// caption of 100 and a 200-wide message, 246 beats 200, so MinWidth is 278.
			if (minWidth > imgSize + msgLength)
				this.MinWidth = minWidth + 32;
			else
				this.MinWidth = imgSize + msgLength + 32;

		} // Resize

		#endregion // Auto-resizing dialog

	}
}
