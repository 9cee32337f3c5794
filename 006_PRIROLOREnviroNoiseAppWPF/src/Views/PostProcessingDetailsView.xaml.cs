/*
 * Shows a dialog for one post-processing parameter. The dialog is owned by the given window and is
 * closed when the view model's DialogResult changes.
 */
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Helpers;
using System.Windows;
using System.Windows.Input;

namespace PRIROLOR.EnviroNoiseApp.WPF.Views
{
    public partial class PostProcessingDetailsView : BKDialog
    {
        public PostProcessingDetailsViewModel ViewModel => (PostProcessingDetailsViewModel)DataContext;

        public PostProcessingDetailsView(Window owner, PostProcessingParameter parameter)
        {
            DataContext = Mvx.IoCProvider.IoCConstruct<PostProcessingDetailsViewModel>();

            InitializeComponent();
            Owner = owner;
            // The view model's DialogResult (set by ClickActionCommand) closes the dialog with that result.
            ViewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ViewModel.DialogResult)) DialogResult = ViewModel.DialogResult; };

            // Set after the PropertyChanged hook, so a result raised while the parameter is
            // applied still closes the dialog.
            ViewModel.Parameter = parameter;

            Icon = ImageHelper.InvertImage(BKIcons.Calculator);
        }

        /// <summary>
        /// Passes mouse-wheel input straight to the view model.
        /// </summary>
        private void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ((PostProcessingDetailsViewModel)DataContext).DirMouseWheel(sender, e);
        }
    }
}
