using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class ExportView : BKDialog
    {
        public ExportView(ExportViewModel viewModel)
        {
			// Set before InitializeComponent so bindings resolve against the view model at load
			// time.
			this.DataContext = viewModel;
			InitializeComponent();
			Icon = ImageHelper.InvertImage(BKIcons.Export);
        }
    }
}
