/*
 * Code-behind for a user control that builds its view model through the MvvmCross IoC container
 * and sets it as the data context before the XAML content loads.
 */
using System.Windows.Controls;
using MvvmCross;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for OverviewSpectrumView.xaml
    /// </summary>
    public partial class OverviewSpectrumView : UserControl
    {
        public OverviewSpectrumView()
        {
            // The data context is set before InitializeComponent, so XAML bindings find the view
            // model when they are first created.
            DataContext = Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            InitializeComponent();
        }
    }
}
