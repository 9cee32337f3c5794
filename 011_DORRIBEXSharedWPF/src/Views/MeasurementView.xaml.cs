/*
 * Code-behind for the measurement panel. It builds its view model from the MvvmCross IoC container
 * and hands named controls (data grid, audio plot, profile, context menu) to that view model and
 * its audio player. It shows and hides the profile and spectrum sections by inserting and removing
 * grid rows when the toggle properties change. It forwards overlay mouse events to the audio
 * player. It turns digit keys into marker commands, and reports data grid focus changes to the
 * view model.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using OxyPlot.Wpf;
using DORRIBEX.Shared.WPF.ViewModels;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.Views;

/// <summary>
/// Interaction logic for MeasurementView.xaml
/// </summary>
public partial class MeasurementView : BKPanel
{
    /// <summary>
    /// Static, so it holds the view model of the most recently constructed view and is shared by
    /// every instance.
    /// </summary>
    public static MeasurementViewModel MeasurementViewModel { get; set; }

    private ProfileAudioPlayer _profileAudioViewModel;
    /// <summary>
    /// Snapshot of the grid's rows, kept so removed rows can be inserted again later.
    /// </summary>
    private BKRowDefinition[] _rowDefinitions;

    public MeasurementView()
    {
        DataContext = Mvx.IoCProvider.IoCConstruct<MeasurementViewModel>();
        // The audio player comes from the view model, so it is available before
        // InitializeComponent; the named controls it needs are only assigned after it.
        _profileAudioViewModel = ((MeasurementViewModel)DataContext).MainProfileViewModel.ProfileAudioPlayer;
        InitializeComponent();
        ((MeasurementViewModel)DataContext).MainDataGrid = MainDataGrid;
        // Named XAML elements exist only after InitializeComponent, so these assignments must
        // follow it.
        _profileAudioViewModel.AudioPlotView = ProfileAudioOverview;
        _profileAudioViewModel.MainProfileView = MainProfile;
        MeasurementViewModel = (MeasurementViewModel)DataContext;
        ((MeasurementViewModel)DataContext).MainProfileViewModel.ContextMenu = _contextMenu;

        MeasurementViewModel.PropertyChanged += MeasurementViewModel_PropertyChanged;
    }

    private void MeasurementViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The snapshot is taken on the first property change of any kind. Entries that are not
        // BKRowDefinition become null through the as cast.
        if (_rowDefinitions is null)
        {
            _rowDefinitions = new BKRowDefinition[MainGrid.RowDefinitions.Count];
            
            for (var i = 0; i < MainGrid.RowDefinitions.Count; i++)
            {
                _rowDefinitions[i] = MainGrid.RowDefinitions[i] as BKRowDefinition;
            }
        }

        // Showing the profile puts its splitter and panel back into rows 1 and 2 and moves every
        // element below them down by the two added rows.
        if (e.PropertyName == nameof(MeasurementViewModel.MainProfileToggleButton) && MeasurementViewModel.MainProfileToggleButton)
        {
            if (!MainGrid.RowDefinitions.Contains(_rowDefinitions[1]))
                MainGrid.RowDefinitions.Insert(1, _rowDefinitions[1]);

            if (!MainGrid.RowDefinitions.Contains(_rowDefinitions[2]))
                MainGrid.RowDefinitions.Insert(2, _rowDefinitions[2]);

            SplitterOverviewProfile.SetValue(Grid.RowProperty, 1);
            Profile.SetValue(Grid.RowProperty, 2);

            // Example: a spectrum splitter at row 1 and spectrum at row 2 move to rows 3 and 4
            // once the profile rows return.
            SplitterProfileSpectrum.SetValue(Grid.RowProperty, (int)SplitterProfileSpectrum.GetValue(Grid.RowProperty) + 2);
            SpectrumCPB.SetValue(Grid.RowProperty, (int)SpectrumCPB.GetValue(Grid.RowProperty) + 2);
            SpectrumFFT.SetValue(Grid.RowProperty, (int)SpectrumFFT.GetValue(Grid.RowProperty) + 2);

            SplitterSpectrumTable.SetValue(Grid.RowProperty, (int)SplitterSpectrumTable.GetValue(Grid.RowProperty) + 2);
            MainTable.SetValue(Grid.RowProperty, (int)MainTable.GetValue(Grid.RowProperty) + 2);
        }
        else if (e.PropertyName == nameof(MeasurementViewModel.MainProfileToggleButton) && !MeasurementViewModel.MainProfileToggleButton)
        {
            // Index 2 is removed before index 1, so the second removal still hits the profile
            // splitter row and not a shifted one.
            MainGrid.RowDefinitions.RemoveAt(2);
            MainGrid.RowDefinitions.RemoveAt(1);

            SplitterOverviewProfile.SetValue(Grid.RowProperty, 100);
            Profile.SetValue(Grid.RowProperty, 100);

            SplitterProfileSpectrum.SetValue(Grid.RowProperty, (int)SplitterProfileSpectrum.GetValue(Grid.RowProperty) - 2);
            SpectrumCPB.SetValue(Grid.RowProperty, (int)SpectrumCPB.GetValue(Grid.RowProperty) - 2);
            SpectrumFFT.SetValue(Grid.RowProperty, (int)SpectrumFFT.GetValue(Grid.RowProperty) - 2);
            
            SplitterSpectrumTable.SetValue(Grid.RowProperty, (int)SplitterSpectrumTable.GetValue(Grid.RowProperty) - 2);
            MainTable.SetValue(Grid.RowProperty, (int)MainTable.GetValue(Grid.RowProperty) - 2);
        }
        else if (e.PropertyName == nameof(MeasurementViewModel.MainSpectrumToggleButton) && MeasurementViewModel.MainSpectrumToggleButton)
        {

            // Spectrum rows follow the profile rows when the profile is shown (pos 3), otherwise
            // they follow row 0 (pos 1).
            int pos = MeasurementViewModel.MainProfileToggleButton ? 3 : 1;
            // Each snapshot row is removed before it is inserted, so it never appears twice.
            // Inserting row 4 and then row 3 at the same pos leaves the splitter directly above
            // the spectrum.
            if (MainGrid.RowDefinitions.Contains(_rowDefinitions[4]))
                MainGrid.RowDefinitions.Remove(_rowDefinitions[4]);
            MainGrid.RowDefinitions.Insert(pos, _rowDefinitions[4]);

            if (MainGrid.RowDefinitions.Contains(_rowDefinitions[3]))
                MainGrid.RowDefinitions.Remove(_rowDefinitions[3]);
            MainGrid.RowDefinitions.Insert(pos, _rowDefinitions[3]);

            SplitterProfileSpectrum.SetValue(Grid.RowProperty, pos);

            // Both spectrum panels share the row under the splitter.
            SpectrumCPB.SetValue(Grid.RowProperty, pos + 1);
            SpectrumFFT.SetValue(Grid.RowProperty, pos + 1);

            SplitterSpectrumTable.SetValue(Grid.RowProperty, (int)SplitterSpectrumTable.GetValue(Grid.RowProperty) + 2);
            MainTable.SetValue(Grid.RowProperty, (int)MainTable.GetValue(Grid.RowProperty) + 2);
        }
        else if (e.PropertyName == nameof(MeasurementViewModel.MainSpectrumToggleButton) && !MeasurementViewModel.MainSpectrumToggleButton)
        {
            int pos = MeasurementViewModel.MainProfileToggleButton ? 3 : 1;

            // Removing at pos twice drops the two adjacent spectrum rows, because the second row
            // shifts down into pos after the first removal.
            MainGrid.RowDefinitions.RemoveAt(pos);
            MainGrid.RowDefinitions.RemoveAt(pos);

            SplitterProfileSpectrum.SetValue(Grid.RowProperty, 100);
            SpectrumCPB.SetValue(Grid.RowProperty, 100);
            SpectrumFFT.SetValue(Grid.RowProperty, 100);

            SplitterSpectrumTable.SetValue(Grid.RowProperty, (int)SplitterSpectrumTable.GetValue(Grid.RowProperty) - 2);
            MainTable.SetValue(Grid.RowProperty, (int)MainTable.GetValue(Grid.RowProperty) - 2);
        }
    }

    private void OverlayMouseMove(object sender, MouseEventArgs e)
    {
        _profileAudioViewModel.OverlayMouseMove(sender, e);
    }

    private void OverlayLeftMouseDown(object sender, MouseButtonEventArgs e)
    {
        _profileAudioViewModel.OverlayMouseDown(sender, e);
    }

    private void OverlayLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _profileAudioViewModel.OverlayMouseUp(sender, e);
    }

    /// <summary>
    /// Digit keys 1 to 9 add markers 0 to 8 and key 0 adds marker 9. The method returns true for
    /// these keys and false for any other key.
    /// </summary>
    public bool RouteKeyEvent(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.D1:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(0);
                return true;

            case Key.D2:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(1);
                return true;

            case Key.D3:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(2);
                return true;

            case Key.D4:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(3);
                return true;

            case Key.D5:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(4);
                return true;

            case Key.D6:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(5);
                return true;

            case Key.D7:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(6);
                return true;

            case Key.D8:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(7);
                return true;

            case Key.D9:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(8);
                return true;

            case Key.D0:
                ((MainProfileViewModel)MainProfile.DataContext).AddMarkerCommand.Execute(9);
                return true;

            default:
                return false;
        }
    }

    // The time label's input takes the keyboard when it opens, so the typed time replaces the shown one.
    private void LabelInput_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            LabelInput.Focus();
            LabelInput.SelectAll();
        }
    }

    /// <summary>
    /// Leaving the label input runs the profile view model's TextLostFocusCommand with no
    /// parameter.
    /// </summary>
    private void LabelInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        ((MainProfileViewModel)MainProfile.DataContext).TextLostFocusCommand.Execute(null);

    /// <summary>
    /// A right click selects all text in whichever TextBox raised the event.
    /// </summary>
    private void TextBox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        (sender as TextBox).SelectAll();
    }

    private void MainDataGrid_LostFocus(object sender, RoutedEventArgs e)
    {
        // The focus flag is set before SetTablecursor is called, so the cursor update sees the new
        // state.
        MeasurementViewModel.Focused = false;
        MeasurementViewModel.SetTablecursor();
    }

    // Column headers and visibility come from the view model's column descriptions.
    private void MainDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) => MeasurementViewModel.AutoGeneratingColumnCommand.Execute(e);

    private void MainDataGrid_GotFocus(object sender, RoutedEventArgs e)
    {
        // Same order as in LostFocus, with the flag set to true.
        MeasurementViewModel.Focused = true;
        MeasurementViewModel.SetTablecursor();
    }
}
