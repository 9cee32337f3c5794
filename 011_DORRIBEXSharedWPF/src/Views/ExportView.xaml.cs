/*
 * Export dialog that takes its view model from the caller. It closes with the view model's
 * DialogResult once that value changes to something non-null.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class ExportView : BKDialog
    {
        public ExportView(ExportViewModel viewModel)
        {
			this.DataContext = viewModel;
			InitializeComponent();
			Icon = ImageHelper.InvertImage(BKIcons.Export);
			// ClickActionCommand sets DialogResult when the export starts, which closes the dialog.
			viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ExportViewModel.DialogResult) && viewModel.DialogResult != null) DialogResult = viewModel.DialogResult; };
        }
    }
}
