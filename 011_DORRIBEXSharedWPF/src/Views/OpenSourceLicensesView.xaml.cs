/*
 * Builds the open-source licenses window's view model by hand from four services resolved through
 * the MvvmCross IoC container, then loads the XAML.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for OpenSourceLicensesView.xaml
    /// </summary>
    public partial class OpenSourceLicensesView : BKWindow
    {
        public OpenSourceLicensesView()
        {

            var openSourceRepository = Mvx.IoCProvider!.Resolve<IOpenSourceRepository>();
            var textProvider = Mvx.IoCProvider!.Resolve<MvvmCross.Localization.IMvxTextProvider>();
            var helpService = Mvx.IoCProvider!.Resolve<IHelpService>();
            var multiWebXiService = Mvx.IoCProvider!.Resolve<IMultiWebXiService>();
            
            // The second and fourth constructor arguments are passed as null here. The DataContext
            // is assigned before InitializeComponent, so the XAML bindings find the view model on
            // their first evaluation.
            DataContext = new OpenSourceLicenseViewModelWpf(openSourceRepository,null,textProvider,null,  helpService, multiWebXiService);

            InitializeComponent();

            Loaded += (s, e) =>
            {
            }; 
        }
    }
}
