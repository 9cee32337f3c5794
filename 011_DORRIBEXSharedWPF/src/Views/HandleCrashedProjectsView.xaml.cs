using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for HandleCrashedProjectsView.xaml
    /// </summary>
    public partial class HandleCrashedProjectsView : BKDialog
    {
        public HandleCrashedProjectsView(HandleCrashedProjectsViewModel viewModel)
        {
            // Resolved before InitializeComponent so the dialog opens owned by the main window;
            // the owner is null when MainWindow is not a Window.
            Owner = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            DataContext = viewModel;


            InitializeComponent();
            Icon = ImageHelper.InvertImage(BKIcons.AdminShield);
            // The view model's DialogResult (set by Open, double-click, or Delete of the last entry) closes the dialog with that result.
            viewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(viewModel.DialogResult)) DialogResult = viewModel.DialogResult; };
        }
    }
}
