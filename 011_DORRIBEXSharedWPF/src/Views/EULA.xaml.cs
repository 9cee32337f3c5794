using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for EULA.xaml
    /// </summary>
    public partial class EULA : BKDialog
	{
		public EULA(EULAViewModel vm)
		{
			DataContext = vm;
			InitializeComponent();

			// Unsubscribing first keeps the handler from being attached twice.
			Closing -= EULA_Closing;
			Closing += EULA_Closing;

			Icon = ImageHelper.InvertImage(BKIcons.EULA);
			// The view model's DialogResult (set by AcceptEulaCommand) closes the dialog with that result.
			vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.DialogResult)) DialogResult = vm.DialogResult; };
		}

		private void EULA_Closing(object sender, CancelEventArgs e)
		{
			// Only a BaseViewModel receives the disappear notification; other data contexts are
			// ignored.
			var viewModel = DataContext as BaseViewModel;
			if (viewModel != null)
			{
				viewModel.ViewDisappeared();
			}
		}
	}
}
