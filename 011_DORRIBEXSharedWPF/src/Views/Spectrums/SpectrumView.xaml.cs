using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views.Spectrums;
using System.Windows.Controls.Primitives;
using PRIROLOR.Platform.Presentation.WPFStyles;
using PRIROLOR.Platform.Presentation.WPFStyles.Controls;
using DORRIBEX.Shared.Core;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for SpectrumView.xaml
    /// </summary>
    public partial class SpectrumView : UserControl
    {
        public SpectrumView()
        {
            // The DataContext is the SpectrumViewModel its parent binds in
            // (SpectrumGroupViewModel.SpectrumGraphViewModel).
            InitializeComponent();
        }
    }
}
