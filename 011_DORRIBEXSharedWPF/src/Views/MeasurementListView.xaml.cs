using DORRIBEX.Shared.WPF.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class MeasurementListView : PRIROLOR.Platform.Presentation.WPFStyles.BKPanel
    {
        private MeasurementListViewModel _viewModel;
        private ProfileAudioPlayer _profileAudioViewModel;

        public MeasurementListView()
        {
            InitializeComponent();
            DataContextChanged += onDataContextChanged;
        }

        private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the first DataContext is wired. The overlay handlers use the player stored
            // here, so this must run before them.
            DataContextChanged -= onDataContextChanged;
            _viewModel = (MeasurementListViewModel)DataContext;
            _viewModel.DataGrid = MeasurementList;
            _profileAudioViewModel = _viewModel.MainProfileViewModel.ProfileAudioPlayer;
            _profileAudioViewModel.AudioPlotView = ProfileAudioOverview;
            _profileAudioViewModel.MainProfileView = MainProfile;
        }

        private void OverlayMouseMove(object sender, MouseEventArgs e) => _profileAudioViewModel.OverlayMouseMove(sender, e);
        private void OverlayLeftMouseDown(object sender, MouseButtonEventArgs e) => _profileAudioViewModel.OverlayMouseDown(sender, e);
        private void OverlayLeftButtonUp(object sender, MouseButtonEventArgs e) => _profileAudioViewModel.OverlayMouseUp(sender, e);
        /// <summary>
        /// A row moved with the left button pressed is dragged, carrying its measurement.
        /// </summary>
        private void MeasurementList_MouseMove(object sender, MouseEventArgs e)
        {
            // ContainerFromElement finds the row holding the element under the pointer, so moves
            // over headers or empty grid space start no drag.
            if (e.LeftButton == MouseButtonState.Pressed && e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(MeasurementList, source) is DataGridRow)
                _viewModel?.DragSelectedMeasurement(MeasurementList);
        }
        /// <summary>
        /// This reads DataContext directly, so it does not depend on the wiring above having run.
        /// </summary>
        private void MeasurementList_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) => (DataContext as MeasurementListViewModel)?.AutoGeneratingColumnCommand.Execute(e);

    }
}
