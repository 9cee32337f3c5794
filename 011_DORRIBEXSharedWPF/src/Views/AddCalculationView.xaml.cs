using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class AddCalculationView : BKDialog
    {
        /// <summary>
        /// A direct cast, so it throws if DataContext holds another type and returns null if
        /// DataContext is null.
        /// </summary>
        public AddCalculationViewModel ViewModel => (AddCalculationViewModel)DataContext;

        public AddCalculationView(Window owner, Calculation calculation)
        {
            // Setting the DataContext is create also the property of type AddCalculationViewModel, so we can use it in the other methods
            DataContext = Mvx.IoCProvider.IoCConstruct<AddCalculationViewModel>();

            InitializeComponent();
            Owner = owner;
            Icon = ImageHelper.InvertImage(BKIcons.Edit);
            // The view model's DialogResult (set by ClickActionCommand) closes the dialog with that result.
            ViewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ViewModel.DialogResult)) DialogResult = ViewModel.DialogResult; };

            // Focus on name
            NameTextBox.Focus();

            ViewModel.Calculation = calculation;
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Copies the text on every change, so the view model sees each keystroke.
            ViewModel.TextBoxContent = NameTextBox.Text;
        }

        private void ClearMarkerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Runs only on Checked. Unchecking the box never calls the view model.
            ViewModel.ClearMarkerWarning();
        }
    }
}
