using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ExitSave.xaml
    /// </summary>
    public partial class ExitSave : BKDialog
	{
        public ExitSave()
		{
			// Each dialog owns a fresh view model; none is shared or injected.
			DataContext = new ExitSaveViewModel();
			InitializeComponent();
			Icon = ImageHelper.InvertImage(BKIcons.Save);
			// The view model's DialogResult (set by Save or Don't save) closes the dialog with that result.
			var vm = (ExitSaveViewModel)DataContext;
			vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.DialogResult)) DialogResult = vm.DialogResult; };
		}
	}
}
