/*
 * Hosts the measurement and project data grids and hands both to the ImportMeasurementViewModelWpf
 * in DataContext. It scrolls the project grid to the top whenever the view model's ScrollToTop
 * raises Requested.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using System;
using System.Windows;
using System.Windows.Controls;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ImportMeasurementsWindow.xaml
    /// </summary>

    public partial class ImportMeasurementsWindow : UserControl
    {
        public ImportMeasurementViewModelWpf ViewModel
        {
            get => (ImportMeasurementViewModelWpf)DataContext;
            set => DataContext = value;
        }

        public ImportMeasurementsWindow()
        {
            InitializeComponent();
            // Wiring runs on DataContextChanged, so a view model assigned after construction is
            // still connected.
            DataContextChanged += ImportMeasurementsWindow_DataContextChanged;
        }
        private void ImportMeasurementsWindow_DataContextChanged (object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Removing the handler first keeps a repeated assignment from adding it twice.
                ViewModel.ScrollToTop.Requested -= ScrollToTop_Requested;
                ViewModel.ScrollToTop.Requested += ScrollToTop_Requested;
                ViewModel.MeasurementDatagrid = MeasurementDatagrid;
                ViewModel.ProjectDatagrid = ProjectDatagrid;
            }
        }

        private void ScrollToTop_Requested(object sender, EventArgs e)
        {
            var template = ProjectDatagrid.Template;
            // The scroll viewer is found by name inside the grid's template; if no such element
            // exists, nothing scrolls.
            var scrollViewer = template.FindName("ProjectScrollViewer", ProjectDatagrid) as ScrollViewer;
            scrollViewer?.ScrollToTop();
        }

    }
}
