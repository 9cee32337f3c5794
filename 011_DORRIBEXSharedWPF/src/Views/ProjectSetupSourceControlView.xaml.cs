/*
 * Code-behind for a WPF view that keeps the view model once the DataContext becomes the expected
 * type. Focus or mouse-enter on a control tagged with a string key passes that key to
 * FieldSelected. Typed text is filtered for integer and decimal fields. In dark mode, three icons
 * are inverted on each load after the first.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;

using MvvmCross;

using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views;

public partial class ProjectSetupSourceControlView
{
	private ProjectSetupSourceControlViewModel _viewModel;

	private bool _skipFirstLoad = true;

	public ProjectSetupSourceControlView()
	{
		InitializeComponent();

		DataContextChanged += ViewDataContextChanged;
		Loaded += ProjectSetupSourceControlView_Loaded;
	}

	private void ProjectSetupSourceControlView_Loaded(object sender, RoutedEventArgs e)
	{
		if (!BKApp.IsInDarkMode)
			return;

		// In dark mode the first Loaded event only clears the flag; each later one inverts the
		// current icon sources again.
		if (_skipFirstLoad)
		{
			_skipFirstLoad = false;
			return;
		}

		PART_IconAirborne.Source = ImageHelper.InvertImage(PART_IconAirborne.Source);
		PART_IconFacade.Source = ImageHelper.InvertImage(PART_IconFacade.Source);
		PART_IconImpact.Source = ImageHelper.InvertImage(PART_IconImpact.Source);
	}

	private void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (!(DataContext is ProjectSetupSourceControlViewModel viewModel))
			return;

		// Unsubscribing keeps the first matching view model even if DataContext changes later.
		DataContextChanged -= ViewDataContextChanged;
		_viewModel = viewModel;
	}

	private void ControlGotFocus(object sender, RoutedEventArgs e)
	{
		if ((sender is Control theControl) && (theControl.Tag is string theKey))
			_viewModel.FieldSelected(theKey);
	}

	private void ControlMouseEnter(object sender, MouseEventArgs e)
	{
		if ((sender is Control theControl) && (theControl.Tag is string theKey))
			_viewModel.FieldSelected(theKey);
	}

	private void PreviewTextInputInt(object sender, TextCompositionEventArgs e)
	{
		// A match means some character is not a digit or minus, and setting Handled rejects it, so
		// "a" is blocked while "-" passes.
		var regex = new System.Text.RegularExpressions.Regex("[^0-9-]+");
		e.Handled = regex.IsMatch(e.Text);
	}

	private void PreviewTextInputDouble(object sender, TextCompositionEventArgs e)
	{
		// Only digits and the current culture's decimal separator pass, so with "," as the
		// separator "." is rejected.
		var regex = new System.Text.RegularExpressions.Regex("[^0-9" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "]+");
		e.Handled = regex.IsMatch(e.Text);
	}
}
