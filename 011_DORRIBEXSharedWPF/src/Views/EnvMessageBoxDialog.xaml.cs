/*
 * Implements a message-box window whose title text, message, optional image, button set and
 * optional extra checkbox are supplied through dependency properties, and which reports the user's
 * choice in MessageBoxResult. Setting MessageBoxButton shows the matching buttons, marks one as
 * default and queues keyboard focus for it; DefaultButton, set afterwards, can move the default to
 * No or Cancel. Yes, No and OK clicks store the result and close the window, and closing without a
 * stored result yields Cancel. On load the window is brought forward and its MinWidth is derived
 * from measured text widths, and Ctrl+C copies a plain-text summary to the clipboard.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.Views
{
    ///<summary>Interaction logic for EnvMessageBoxDialog.xaml</summary>
    public partial class EnvMessageBoxDialog : BKDialog
    {
        /// <summary>
        /// Resolved from the MvvmCross IoC container once per dialog, during field initialisation
        /// and so before the constructor body runs; LocalizeButtons reads it with ?., so a null
        /// provider sets every button caption to null.
        /// </summary>
        private readonly IMvxTextProvider _textProvider = MvvmCross.Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        public EnvMessageBoxDialog()
        {
            InitializeComponent();
            LocalizeButtons();
            // Must follow InitializeComponent because the callback touches the named buttons it
            // creates; passing OK as both old and new value is enough since the callback reads
            // only the new value.
            OnMessageBoxButtonPropertyChanged(this, new DependencyPropertyChangedEventArgs(MessageBoxButtonProperty, MessageBoxButton.OK, MessageBoxButton.OK));
        }

        /// <summary>
        /// Stores Cancel as the result; unlike the Yes, No and OK handlers it does not call Close
        /// itself.
        /// </summary>
        private void MessageBoxDialog_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.Cancel;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing by any route that stored no result, such as Close() from code, leaves None
            // here; mapping it to Cancel means a caller reading MessageBoxResult after closing
            // sees Cancel rather than None.
            if (MessageBoxResult == MessageBoxResult.None)
                MessageBoxResult = MessageBoxResult.Cancel;

            base.OnClosing(e);
        }

        /// <summary>
        /// Each of these handlers stores its result before Close(), so OnClosing finds a value
        /// other than None and keeps it.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.Yes;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.No;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = MessageBoxResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only records Cancel; like the close-button handler it leaves closing to whatever
            // else the click triggers.
            MessageBoxResult = MessageBoxResult.Cancel;
        }

        private void MessageBoxDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Switching Topmost on and straight off raises the window above others without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;

            // Runs once per load, so the minimum width reflects the text, image and buttons held
            // at that moment; later changes to MessageText do not recompute it.
            Resize();
        }


        private void MessageBoxDialog_KeyDown(object sender, KeyEventArgs e)
        {
            // Either Ctrl key counts, so Ctrl+C copies a summary while the message box has
            // keyboard focus.
            if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // For a YesNo box titled "Save" the text is the title, a dashed rule, the message,
                // another rule, then a line such as "Yes (Ja) + No (Nein)" pairing each button's
                // role with its shown caption.
                var msg = new System.Text.StringBuilder();
                msg.AppendLine(Title);
                msg.AppendLine("------------------------------------------------------");
                msg.AppendLine(MessageText);
                msg.AppendLine("------------------------------------------------------");
                switch (MessageBoxButton)
                {
                    case MessageBoxButton.OK:
                        msg.AppendLine("OK (" + btnOK.Content?.ToString() + ")");
                        break;

                    case MessageBoxButton.OKCancel:
                        msg.AppendLine("OK (" + btnOK.Content.ToString() + ") + Cancel (" + btnCancel.Content.ToString() + ")");
                        break;

                    case MessageBoxButton.YesNo:
                        msg.AppendLine("Yes (" + btnYes.Content.ToString() + ") + No (" + btnNo.Content.ToString() + ")");
                        break;

                    case MessageBoxButton.YesNoCancel:
                        msg.AppendLine("Yes (" + btnYes.Content.ToString() + ") + No (" + btnNo.Content.ToString() + ") + Cancel (" + btnCancel.Content.ToString() + ")");
                        break;

                    // Reached only for a MessageBoxButton value outside the four named members.
                    default:
                        msg.AppendLine("Buttons: confused !");
                        break;
                }
                Clipboard.SetText(msg.ToString());
            }
        }


        #region DefaultButton property

        /// <summary>
        /// Defaults to None, which triggers no callback; only Cancel and No change the buttons,
        /// while OK, Yes and None leave the default chosen by MessageBoxButton in place.
        /// </summary>
        public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register("DefaultButton", typeof(MessageBoxResult), typeof(EnvMessageBoxDialog), new PropertyMetadata(MessageBoxResult.None, OnDefaultButtonPropertyChanged));

        public MessageBoxResult DefaultButton { get { return (MessageBoxResult)GetValue(DefaultButtonProperty); } set { SetValue(DefaultButtonProperty, value); } }

        /// <summary>
        /// Reads the current MessageBoxButton, so MessageBoxButton must be set first: with the
        /// default OK buttons, setting DefaultButton to Cancel matches no branch and changes
        /// nothing. For YesNo followed by DefaultButton = No, the Yes focus queued earlier runs
        /// first and this No focus runs after it, leaving No focused.
        /// </summary>
        private static void OnDefaultButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dlg = ((EnvMessageBoxDialog)d);
            var buttons = dlg.MessageBoxButton;
            var defaultResult = (MessageBoxResult)e.NewValue;
            if (defaultResult == MessageBoxResult.Cancel)
            {
                if (buttons == MessageBoxButton.OKCancel)
                {
                    dlg.btnOK.IsDefault = false;
                    dlg.btnCancel.IsDefault = true;
                    // Focus is queued at Render priority rather than set at once, so it is applied
                    // after the visibility changes have been processed and after any focus request
                    // queued earlier.
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnCancel);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                else if (buttons == MessageBoxButton.YesNoCancel)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = false;
                    dlg.btnCancel.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnCancel);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
            else if (defaultResult == MessageBoxResult.No)
            {
                if (buttons == MessageBoxButton.YesNo)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnNo);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                else if (buttons == MessageBoxButton.YesNoCancel)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = true;
                    dlg.btnCancel.IsDefault = false;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnNo);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }
        #endregion


        #region ExtraCheckBoxContent property

        /// <summary>
        /// This default caption is non-empty, so Resize measures it even when ShowExtraCheckBox is
        /// false, though the width only counts when the checkbox is shown.
        /// </summary>
        public static readonly DependencyProperty ExtraCheckBoxContentProperty = DependencyProperty.Register("ExtraCheckBoxContent", typeof(string), typeof(EnvMessageBoxDialog), new PropertyMetadata("Don't show again"));

        public string ExtraCheckBoxContent { get { return (string)GetValue(ExtraCheckBoxContentProperty); } set { SetValue(ExtraCheckBoxContentProperty, value); } }

        #endregion


        #region ExtraCheckBoxValue property

        public static readonly DependencyProperty ExtraCheckBoxValueProperty = DependencyProperty.Register("ExtraCheckBoxValue", typeof(bool), typeof(EnvMessageBoxDialog), new PropertyMetadata(false));

        public bool ExtraCheckBoxValue { get { return (bool)GetValue(ExtraCheckBoxValueProperty); } set { SetValue(ExtraCheckBoxValueProperty, value); } }
        #endregion


        #region ImagePath property

        /// <summary>
        /// Registered under the name "Image"; its callback makes imgLarge visible once a non-null
        /// source is assigned.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(EnvMessageBoxDialog), new PropertyMetadata(null, OnImagePropertyChange));

        private static void OnImagePropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dlg = ((EnvMessageBoxDialog)d);
            var img = ((ImageSource)e.NewValue);
            // A null image skips the block, leaving imgLarge's visibility and source as they were.
            if (dlg != null && img != null)
            {
                dlg.imgLarge.Visibility = Visibility.Visible;
                dlg.imgLarge.Source = img;
            }
        }

        public ImageSource Image { get { return (ImageSource)GetValue(ImageProperty); } set { SetValue(ImageProperty, value); } }

        #endregion


        #region MessageBoxButton property

        /// <summary>
        /// Defaults to OK. The changed callback does not run for the default value, so the
        /// constructor applies the OK layout itself.
        /// </summary>
        public static readonly DependencyProperty MessageBoxButtonProperty = DependencyProperty.Register("MessageBoxButton", typeof(MessageBoxButton), typeof(EnvMessageBoxDialog), new PropertyMetadata(MessageBoxButton.OK, OnMessageBoxButtonPropertyChanged));

        public MessageBoxButton MessageBoxButton { get { return (MessageBoxButton)GetValue(MessageBoxButtonProperty); } set { SetValue(MessageBoxButtonProperty, value); } }

        /// <summary>
        /// Each case shows the buttons it needs, makes one of them IsDefault so Enter activates it,
        /// and queues focus on that same button so it starts with keyboard focus.
        /// </summary>
        private static void OnMessageBoxButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dlg = ((EnvMessageBoxDialog)d);
            var buttons = (MessageBoxButton)e.NewValue;
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    dlg.btnOK.Visibility = Visibility.Visible;
                    dlg.btnOK.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnOK);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                    break;

                case MessageBoxButton.OKCancel:
                    dlg.btnCancel.Visibility = Visibility.Visible;
                    dlg.btnOK.Visibility = Visibility.Visible;
                    dlg.btnOK.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnOK);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                    break;

                case MessageBoxButton.YesNo:
                    // The Yes/No layouts collapse OK and drop its IsDefault so Enter goes to Yes
                    // rather than a hidden button.
                    dlg.btnOK.Visibility = Visibility.Collapsed;
                    dlg.btnOK.IsDefault = false;
                    dlg.btnNo.Visibility = Visibility.Visible;
                    dlg.btnYes.Visibility = Visibility.Visible;
                    dlg.btnYes.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnYes);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                    break;

                case MessageBoxButton.YesNoCancel:
                    dlg.btnOK.Visibility = Visibility.Collapsed;
                    dlg.btnOK.IsDefault = false;
                    dlg.btnCancel.Visibility = Visibility.Visible;
                    dlg.btnNo.Visibility = Visibility.Visible;
                    dlg.btnYes.Visibility = Visibility.Visible;
                    dlg.btnYes.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnYes);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                    // Three buttons need more room, so the window is widened to 440
                    // device-independent units; Resize later sets MinWidth separately.
                    dlg.Width = 440;
                    break;
            }
        }
        #endregion


        #region MessageBoxResult property

        /// <summary>
        /// Starts at None, and OnClosing relies on None to detect that no button stored a choice.
        /// </summary>
        public static readonly DependencyProperty MessageBoxResultProperty = DependencyProperty.Register("MessageBoxResult", typeof(MessageBoxResult), typeof(EnvMessageBoxDialog), new PropertyMetadata(MessageBoxResult.None));

        private static void OnMessageBoxResultPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dlg = ((EnvMessageBoxDialog)d);
            var buttons = dlg.MessageBoxButton;
            var defaultResult = (MessageBoxResult)e.NewValue;
            if (defaultResult == MessageBoxResult.Cancel)
            {
                if (buttons == MessageBoxButton.OKCancel)
                {
                    dlg.btnOK.IsDefault = false;
                    dlg.btnCancel.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnCancel);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                else if (buttons == MessageBoxButton.YesNoCancel)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = false;
                    dlg.btnCancel.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnCancel);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
            else if (defaultResult == MessageBoxResult.No)
            {
                if (buttons == MessageBoxButton.YesNo)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = true;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnNo);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                else if (buttons == MessageBoxButton.YesNoCancel)
                {
                    dlg.btnYes.IsDefault = false;
                    dlg.btnNo.IsDefault = true;
                    dlg.btnCancel.IsDefault = false;
                    dlg.Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(dlg.btnNo);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        public MessageBoxResult MessageBoxResult { get { return (MessageBoxResult)GetValue(MessageBoxResultProperty); } set { SetValue(MessageBoxResultProperty, value); } }

        #endregion


        #region MessageText property

        /// <summary>
        /// Defaults to an empty string rather than null, so MeasureString in Resize gets measurable
        /// text when no message is set.
        /// </summary>
        public static readonly DependencyProperty MessageTextProperty = DependencyProperty.Register("MessageText", typeof(string), typeof(EnvMessageBoxDialog), new PropertyMetadata(""));

        public string MessageText { get { return (string)GetValue(MessageTextProperty); } set { SetValue(MessageTextProperty, value); } }
        #endregion


        #region ShowExtraCheckBox property

        /// <summary>
        /// Read by Resize to decide whether the checkbox caption width is added to the button row
        /// width.
        /// </summary>
        public static readonly DependencyProperty ShowExtraCheckBoxProperty = DependencyProperty.Register("ShowExtraCheckBox", typeof(bool), typeof(EnvMessageBoxDialog), new PropertyMetadata(false));

        public bool ShowExtraCheckBox { get { return (bool)GetValue(ShowExtraCheckBoxProperty); } set { SetValue(ShowExtraCheckBoxProperty, value); } }

        #endregion


        /// <summary>
        /// Looks up each caption in the text provider with the same two lookup strings and a
        /// per-button key, so a translation file controls the shown labels; it runs from the
        /// constructor before any button layout is applied.
        /// </summary>
        private void LocalizeButtons()
        {
            btnOK.Content = _textProvider?.GetText("<MsgBox>", "<DORRIBEX_Shared_WPF>", "OK");
            btnCancel.Content = _textProvider?.GetText("<MsgBox>", "<DORRIBEX_Shared_WPF>", "Cancel");
            btnYes.Content = _textProvider?.GetText("<MsgBox>", "<DORRIBEX_Shared_WPF>", "Yes");
            btnNo.Content = _textProvider?.GetText("<MsgBox>", "<DORRIBEX_Shared_WPF>", "No");
        }

        private Size MeasureString(string candidate)
        {
            // Taken from this window so the measured width matches the monitor's DPI scaling.
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // No MaxTextWidth is set, so the text is laid out on a single line and Width is the
            // full unwrapped length in the message's own font.
            var formattedText = new FormattedText(
                candidate,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(txtMessage.FontFamily, txtMessage.FontStyle, txtMessage.FontWeight, txtMessage.FontStretch),
                txtMessage.FontSize,
                Brushes.Black,
                pixelsPerDip);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Sets MinWidth to the wider of the button row and the image plus message, plus a 16-unit
        /// margin on each side; it changes MinWidth only, not Width.
        /// </summary>
        private void Resize()
        {
            // 76 units are reserved beside the message when an image is shown.
            double iml = 0;
            if (Image != null)
                iml = 76;

            // Unwrapped widths are clamped: up to 352 stays as measured, 353 to 7000 becomes 372,
            // and above 7000 becomes 680. A 500-unit message therefore counts as 372.
            double txtLen = MeasureString(MessageText).Width;
            if (txtLen > 7000)
                txtLen = 680;
            else if (txtLen > 22 * 16)
                txtLen = 22 * 16 + 20; //3 lines

            double cbxLen = 0;
            // 26 units are added on top of the caption's measured width for the checkbox itself.
            if (ExtraCheckBoxContent != "")
                cbxLen = MeasureString(ExtraCheckBoxContent).Width + 26;

            double maxButtonLen;
            // With the checkbox shown, its width is added to a fixed button allowance of 340, 120
            // or 230; without it the row counts as 360 for three buttons and 320 otherwise.
            if (MessageBoxButton == MessageBoxButton.YesNoCancel)
                maxButtonLen = ShowExtraCheckBox == true ? 340 + cbxLen : 360;
            else if (MessageBoxButton == MessageBoxButton.OK)
                maxButtonLen = ShowExtraCheckBox == true ? 120 + cbxLen : 320;
            else
                maxButtonLen = ShowExtraCheckBox == true ? 230 + cbxLen : 320;

            // Example: an image (76) and a 500-unit message (clamped to 372) give 448; OK buttons
            // without the checkbox give 320, so the image side wins and MinWidth becomes 448 + 32
            // = 480.
            if (maxButtonLen > iml + txtLen)
                MinWidth = maxButtonLen + (16 * 2);
            else
                MinWidth = iml + txtLen + (16 * 2);
        }
    }
}
