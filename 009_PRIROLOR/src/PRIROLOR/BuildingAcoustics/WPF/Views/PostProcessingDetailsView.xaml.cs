/*
 * Opens a dialog that shows one post-processing parameter through a view model built by the
 * container; the owner window and the parameter are assigned after the XAML is loaded.
 */
namespace PRIROLOR.BuildingAcoustics.WPF.Views
{
    using System.Windows;
    using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
    using PRIROLOR.Platform.Presentation.WPFStyles;
    using DORRIBEX.Shared.Core.Models.PostProcessing;

    /// <summary>
    /// Interaction logic for PostProcessingDetailsView.xaml
    /// </summary>
    public partial class PostProcessingDetailsView : BKDialog
    {
        public PostProcessingDetailsViewModel ViewModel => (PostProcessingDetailsViewModel)DataContext;

        public PostProcessingDetailsView(Window owner, PostProcessingParameter parameter)
        {
            this.DataContext = MvvmCross.Mvx.IoCProvider.IoCConstruct<PostProcessingDetailsViewModel>();

            InitializeComponent();

            this.Owner = owner;
            ViewModel.Parameter = parameter;
        }
    }
}
