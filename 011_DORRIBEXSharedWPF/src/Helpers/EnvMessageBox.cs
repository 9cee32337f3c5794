using System;
using System.Windows;
using System.Windows.Media;
using DORRIBEX.Shared.WPF.Views;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Message box of the apps, shown with EnvMessageBoxDialog; the overloads follow BKMessageBox
    /// and all funnel into the eight-argument Show.
    /// </summary>
    public static class EnvMessageBox
    {
        /// <summary>Title bar brush of the dialogs (the app's colour); null keeps the theme's.</summary>
        public static Brush TitlebarColor { get; set; }

        /// <summary>State of the extra check box of the most recent dialog, read after Show returns.</summary>
        public static bool CheckBoxValue { get; set; }

        public static MessageBoxResult Show(string messageBoxText, string title) =>
            Show(null, messageBoxText, title, MessageBoxButton.OK);

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button) =>
            Show(null, messageBoxText, title, button);

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button, ImageSource image) =>
            Show(null, messageBoxText, title, button, image);

        public static MessageBoxResult Show(string messageBoxText, string title, MessageBoxButton button, ImageSource image, MessageBoxResult defaultButton) =>
            Show(null, messageBoxText, title, button, image, defaultButton);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title) =>
            Show(owner, messageBoxText, title, MessageBoxButton.OK);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button) =>
            Show(owner, messageBoxText, title, button, null);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button, ImageSource image) =>
            Show(owner, messageBoxText, title, button, image, MessageBoxResult.None);

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button, ImageSource image, MessageBoxResult defaultButton) =>
            Show(owner, messageBoxText, title, button, image, defaultButton, false, "");

        public static MessageBoxResult Show(Window owner, string messageBoxText, string title, MessageBoxButton button,
            ImageSource image, MessageBoxResult defaultButton, bool showExtraCheckBox, string extraCheckBoxContent)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // The dialog is built on the application thread; callers on worker threads wait for it.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // An ImageSource made on this thread cannot be read by the UI thread unless
                // frozen, so it is frozen before handing it over.
                image?.Freeze();
                // Invoke blocks until the dialog has closed, so the result and CheckBoxValue are
                // set when this returns.
                return dispatcher.Invoke(() => Show(owner, messageBoxText, title, button, image, defaultButton, showExtraCheckBox, extraCheckBoxContent));
            }

            // Reset first so that a dialog failing to open leaves no value from the previous
            // dialog.
            CheckBoxValue = false;
            // Without an owner the main window is used; it is null when there is no Application.
            owner ??= Application.Current?.MainWindow;
            var dialog = new EnvMessageBoxDialog
            {
                ShowExtraCheckBox = showExtraCheckBox,
                ExtraCheckBoxContent = extraCheckBoxContent,
                MessageText = messageBoxText,
                Title = title,
                MessageBoxButton = button,
                Image = image
            };
            // A hidden owner cannot centre the dialog, so the dialog is then centred on the
            // screen.
            if (owner != null && owner != dialog && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The brush overrides the theme's key for this dialog only.
            if (TitlebarColor != null)
                dialog.Resources["WindowHeaderBackground"] = TitlebarColor;
            // None leaves the dialog's own default button unchanged.
            if (defaultButton != MessageBoxResult.None)
                dialog.DefaultButton = defaultButton;

            dialog.ShowDialog();
            // Read only after ShowDialog returns, when the box can no longer change.
            CheckBoxValue = dialog.ExtraCheckBoxValue;
            return dialog.MessageBoxResult;
        }
    }
}
