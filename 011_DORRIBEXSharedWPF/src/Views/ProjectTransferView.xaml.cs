/*
 * Modal project-transfer dialog with the same PasswordBox-to-NewPassword mirroring as the password
 * dialog. It differs in how it closes: the window takes its result from the view model through a
 * PropertyChanged subscription rather than from a click handler.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ProjectTransferView.xaml
    /// </summary>
    public partial class ProjectTransferView : BKDialog
    {
        /// <summary>
        /// Throws on the cast if the DataContext ever holds something other than a
        /// ProjectTransferViewModel.
        /// </summary>
        public ProjectTransferViewModel  ViewModel => (ProjectTransferViewModel)DataContext;

        public ProjectTransferView(Window owner)
        {
            DataContext = Mvx.IoCProvider!.IoCConstruct<ProjectTransferViewModel>();

            InitializeComponent();
            Owner = owner;
            // The subscription is made after InitializeComponent because _passwordBox only exists
            // once the XAML has loaded.
            _passwordBox.PasswordChanged += PasswordBox_PasswordChanged;

            Icon = ImageHelper.InvertImage(BKIcons.Lock);
            // The view model's DialogResult (set by ClickActionCommand) closes the dialog with that result.
            ViewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ViewModel.DialogResult)) DialogResult = ViewModel.DialogResult; };
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // NewPassword always holds the full box content, including an empty string after the
            // box is cleared.
            ViewModel.NewPassword = _passwordBox.Password;
        }
    }
}
