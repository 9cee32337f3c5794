/*
 * Code-behind for a measurement-setup control that takes its view model once from the DataContext
 * and forwards focus and mouse-enter on tagged controls to that view model's FieldSelected.
 * Preview-input handlers limit what can be typed into numeric fields. In dark mode, three icons
 * are inverted on every Loaded event after the first.
 */
using DORRIBEX.Shared.WPF.Helpers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ProjectSetupMeasurementControlView.xaml
    /// </summary>
    public partial class ProjectSetupMeasurementControlView : UserControl
    {
        private ProjectSetupMeasurementControlViewModel _viewModel;
        /// <summary>
        /// Cleared only by a Loaded event that arrives in dark mode, so that first dark-mode load
        /// leaves the icons as they are.
        /// </summary>
        private bool _skipFirstLoad = true;

		public ProjectSetupMeasurementControlView()
		{
			InitializeComponent();

			DataContextChanged += ViewDataContextChanged;
            Loaded += ProjectSetupMeasurementControlView_Loaded;
        }

        private void ProjectSetupMeasurementControlView_Loaded(object sender, RoutedEventArgs e)
        {
            if (PRIROLOR.Platform.Presentation.WPFStyles.BKApp.IsInDarkMode)
            {
                if (_skipFirstLoad) _skipFirstLoad = false;
                else
                {
                    PART_IconAirborne.Source = ImageHelper.InvertImage(PART_IconAirborne.Source);
                    PART_IconFacade.Source = ImageHelper.InvertImage(PART_IconFacade.Source);
                    PART_IconImpact.Source = ImageHelper.InvertImage(PART_IconImpact.Source);
                }
            }
        }

        private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not ProjectSetupMeasurementControlViewModel viewModel) return;
            // Unsubscribing after the first matching view model means later DataContext changes
            // never replace _viewModel.
            DataContextChanged -= ViewDataContextChanged;
            _viewModel = viewModel;
        }

        private void ControlGotFocus(object sender, RoutedEventArgs e)
        {
            // The control's string Tag names the field passed on; controls without a string Tag
            // are ignored.
            if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
        }

        private void ControlMouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Control control && control.Tag is string tag) _viewModel.FieldSelected(tag);
        }

        private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new("[^0-9]+");
            // Setting Handled to true rejects the typed text, so "7" passes and "a" is blocked;
            // only the newly typed characters are checked, not the whole field.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
        {
            // Under a culture whose separator is ",", "3,5" passes while "." is blocked.
            Regex regex = new("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewSerialBandsInput(object sender, TextCompositionEventArgs e)
        {
            // Besides digits and the decimal separator, commas and lowercase "k" are also let
            // through.
            Regex regex = new("[^0-9" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + ",k]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
