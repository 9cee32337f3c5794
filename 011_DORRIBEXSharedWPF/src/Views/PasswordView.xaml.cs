/*
 * Modal password dialog. Its PasswordViewModel comes from the IoC container, each PasswordBox edit
 * is copied into the view model, and the OK button closes the dialog with a true result.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for PasswordView.xaml
    /// </summary>
    public partial class PasswordView : BKDialog
    {
        /// <summary>
        /// The cast throws if the DataContext is later replaced by an object of another type.
        /// </summary>
        public PasswordViewModel ViewModel => (PasswordViewModel)DataContext;

        public PasswordView(Window owner)
        {
            DataContext = Mvx.IoCProvider!.IoCConstruct<PasswordViewModel>();

            InitializeComponent();
            // Owner is set so that ShowDialog centres and blocks on the calling window.
            Owner = owner;
            // PasswordBox.Password is not a dependency property and cannot be bound, so this
            // handler is the only route from the box to NewPassword.
            _passwordBox.PasswordChanged += PasswordBox_PasswordChanged;

            Icon = ImageHelper.InvertImage(BKIcons.Lock);
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Copies the whole current password on every keystroke, not just the change.
            ViewModel.NewPassword = _passwordBox.Password;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Window.DialogResult cannot be bound; it is what the callers' ShowDialog() == true reads.
            DialogResult = true;
        }
    }
}
