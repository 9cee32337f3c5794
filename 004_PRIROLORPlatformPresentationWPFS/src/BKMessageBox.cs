/*
 * Shows modal message dialogs from any thread and returns the user's answer. The shorter Show
 * overloads fill in defaults: no owner, an empty title, the OK button, no image, no default button
 * and no check box. They pass these to the eight-argument Show, which opens a MessageBoxDialog on
 * one of four paths: with an owner window, unowned, through the application's dispatcher, or
 * inside a temporary Application. A string-based overload parses its arguments into enums and, off
 * the UI thread, falls back to a Windows Forms message box. The state of the dialog's extra check
 * box is kept in one static field, which callers read through CheckBoxValue after Show returns.
 */
using PRIROLOR.Platform.Presentation.WPFStyles.Views;
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;
using Windows_Media = System.Windows.Media;
using Win32Forms = System.Windows.Forms;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public static class BKMessageBox
    {
        /// <summary>
        /// Shared by every call and every thread. It is reset to false when each dialog starts and
        /// overwritten with the box's state when that dialog closes, so it holds the answer from
        /// the most recent dialog.
        /// </summary>
        static bool m_CheckBoxValue = false;

        /// <summary>
        /// A null owner lets the full Show choose between the main window and an unowned dialog.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            return BKMessageBox.Show(null, messageBoxText, "", MessageBoxButton.OK);
        } // Show

        public static MessageBoxResult Show(string messageBoxText, string title)
        {
            return BKMessageBox.Show(null, messageBoxText, title, MessageBoxButton.OK);
        } // Show

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button)
        {
            return BKMessageBox.Show(null, messageBoxText, title, button);
        } // Show

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button, ImageSource image)
        {
            return BKMessageBox.Show(null, messageBoxText, title, button, image);
        } // Show

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button, ImageSource image, MessageBoxResult defaultButton)
        {
            return BKMessageBox.Show(null, messageBoxText, title, button, image, defaultButton);
        } // Show

        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return BKMessageBox.Show(owner, messageBoxText, "", MessageBoxButton.OK);
        } // Show

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title)
        {
            return BKMessageBox.Show(owner, messageBoxText, title, MessageBoxButton.OK);
        } // Show

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button)
        {
            return BKMessageBox.Show(owner, messageBoxText, title, button, null);
        } // Show

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button, ImageSource image)
        {
            return BKMessageBox.Show(owner, messageBoxText, title, button, image, MessageBoxResult.None);
        } // Show

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button, ImageSource image, MessageBoxResult defaultButton)
        {
            return BKMessageBox.Show(owner, messageBoxText, title, button, image, defaultButton, false, "");
        } // Show

        /// <summary>
        /// Takes every option as text. Each string must match the name or number of a value of its
        /// enum, case-sensitively; otherwise the method returns "None" without showing anything.
        /// Example: ("Save?", "Doc", "YesNo", "Question", "Yes") shows Yes and No buttons with Yes
        /// as the default, and returns "Yes" or "No".
        /// </summary>
        public static String Show(string messageBoxText, string title, string button, string image, string defaultButton)
        {
            MessageBoxButton mbb;
            if (!Enum.TryParse(button, out mbb))
                return MessageBoxResult.None.ToString();

            Win32Forms.MessageBoxIcon mbi;
            // The icon is parsed as a Windows Forms MessageBoxIcon, so Information, Asterisk,
            // Error, Hand, Warning or Question are all accepted. Aliases share one value, so
            // "Asterisk" lands in the Information case below.
            if (!Enum.TryParse(image, out mbi))
                return MessageBoxResult.None.ToString();

            MessageBoxResult mbr;
            if (!Enum.TryParse(defaultButton, out mbr))
                return MessageBoxResult.None.ToString();

            // On the WPF UI thread the styled dialog is used, with the main window as owner. If
            // MainWindow is null, the full Show picks its own owner or shows an unowned dialog. In
            // every other case, including when no Application exists, a Windows Forms box is shown
            // instead.
            if (Application.Current != null && Application.Current.Dispatcher.CheckAccess())
            {
                Window owner = Application.Current.MainWindow;
                ImageSource icon = null;
                // Maps the parsed icon to the matching BKMessageBoxIcons image. None, or any other
                // value, leaves the dialog without an image.
                switch (mbi)
                {
                    case Win32Forms.MessageBoxIcon.Information:
                        icon = BKMessageBoxIcons.Asterisk;
                        break;
                    case Win32Forms.MessageBoxIcon.Error:
                        icon = BKMessageBoxIcons.Error;
                        break;
                    case Win32Forms.MessageBoxIcon.Warning:
                        icon = BKMessageBoxIcons.Exclamation;
                        break;
                    case Win32Forms.MessageBoxIcon.Question:
                        icon = BKMessageBoxIcons.Question;
                        break;
                    default:
                        break;
                }
                MessageBoxResult mbResult = Show(owner, messageBoxText, title, mbb, icon, mbr, false, "");
                return mbResult.ToString();
            }
            else
            {
                // The process's main window handle, wrapped as an IWin32Window, owns the Forms
                // box. The handle is zero when the process has no main window.
                IntPtr mwHandle = Process.GetCurrentProcess().MainWindowHandle;
                Win32Forms.IWin32Window mwWrapper = new Win32WindowForms(mwHandle);
                Win32Forms.MessageBoxButtons ButtonsWin32;
                // The four WPF button sets map one to one. A numeric string that parsed to an
                // undefined value falls back to OK.
                switch (mbb)
                {
                    case MessageBoxButton.OK:
                        ButtonsWin32 = Win32Forms.MessageBoxButtons.OK;
                        break;
                    case MessageBoxButton.OKCancel:
                        ButtonsWin32 = Win32Forms.MessageBoxButtons.OKCancel;
                        break;
                    case MessageBoxButton.YesNo:
                        ButtonsWin32 = Win32Forms.MessageBoxButtons.YesNo;
                        break;
                    case MessageBoxButton.YesNoCancel:
                        ButtonsWin32 = Win32Forms.MessageBoxButtons.YesNoCancel;
                        break;
                    default:
                        ButtonsWin32 = Win32Forms.MessageBoxButtons.OK;
                        break;
                }
                Win32Forms.DialogResult result = Win32Forms.MessageBox.Show(mwWrapper, messageBoxText, title, ButtonsWin32, mbi);
                MessageBoxResult mbResult;

                // Any other Forms result becomes None, so both branches return names from the same
                // set of MessageBoxResult values.
                switch (result)
                {
                    case Win32Forms.DialogResult.OK:
                        mbResult = MessageBoxResult.OK;
                        break;
                    case Win32Forms.DialogResult.Cancel:
                        mbResult = MessageBoxResult.Cancel;
                        break;
                    case Win32Forms.DialogResult.Yes:
                        mbResult = MessageBoxResult.Yes;
                        break;
                    case Win32Forms.DialogResult.No:
                        mbResult = MessageBoxResult.No;
                        break;
                    default:
                        mbResult = MessageBoxResult.None;
                        break;
                }

                return mbResult.ToString();
            }
        }

        /// <summary>
        /// Chooses one of four paths: the given or main window as owner, an unowned new window, a
        /// blocking call on the application dispatcher, or a temporary Application when none
        /// exists.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string title,
            MessageBoxButton button, ImageSource image, MessageBoxResult defaultButton,
            bool showExtraCheckBox, string extraCheckBoxContent)
        {
            // At most one of these flags ends up true. If none is set, the temporary-Application
            // path at the end runs.
            bool useOwnerDispatcher = false;
            bool useNewWindow = false;
            bool usingApplicationThread = false;

            // Reset before the dialog is built, so the extra check box always starts unchecked,
            // whatever was written to CheckBoxValue before.
            m_CheckBoxValue = false;

            MessageBoxResult mbResult = MessageBoxResult.None;

            if (owner == null)
            {
                try
                {
                    // With no owner on the UI thread, the main window is used only if it is a
                    // visible BKMainWindow. Any other main window, or none at all, gives an
                    // unowned dialog.
                    if (Application.Current != null &&
                        Application.Current.Dispatcher != null
                        && Application.Current.Dispatcher.CheckAccess())
                    {
                        if (Application.Current.MainWindow != null &&
                            Application.Current.MainWindow is BKMainWindow &&
                            Application.Current.MainWindow.IsVisible)
                        {
                            owner = Application.Current.MainWindow;
                            useOwnerDispatcher = true;
                        }
                        else
                            useNewWindow = true;
                    }
                    else if (Application.Current != null &&
                        Application.Current.Dispatcher != null)
                    {
                        // An Application exists but belongs to another thread, so the call is
                        // marshalled to its dispatcher below.
                        usingApplicationThread = true;
                    }
                }
                catch (Exception e)
                {
                    // Rethrows the caught exception with its original stack trace preserved.
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
            }
            else
            {
                // An owner that belongs to another thread, is hidden, or is not yet loaded is not
                // used; an unowned dialog is shown instead. If there is no Application, neither
                // flag is set and the temporary-Application path runs.
                if (Application.Current != null)
                {
                    if (!owner.Dispatcher.CheckAccess() || !owner.IsVisible || !owner.IsLoaded)
                    {
                        useNewWindow = true;
                    }
                    else
                    {
                        useOwnerDispatcher = true;
                    }
                }
            }

            try
            {
                if (useOwnerDispatcher)
                {
                    // Owner together with CenterOwner keeps the dialog tied to the owner window
                    // and centred on it. IntendedOwner receives the same window.
                    MessageBoxDialog mbd = new MessageBoxDialog
                    {
                        ShowExtraCheckBox = showExtraCheckBox,
                        ExtraCheckBoxContent = extraCheckBoxContent,
                        ExtraCheckBoxValue = m_CheckBoxValue,
                        Owner = owner,
                        IntendedOwner = owner,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        MessageText = messageBoxText,
                        Title = title,
                        MessageBoxButton = button,
                        Image = image
                    };

                    // None means no preference, so the dialog keeps its own default button.
                    if (defaultButton != MessageBoxResult.None)
                    {
                        mbd.DefaultButton = defaultButton;
                    }

                    // ShowDialog blocks until the user closes the dialog. Only then are the check
                    // box state and the answer read back.
                    mbd.ShowDialog();
                    m_CheckBoxValue = mbd.ExtraCheckBoxValue;
                    mbResult = mbd.MessageBoxResult;
                }
                else if (useNewWindow)
                {
                    // The same dialog, but with no owner and the default startup location.
                    MessageBoxDialog mbd = new MessageBoxDialog
                    {
                        ShowExtraCheckBox = showExtraCheckBox,
                        ExtraCheckBoxContent = extraCheckBoxContent,
                        ExtraCheckBoxValue = m_CheckBoxValue,
                        MessageText = messageBoxText,
                        Title = title,
                        MessageBoxButton = button,
                        Image = image
                    };

                    if (defaultButton != MessageBoxResult.None)
                    {
                        mbd.DefaultButton = defaultButton;
                    }

                    mbd.ShowDialog();
                    m_CheckBoxValue = mbd.ExtraCheckBoxValue;
                    mbResult = mbd.MessageBoxResult;
                }
                else if (usingApplicationThread)
                {
                    MessageBoxResult result = MessageBoxResult.None;
                    // Freezing the image lets it be used on the dispatcher thread that builds the
                    // dialog, even though it was created on this thread.
                    if (image != null)
                        image.Freeze();
                    // Invoke waits until the dialog on the dispatcher thread closes, so its answer
                    // is passed back.
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        // The nested call runs on the dispatcher thread with a null owner, so
                        // there it takes the main-window or unowned path. Invoke waits for it, so
                        // result is filled before it is read.
                        result = Show(owner, messageBoxText, title, button, image, defaultButton,
                            showExtraCheckBox, extraCheckBoxContent);

                    }), new object[] { });
                    mbResult = result;
                }
                else
                {
                    MessageBoxResult result1 = MessageBoxResult.None;
                    // No Application exists here. Creating one gives this thread a dispatcher and
                    // makes it Application.Current, so Invoke runs the nested Show at once on this
                    // thread. With a null owner, that call finds an accessible dispatcher and no
                    // main window, and shows an unowned dialog.
                    Application app = new Application();
                    app.Dispatcher.Invoke(() =>
                    {
                        result1 = Show(owner, messageBoxText, title, button, image, defaultButton,
                                showExtraCheckBox, extraCheckBoxContent);
                    });
                    app.Shutdown();
                    mbResult = result1;
                }

            }
            catch (InvalidOperationException e)
            {
                // Rethrows InvalidOperationException from any path with its stack trace intact;
                // other exception types are not caught here.
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
            return mbResult;
        }

        /// <summary>
        /// Read this after Show returns to learn whether the extra check box was ticked. A value
        /// written here is reset by the next Show before any dialog uses it.
        /// </summary>
        public static bool CheckBoxValue
        {
            get { return m_CheckBoxValue; }
            set { m_CheckBoxValue = value; }
        }
    }
}
