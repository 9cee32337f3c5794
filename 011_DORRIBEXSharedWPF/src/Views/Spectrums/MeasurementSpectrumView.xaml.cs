/*
 * Code-behind whose only work is loading the control's XAML layout through InitializeComponent in
 * its constructor.
 */
using System.Windows;
using System.Windows.Controls;
using DORRIBEX.Shared.Core;

namespace DORRIBEX.Shared.WPF.Views.Spectrums
{
    /// <summary>
    /// Interaction logic for MeasurementSpectrumView.xaml
    /// </summary>
    public partial class MeasurementSpectrumView : UserControl
    {
        public MeasurementSpectrumView() 
        {
            InitializeComponent();
        }
    }
}
