/*
 * Drives a measurement table view: one row per measurement, with total and cursor levels at the
 * selected frequency band, next to a spectrum graph and a time profile of the selected
 * measurement. Row selection, profile cursor moves, spectrum cursor moves, marker reloads and
 * frequency messages all lead into UpdateSpectrumGraph and UpdateTotalLevels, which read the
 * project's measurements and the shared plot service. Column headers, order and visibility come
 * from a right-click menu built by PopulateContextMenu. Its checked state is kept in the project's
 * hidden-parameter list and re-applied to the WPF DataGrid when the grid loads, generates columns
 * or gets new headers. The class also works out, per measurement and function, which partitions
 * can reuse that measurement.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.WPF.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using MvvmCross.Commands;
using System;
using System.Collections.Generic;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using MeasurementListItem = DORRIBEX.Shared.WPF.Models.MeasurementListItem;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Helpers;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using OxyPlot;
using OxyPlot.Axes;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Extends the base table view model, which supplies MeasurementCollection, SelectedItem,
    /// DataGrid, PlotService and the TotalHeader/CursorHeader texts used here, and overrides its
    /// update hooks for selection, lazy loading, levels, views and reuse IDs.
    /// </summary>
    public class MeasurementListViewModel : BaseMeasurementTableViewModel
    {
        private readonly IProjectService _projectService;
        /// <summary>
        /// Used as the series ID of the marker spectrum in slot 0 of the spectrum graph, next to
        /// the logged spectrum whose ID is the measurement's own ID.
        /// </summary>
        private const string OverallId = "2B946722-F5F3-4251-A24D-03BE1D851A05"; //custom guid for overall id (when no marker is selected).
        /// <summary>
        /// Id of the group menu item that holds all setup columns; AddHeader compares the last menu
        /// item against it to decide whether the group still has to be created.
        /// </summary>
        private const string SetupContextItemId = "SETUP";
        private MainProfileViewModel _mainProfileViewModel;

        public MainProfileViewModel MainProfileViewModel
        {
            get
            {
                // Created through MvvmCross IoC on first read, which happens in the constructor,
                // so the profile view model exists before its plot model is configured.
                return _mainProfileViewModel ??= Mvx.IoCProvider.IoCConstruct<MainProfileViewModel>();
            }
            set => SetProperty(ref _mainProfileViewModel, value);
        }

        private readonly IMvxTextProvider _textProvider;
        private readonly IMvxMessenger _messenger;
        private MvxSubscriptionToken _markersReloadedToken;
        private MvxSubscriptionToken _frequencyToken;

        private bool CanPasteMeas { get; set; }

        /// <summary>
        /// The order of steps matters: _textProvider must be assigned before PopulateContextMenu
        /// reads it, and the handlers are attached before the first menu and theme setup so that
        /// later changes are seen.
        /// </summary>
        public MeasurementListViewModel(IBaProjectService projectService, IMvxTextProvider textProvider, IMvxMessenger messenger, IVisibleParametersService visibleParametersService, IPlotService plotService, Services.IProgramSettings programSettings, Core.Ba.Services.IMarkerService markerService, Services.ICopyPasteService copyPasteService) : base(textProvider, projectService, plotService, programSettings, markerService, copyPasteService)
        {
            // With no project service the constructor stops here, so no other field, handler or
            // subscription is set.
            if (projectService == null)
                return;
            _projectService = projectService;
            _textProvider = textProvider;
            _messenger = messenger;
            VisibleParametersService = visibleParametersService;
            VisibleParametersService.PropertyChanged += VisibleParametersServicePropertyChanged;
            PlotService.CursorTimeChanged += MainProfileCursorChanged;
            programSettings.ThemeModeChanged += ProgramSettings_ThemeModeChanged;
            SpectrumGraphViewModel.PlotModelCursorAction += SpectrumCursorChanged;
            // Both plots start at 0–120 dB, and the two DbAxisChanged handlers then push each
            // plot's range to the other so they stay on one scale.
            SpectrumGraphViewModel.PlotModel.SetDBRange(0, 120);
            SpectrumGraphViewModel.SpectrumPlotModel.UseNativeMousehandling = true;
            SpectrumGraphViewModel.SpectrumPlotModel.DbAxisChanged += SpectrumGraphViewModelDbAxisChanged;
            SpectrumGraphViewModel.SpectrumPlotModel.SetCursorVisibility(false);
            MainProfileViewModel.PlotModel.SetDBRange(0, 120);
            MainProfileViewModel.PlotModel.DBAxis.AxisChanged += MainProfileViewModelDbAxisChanged;
            // The MvvmCross messenger holds subscriptions weakly by default, so the tokens are
            // stored in fields to keep both subscriptions alive.
            _markersReloadedToken = _messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded);
            _frequencyToken = _messenger?.Subscribe<FrequencyMessage>(FrequencyMessageHandler);
            // The menu is built before any grid columns exist, so the first AutoGeneratingColumn
            // events can already find their header text in _columnsData.
            PopulateContextMenu(TotalHeader, CursorHeader);
            // Applies the current theme colours once at start; later theme switches reach
            // SetThemeOnAxis through ProgramSettings_ThemeModeChanged.
            SetThemeOnAxis();
        }

        private void ProgramSettings_ThemeModeChanged(object sender, EventArgs e)
        {
            SetThemeOnAxis();
        }

        /// <summary>
        /// Reads the theme brushes again on each call, so it runs at construction and on every
        /// theme change. It also redraws the main profile cursor at PlotService.CursorTime.
        /// </summary>
        private void SetThemeOnAxis()
        {
            SpectrumGraphViewModel.SpectrumPlotModel.PlotAreaBorderColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            SpectrumGraphViewModel.SpectrumPlotModel.ChangeFrequencyBorderColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.PanelBackground.ToDrawingColor());
            MainProfileViewModel.MainProfilePlotModel.UpdateMainCursor(false, null, false, DateTimeAxis.ToDouble(PlotService.CursorTime));

            SetGridLinesColor(SpectrumGraphViewModel.SpectrumPlotModel.DBAxis);
            SetGridLinesColor(SpectrumGraphViewModel.SpectrumPlotModel.BandsAxis);
        }

        /// <summary>
        /// Pattern matching picks the axis type; an axis of any other type, including null, is left
        /// unchanged.
        /// </summary>
        private void SetGridLinesColor(object axis)
        {
            switch (axis)
            {
                case DBAxis dbAxis:
                    ApplyGridLinesColor(dbAxis);
                    break;
                case BkCategoryAxis categoryAxis:
                    ApplyGridLinesColor(categoryAxis);
                    break;
            }
        }

        /// <summary>
        /// Declared dynamic so one body can serve both DBAxis and BkCategoryAxis. The property
        /// names are resolved at run time, and an axis object without one of them throws a runtime
        /// binder exception.
        /// </summary>
        internal static void ApplyGridLinesColor(dynamic axis)
        {
            OxyColor oColor = PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
            axis.AxislineColor = oColor;
            axis.MajorGridlineColor = oColor;
            axis.MinorGridlineColor = oColor;
            axis.MinorTicklineColor = oColor;
            axis.ExtraGridlineColor = oColor;
            axis.TicklineColor = oColor;
        }

        /// <summary>
        /// Re-applies column order and visibility each time the grid is shown again, because the
        /// grid may regenerate or reorder its columns.
        /// </summary>
        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateColumnsVisibility();
        }

        /// <summary>
        /// Takes a snapshot of the current menu items on unload, so the next PopulateContextMenu
        /// can restore each item's checked state through AddHeader.
        /// </summary>
        private void DataGrid_UnLoaded(object sender, RoutedEventArgs e)
        {
            _previouslyVisibleColumns.Clear();
            foreach (var item in HiddenTableItems)
                _previouslyVisibleColumns.Add(item);
        }

        /// <summary>
        /// Holds the menu items from the last build or unload. AddHeader copies checked states from
        /// it, and expects its last entry to be the Setup group, because PopulateContextMenu adds
        /// that group last.
        /// </summary>
        private ObservableCollection<RightClickItemViewModel> _previouslyVisibleColumns = new ObservableCollection<RightClickItemViewModel>();

        /// <summary>
        /// One entry per real column in menu order, holding the bound property name, the shown
        /// header, Index and IsSetup; the Setup group item itself gets no entry.
        /// </summary>
        private List<ParameterColumnData> _columnsData = new List<ParameterColumnData>();

        /// <summary>
        /// Rebuilds the whole menu. The call order fixes column order: TotalLevel gets Index 0,
        /// CursorLevel 1, SerialNumber 2 and so on up to SerialBand 12, and InstrumentType gets 13
        /// because the Setup group call uses no index. Non-setup items start checked at top level;
        /// setup items start unchecked inside the group.
        /// </summary>
        private void PopulateContextMenu(string totalHeader, string cursorHeader)
        {
            HiddenTableItems.Clear();
            _columnsData.Clear();
            int currIndex = 0;
            AddHeader("TotalLevel", "TotalHeader", ref currIndex, false, totalHeader);
            AddHeader("CursorLevel", "CursorHeader", ref currIndex, false, cursorHeader);
            AddHeader("SerialNumber", "SerialNumber", ref currIndex);
            AddHeader("ID", "ID", ref currIndex);
            AddHeader("StartDateTime", "StartTimeHeader", ref currIndex);
            AddHeader("EndDateTime", "EndTimeHeader", ref currIndex);
            AddHeader("ElapsedTime", "ElapsedTimeHeader", ref currIndex);
            AddHeader("Room", "Room", ref currIndex);
            AddHeader("Partition", "Partition", ref currIndex);
            AddHeader("ReUsed", "ReUsedIn", ref currIndex);
            AddHeader("MeasurementType", "Type", ref currIndex);
            AddHeader("Position", "Position", ref currIndex);
            AddHeader("SerialBand", "SerialBand", ref currIndex);

            // Because no group exists yet, this call only creates the Setup group. Every later
            // setup call finds the group as the last item and goes into its MenuItems.
            AddHeader("Setup", SetupContextItemId, ref currIndex, true); //setup
            AddHeader("InstrumentType", "ConfigurationFrameModuleType", ref currIndex, true);
            AddHeader("InstrumentDescription", "ConfigurationFrameModuleDescription", ref currIndex, true);
            AddHeader("InstrumentVersion", "ConfigurationFrameModuleVersion", ref currIndex, true);
            AddHeader("InstrumentSoftwareType", "ConfigurationFrameModuleSoftwareType", ref currIndex, true);
            AddHeader("InstrumentSoftwareDescription", "ConfigurationFrameModuleSoftwareDescription", ref currIndex, true);
            AddHeader("InstrumentSoftwareVersion", "ConfigurationFrameModuleSoftwareVersion", ref currIndex, true);
            AddHeader("TransducerType", "ConfigurationSignalTransducerType", ref currIndex, true);
            AddHeader("TransducerSerialNumber", "ConfigurationSignalTransducerSerialNumber", ref currIndex, true);
            AddHeader("SoundField", "ConfigurationSignalSoundField", ref currIndex, true);
            AddHeader("CalibrationDate", "ConfigurationSignalCalibrationDateTime", ref currIndex, true);
            AddHeader("CalibrationSensitivity", "ConfigurationSignalCalibrationSensitivity", ref currIndex, true);
            AddHeader("HighpassFilter", "ConfigurationSignalHighpassFilter", ref currIndex, true);
            AddHeader("Windscreen", "ConfigurationSignalWindscreen", ref currIndex, true);

            // Stores the new items as the snapshot, so a rebuild triggered by changed headers
            // keeps the user's choices.
            _previouslyVisibleColumns.Clear();
            foreach (var col in HiddenTableItems)
                _previouslyVisibleColumns.Add(col);
            RaisePropertyChanged(nameof(HiddenTableItems));
        }

        /// <summary>
        /// The localised text is looked up by name with empty namespace and type IDs; specificName,
        /// when given, replaces it (used for the Total and Cursor headers that carry the
        /// frequency). Duplicate ids are dropped.
        /// </summary>
        private void AddHeader(string key, string name, ref int currIndex, bool isSetup = false, string specificName = null)
        {
            string localisedText = _textProvider.GetText("", "", name);

            // Skips an id already present at top level or inside any group, so a repeated call
            // adds nothing and does not advance currIndex.
            if (HiddenTableItems.Any(p => p.Id == name) || HiddenTableItems.SelectMany(p => p.MenuItems).Any(p => p.Id == name))
                return;

            var item = new RightClickItemViewModel
            {
                Header = specificName ?? localisedText,
                Id = name,
                IsChecked = !isSetup,
                IsCheckable = true,
                StaysOpenOnClick = true,
                IsSetup = isSetup
            };
            // previously checked columns stay checked
            if (_previouslyVisibleColumns.Count > 0)
            {
                // The check state is taken from a matching top-level item first. The loop after it
                // then searches the Setup group's children, and a match there overrides.
                foreach (var col in _previouslyVisibleColumns)
                {
                    if (col.Id == item.Id)
                    {
                        item.IsChecked = col.IsChecked;
                        break;
                    }
                }
                // Relies on the snapshot's last item being the Setup group; for a non-setup id
                // this normally finds nothing.
                foreach (var setupCol in _previouslyVisibleColumns.Last().MenuItems)
                {
                    if (setupCol.Id == item.Id)
                    {
                        item.IsChecked = setupCol.IsChecked;
                        break;
                    }
                }
            }
            // Every toggle goes through TableContextMenuItemChanged, which updates the project
            // list and the grid column at once.
            item.MenuCheckedChanged += (s, e) => { TableContextMenuItemChanged(s); };
            if (isSetup)
            {
                // When the last item isn't the group yet it is created here, and this call adds no
                // column data; the id's own check state is not used in this branch.
                if (!HiddenTableItems.Any() || HiddenTableItems.Last().Id != SetupContextItemId)
                {
                    HiddenTableItems.Add(new RightClickItemViewModel
                    {
                        Header = _textProvider.GetText("", "", "Setup"),
                        Id = SetupContextItemId,
                        StaysOpenOnClick = true,
                        IsSetup = true,
                        IsCheckable = false
                    });
                }
                else
                {
                    HiddenTableItems.Last().MenuItems.Add(item);
                    // currIndex advances only when a column entry is added, so Index stays dense
                    // over real columns.
                    _columnsData.Add(new ParameterColumnData { Name = key, LocalName = specificName ?? localisedText, Index = currIndex++, IsSetup = isSetup });
                }
            }
            else
            {
                HiddenTableItems.Add(item);
                _columnsData.Add(new ParameterColumnData { Name = key, LocalName = specificName ?? localisedText, Index = currIndex++, IsSetup = isSetup });
            }
        }

        /// <summary>
        /// Keeps the project's HiddenTableParameters in step with the menu: an unchecked id is
        /// added once and a checked id is removed. The matching grid column's visibility is then
        /// set from the updated list.
        /// </summary>
        private void TableContextMenuItemChanged(object sender)
        {
            var item = sender as RightClickItemViewModel;
            if (item != null)
            {
                if (!item.IsChecked && !_projectService.CurrentProject.HiddenTableParameters.Contains(item.Id))
                    _projectService.CurrentProject.HiddenTableParameters.Add(item.Id);
                else if (item.IsChecked)
                    _projectService.CurrentProject.HiddenTableParameters.Remove(item.Id);

                // StartsWith lets a menu header match a column header that has extra text after
                // it. First needs at least one column to match.
                var columnToHide =
                    ((DataGrid)DataGrid).Columns.First(c => c.Header.ToString().StartsWith(item.Header));
                columnToHide.Visibility = _projectService.CurrentProject.HiddenTableParameters.Contains(item.Id) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        #region DI

        private ICommand _autoGeneratingColumnCommand;

        public ICommand AutoGeneratingColumnCommand
        {
            get
            {
                // Bound to the grid's auto-generating-column event. Each invocation (re)attaches
                // the load handlers, then sets the new column's header and visibility from
                // _columnsData.
                return _autoGeneratingColumnCommand ??= new MvxCommand<object>(e =>
                {
                    // Removing before adding keeps exactly one Loaded and one Unloaded handler,
                    // however often the command runs; this only happens once the grid already has
                    // columns.
                    if (DataGrid != null && ((DataGrid)DataGrid).Columns.Count > 0)
                    {
                        ((FrameworkElement)DataGrid).Loaded -= DataGrid_Loaded;
                        ((FrameworkElement)DataGrid).Loaded += DataGrid_Loaded;
                        ((FrameworkElement)DataGrid).Unloaded -= DataGrid_UnLoaded;
                        ((FrameworkElement)DataGrid).Unloaded += DataGrid_UnLoaded;
                    }

                    // Arguments of any other type stop here, after the handlers are hooked.
                    if (e is not DataGridAutoGeneratingColumnEventArgs columnArgs)
                        return;

                    var colData = _columnsData.FirstOrDefault(c => c.Name == columnArgs.PropertyName);
                    columnArgs.Column.Header = colData.LocalName;
                    columnArgs.Column.Visibility = IsColumnVisible(colData) ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        /// <summary>
        /// First reorders grid columns to match _columnsData, then sets visibility from the menu's
        /// checked states. Both steps match columns by exact header text.
        /// </summary>
        private void UpdateColumnsVisibility()
        {
            // DisplayIndex comes from the position in _columnsData. For example, a column whose
            // header equals _columnsData[2].LocalName (the serial number column) gets DisplayIndex
            // 2.
            for (var x = 0; x < _columnsData.Count(); x++)
            {
                foreach (var item in ((DataGrid)DataGrid).Columns)
                {
                    if (item.Header.ToString() == _columnsData[x].LocalName)
                        item.DisplayIndex = x;
                }
            }
            if (((DataGrid)DataGrid).Columns.Count() == 0) return;
            foreach (var column in ((DataGrid)DataGrid).Columns)
            {
                // A top-level menu item is matched by its header first; otherwise the Setup
                // group's children are searched. Columns matching neither keep their current
                // visibility.
                var item = HiddenTableItems.FirstOrDefault(c => c.Header == column.Header as string);
                if (item != null)
                {
                    if (item.IsChecked)
                        column.Visibility = Visibility.Visible;
                    else
                        column.Visibility = Visibility.Collapsed;
                }
                else
                {
                    item = HiddenTableItems.Last().MenuItems.FirstOrDefault(c => c.Header == column.Header as string);
                    if (item != null)
                    {
                        if (item.IsChecked)
                            column.Visibility = Visibility.Visible;
                        else
                            column.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the project list in two ways: a non-setup column is visible when its name is
        /// absent from HiddenTableParameters, and a setup column is visible only when its name is
        /// present.
        /// </summary>
        private bool IsColumnVisible(ParameterColumnData column)
        {
            return column.IsSetup ? _projectService.CurrentProject.HiddenTableParameters.Contains(column.Name) : !_projectService.CurrentProject.HiddenTableParameters.Contains(column.Name);
        }
        #endregion

        /// <summary>
        /// Bound to the right-click menu; PopulateContextMenu rebuilds it, and the Setup group,
        /// when present, is its last item.
        /// </summary>
        public ObservableCollection<RightClickItemViewModel> HiddenTableItems { get; } = new ObservableCollection<RightClickItemViewModel>();

        public IVisibleParametersService VisibleParametersService { get; }


        private bool _anyAudio;

        /// <summary>
        /// Mirrors VisibleParametersService.AnyAudio, copied in
        /// VisibleParametersServicePropertyChanged.
        /// </summary>
        public bool AnyAudio
        {
            get => _anyAudio;
            set
            {
                SetProperty(ref _anyAudio, value);
            }
        }

        private SpectrumViewModel _spectrumGraphViewModel;
        public SpectrumViewModel SpectrumGraphViewModel
        {
            get
            {
                // Created through MvvmCross IoC on first read; the constructor reads it, so it
                // exists before handlers are attached.
                return _spectrumGraphViewModel ??= Mvx.IoCProvider.IoCConstruct<SpectrumViewModel>();
            }
            set => SetProperty(ref _spectrumGraphViewModel, value);
        }

        private void VisibleParametersServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the AnyAudio change is forwarded; other property changes of the service are
            // ignored.
            if (e.PropertyName == nameof(VisibleParametersService.AnyAudio))
            {
                AnyAudio = VisibleParametersService.AnyAudio;
            }
        }

        /// <summary>
        /// Each dB axis change copies that plot's min and max to the other plot, so the spectrum
        /// and the profile share one level scale.
        /// </summary>
        private void SpectrumGraphViewModelDbAxisChanged(object sender, EventArgs e) => this.MainProfileViewModel.PlotModel.SetDBRange(SpectrumGraphViewModel.PlotModel.GetDBMin(), SpectrumGraphViewModel.PlotModel.GetDBMax());
        private void MainProfileViewModelDbAxisChanged(object sender, EventArgs e) => SpectrumGraphViewModel.PlotModel.SetDBRange(this.MainProfileViewModel.PlotModel.GetDBMin(), this.MainProfileViewModel.PlotModel.GetDBMax());

        /// <summary>
        /// Drags the selected measurement onto a partition of the project tree. The drag carries its
        /// metadata as a measurement copy with the measurement's folder (as the result table's Cut
        /// does), and the tree is told while the drag runs, so the partitions that can take it
        /// accept the drop.
        /// </summary>
        public void DragSelectedMeasurement(DependencyObject dragSource)
        {
            if (SelectedItem == null)
                return;
            // Rows are tied to project data by start time and serial number, the same key used by
            // the other methods below.
            var measurement = _projectService.CurrentProject.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == SelectedItem.StartDateTime && x.SerialNumber == SelectedItem.SerialNumber);
            var metadata = _projectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == SelectedItem.StartDateTime && m.SerialNo == SelectedItem.SerialNumber);
            if (measurement == null || metadata == null)
                return;
            // Sets the folder on the project's own metadata object before it is serialised into
            // the drag data.
            metadata.FilePaths = new List<string> { measurement.MeasurementFolder };
            _messenger?.Publish(new Messages.DragAndDropMessage(metadata, true));
            try
            {
                // WPF DoDragDrop blocks until the drop finishes or is cancelled, so the end
                // message in finally is sent only after the drag is over, even if it throws.
                DragDrop.DoDragDrop(dragSource, new DataObject(CopyPasteHelper.BaseMeasurementCopyFormat, CopyPasteHelper.MeasurementToString(metadata)), DragDropEffects.Move);
            }
            finally
            {
                _messenger?.Publish(new Messages.DragAndDropMessage(metadata, false));
            }
        }

        /// <summary>
        /// Loads the measurement behind the new row, fills its end time, elapsed time and serial
        /// number, and keeps the selected frequency band valid. It then makes the measurement
        /// current and redraws the profile and the spectrum cursor.
        /// </summary>
        protected override void SelectedRowChanged(MeasurementListItem selectedRow)
        {
            if (selectedRow == null || MeasurementCollection.Count == 0)
                return;

            var measurement = _projectService.CurrentProject.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == selectedRow.StartDateTime && x.SerialNumber == selectedRow.SerialNumber);
            // Measurements are initialised on demand before their times and spectrum buffers are
            // read.
            if (!measurement.Initialized)
                measurement.Initialize();

            selectedRow.EndDateTime = measurement.EndDateTimeOffset.DateTime;
            selectedRow.ElapsedTime = TimeSpan.FromSeconds(measurement.ElapsedTime);
            selectedRow.SerialNumber = measurement.SerialNumber;

            // Takes the first spectrum buffer entry. An empty buffer gives a default pair with
            // null Key and Value, so the axis descriptor then comes from the project for the
            // partition's frequency range and the frequency item is left as it is.
            var spectra = measurement.SpectrumBuffer.FirstOrDefault();
            var spectraValues = spectra.Value;
            var axisDescriptor = spectraValues?.FirstOrDefault()?.AxisDescriptor ?? _projectService.CurrentProject.GetDisplayAxisDescriptor(measurement.Partition.FrequencyRange);
            if (spectra.Key != null)
            {
                // Keeps the selected band in range: with NoOfBands 21 and a selected index 25, the
                // index resets to 21 / 2 = 10.
                if ((PlotService.SelectedFrequencyItem?.Index ?? -1) > axisDescriptor.NoOfBands)
                {
                    PlotService.SelectedBandIndex = axisDescriptor.NoOfBands / 2;
                    PlotService.SelectedFrequencyItem.Index = PlotService.SelectedBandIndex;
                }
                // The frequency item is rebuilt with the buffer's name and the kept index; its
                // first band value is shifted by the partition's OffsetDisplay.
                PlotService.SelectedFrequencyItem = new CPBFrequencyItem(spectra.Key.Name, PlotService.SelectedFrequencyItem?.Index ?? -1, axisDescriptor.Delta, axisDescriptor.FirstValue + measurement.Partition.FrequencyRange.OffsetDisplay);
            }
            _projectService.CurrentProject.CurrentMeasurement = measurement;
            var selectedMeasurements = new List<Measurement>
            {
                measurement
            };
            // The profile gets a one-item selection, so it shows only this measurement.
            MainProfileViewModel.ChangeSelectedMeasurements(selectedMeasurements);
            MainProfileViewModel.SetDataInProfile();
            MainProfileViewModel.MainProfilePlotModel.UpdateMainCursor(false, null, false, DateTimeAxis.ToDouble(PlotService.CursorTime));
            // When no frequency item exists, the plot service's band index is used for the
            // spectrum cursor.
            SpectrumGraphViewModel.SelectedIndex = PlotService.SelectedFrequencyItem?.Index ?? PlotService.SelectedBandIndex;
            SpectrumGraphViewModel.SpectrumPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Runs only while the view is visible, and on the UI thread because it writes bound row
        /// properties. It fills every row's instrument and transducer details and its cursor level.
        /// </summary>
        protected override void LazyLoadMeasurementProperties()
        {
            if (this.IsVisible)
            {
                this.InvokeOnMainThread(() =>
                {
                    foreach (var measurementItem in MeasurementCollection)
                    {
                        // Rows are looked up in the service's SelectedMeasurements by start time
                        // and serial number.
                        var meas = _projectService.SelectedMeasurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == measurementItem.StartDateTime && m.SerialNumber == measurementItem.SerialNumber);
                        measurementItem.EndDateTime = meas.EndDateTimeOffset.DateTime;
                        measurementItem.ElapsedTime = TimeSpan.FromSeconds(meas.ElapsedTime);
                        measurementItem.SerialNumber = meas.SerialNumber;
                        measurementItem.InstrumentType = meas.InstrumentType;
                        measurementItem.InstrumentDescription = meas.InstrumentDescription;
                        measurementItem.InstrumentVersion = meas.InstrumentVersion;
                        measurementItem.InstrumentSoftwareType = meas.InstrumentSoftwareType;
                        measurementItem.InstrumentSoftwareDescription = meas.InstrumentSoftwareDescription;
                        measurementItem.InstrumentSoftwareVersion = meas.InstrumentSoftwareVersion;
                        measurementItem.TransducerType = meas.TransducerType;
                        measurementItem.TransducerSerialNumber = meas.TransducerSerialNumber;
                        measurementItem.SoundField = meas.SoundField;
                        measurementItem.CalibrationDate = meas.CalibrationDate;
                        measurementItem.CalibrationSensitivity = meas.CalibrationSensitivity;
                        measurementItem.HighpassFilter = meas.HighpassFilter;
                        measurementItem.Windscreen = meas.Windscreen;

                        var selectedFrequencyItem = PlotService.SelectedFrequencyItem;
                        if (selectedFrequencyItem != null)
                        {
                            // The cursor level comes from the first buffer's logged spectrum
                            // nearest the profile cursor, read at the selected band index.
                            var spectrum = GetSpectrum(meas, MeasurementMode.Logged, new DORRIBEX.Shared.WPF.Models.ParameterSelectionValue(meas.SpectrumBuffer.Keys.First().LocalName, meas.SpectrumBuffer.Keys.First().AxisConfiguration.AxisDescriptor.Delta));
                            // A band index past the end of the spectrum leaves the row's cursor
                            // level unchanged.
                            if (spectrum != null && selectedFrequencyItem.Index < spectrum.Values.Length)
                                measurementItem.CursorLevel = spectrum.Values[selectedFrequencyItem.Index].FormatValue((int)ProgramSettings.CurrentDecimalPlaces);
                        }
                    }
                }, true);
            }
        }

        /// <summary>
        /// Recomputes each row's TotalLevel and CursorLevel at the selected band. It then renames
        /// the two level headers with the band frequency and rebuilds the menu and column layout to
        /// match.
        /// </summary>
        protected override void UpdateTotalLevels()
        {
            var selectedFrequencyItem = PlotService.SelectedFrequencyItem;
            if (selectedFrequencyItem == null || _projectService.CurrentProject.Measurements.Count == 0)
                return;

            // "kHz" is checked before "Hz" because it contains it. For example, "1kHz" becomes "1
            // kHz" and "500Hz" becomes "500 Hz", and the header then gets " 1 kHz" as its format
            // argument.
            string frequency = selectedFrequencyItem.Frequency;
            if (frequency.Contains("kHz"))
                frequency = frequency.Replace("kHz", " kHz");
            else if (frequency.Contains("Hz"))
                frequency = frequency.Replace("Hz", " Hz");

            TotalHeader = string.Format(GetText("TotalHeader"), " " + frequency);
            CursorHeader = string.Format(GetText("CursorHeader"), " " + frequency);

            foreach (var measurementListItem in MeasurementCollection)
            {
                var measurement = _projectService.CurrentProject.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == measurementListItem.StartDateTime && x.SerialNumber == measurementListItem.SerialNumber);
                if (measurement == null)
                    continue;
                // Measurements not yet initialised get only a TotalLevel, read from stored
                // averages, instead of being loaded.
                if (!measurement.Initialized)
                {
                    var meta = _projectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == measurement.StartDateTimeOffset.DateTime && m.SerialNo == measurement.SerialNumber);
                    if (meta == null)
                    {
                        continue; //downloading from Nexus
                    }

                    var p = measurement.Partition;
                    if (p != null)
                    {
                        // When the measurement's partition is not the current one, the project's
                        // current source room, receiver room and test type are switched to that
                        // partition's before the averages are loaded.
                        if (_projectService.CurrentProject.CurrentPartition == null ||
                            _projectService.CurrentProject.CurrentPartition.PartitionID != p.PartitionID)
                        {
                            _projectService.CurrentProject.CurrentSourceRoom = p.SourceRoom;
                            _projectService.CurrentProject.CurrentReceiverRoom = p.ReceiverRoom;
                            _projectService.CurrentProject.CurrentTestType = p.TestType;
                        }
                    }

                    // Loads stored averages from the project's calculations file for this one
                    // metadata record and the measurement's function.
                    var lastMeasurementBuffer = PELTAVELStorageService.LoadMeasurementsAverages(
                          _projectService.CurrentProject.CalculationsFile, new List<MeasurementMetadata> { meta },
                          _projectService.CurrentProject, measurement.Function, false, false, false);

                    // The first returned tuple's measurement supplies the level; a null buffer or
                    // an index outside its values leaves TotalLevel unchanged.
                    var lastMeasurement = lastMeasurementBuffer?.FirstOrDefault().measurement;
                    if (lastMeasurement != null && selectedFrequencyItem.Index >= 0 &&
                        selectedFrequencyItem.Index < lastMeasurement.Values.Length)
                        measurementListItem.TotalLevel =
                            lastMeasurement.Values[selectedFrequencyItem.Index].FormatValue((int)ProgramSettings.CurrentDecimalPlaces);
                    continue;
                }
                // no need to load data, winfmeas staat altijd al in memory
                var spectrum = GetSpectrum(measurement, MeasurementMode.Logged, new DORRIBEX.Shared.WPF.Models.ParameterSelectionValue(measurement.SpectrumBuffer.Keys.First().LocalName, measurement.SpectrumBuffer.Keys.First().AxisConfiguration.NoOfFractions));
                // The value is used only if the band index fits and the spectrum's band spacing
                // equals the selected bandwidth; otherwise the cell is cleared.
                if (spectrum != null && selectedFrequencyItem.Index >= 0 && selectedFrequencyItem.Index < spectrum.Values.Length
                    && selectedFrequencyItem.Bandwidth == spectrum.AxisDescriptor.Delta)
                {
                    // Rebuilds a frequency item from this spectrum's own first band at the same
                    // index. A level is shown only when its frequency label equals the selected
                    // one, so measurements with a different band layout get an empty cell.
                    var spectrumItem = new CPBFrequencyItem(spectrum.LocalName, PlotService.SelectedFrequencyItem?.Index ?? -1, spectrum.AxisDescriptor.Delta,
                        spectrum.AxisDescriptor.FirstValue);
                    if (spectrumItem.Frequency == selectedFrequencyItem.Frequency)
                        measurementListItem.CursorLevel =
                            spectrum.Values[selectedFrequencyItem.Index]
                                .FormatValue((int)ProgramSettings.CurrentDecimalPlaces);
                    else
                        measurementListItem.CursorLevel = "";
                }
                else
                    measurementListItem.CursorLevel = "";

                // TotalLevel comes from the first range marker's first range function; without a
                // range marker the row's TotalLevel is left as it was.
                var rangeMarker = measurement?.Markers?.FirstOrDefault(x => x.MarkerType == BKMarkerType.Range);
                if (rangeMarker == null)
                    continue;

                // Range functions are computed on demand when the marker has none yet.
                if (rangeMarker.RangeFunctions == null)
                    MarkerCalculation.CalculateMarker(rangeMarker, measurement, true, true);
                var rangeFunction = rangeMarker.RangeFunctions?.FirstOrDefault();
                if (rangeFunction == null)
                    continue;

                // Decay functions are recomputed on every pass, and the row is skipped if the new
                // result has no value at the selected band.
                if (rangeFunction is DecayFunction)
                {
                    MarkerCalculation.CalculateMarker(rangeMarker, measurement, true, true);
                    rangeFunction = rangeMarker.RangeFunctions.FirstOrDefault();
                    if (!(rangeFunction != null && selectedFrequencyItem.Index >= 0 && selectedFrequencyItem.Index < (rangeFunction.ResultCPBSpectrum()?.Values.Length ?? 0)))
                        continue;
                }

                // The function result is converted to the display spectrum for the partition's
                // frequency range, then matched by bandwidth and frequency label in the same way
                // as the cursor level.
                var functionSpectrum = _projectService?.CurrentProject?.GetDisplaySpectrum(rangeFunction.ResultCPBSpectrum(), measurement.Partition.FrequencyRange);
                if (selectedFrequencyItem.Bandwidth == functionSpectrum.AxisDescriptor.Delta)
                {
                    var functionSpectrumItem = new CPBFrequencyItem(rangeFunction.Name, PlotService.SelectedFrequencyItem?.Index ?? -1, functionSpectrum.AxisDescriptor.Delta,
                        functionSpectrum.AxisDescriptor.FirstValue);
                    if (functionSpectrumItem.Frequency == selectedFrequencyItem.Frequency && selectedFrequencyItem.Index < functionSpectrum.Values.Count())
                        measurementListItem.TotalLevel =
                            functionSpectrum.Values[selectedFrequencyItem.Index]
                                .FormatValue((int)ProgramSettings.CurrentDecimalPlaces);
                    else
                        measurementListItem.TotalLevel = "";
                }
                else
                    measurementListItem.TotalLevel = "";
            }
            // The base update runs after both columns are filled; the menu is rebuilt next because
            // the header texts just changed.
            RaisePropertyChanged(() => MeasurementCollection);
            base.UpdateTotalLevels();
            // because these are custom bindings, we need to update manually with the title
            PopulateContextMenu(TotalHeader, CursorHeader);
            // The first two grid columns are taken to be the total and cursor columns, and they
            // get the new headers directly; at least two columns must exist.
            if (((DataGrid)DataGrid).Columns.Count > 1)
            {
                ((DataGrid)DataGrid).Columns[0].Header = TotalHeader;
                ((DataGrid)DataGrid).Columns[1].Header = CursorHeader;
                UpdateColumnsVisibility();
            }
            // Raised so bindings on the grid pick up the renamed headers.
            RaisePropertyChanged(() => DataGrid);
        }

        /// <summary>
        /// A frequency message is handled like a click on the spectrum cursor.
        /// </summary>
        private void FrequencyMessageHandler(object sender)
        {
            SpectrumCursorChanged(this, null);
        }

        /// <summary>
        /// Marker changes redraw the spectrum first and then the level columns, which read the
        /// recomputed range functions.
        /// </summary>
        private void MarkersReloaded(object sender)
        {
            UpdateSpectrumGraph();
            UpdateTotalLevels();
        }

        /// <summary>
        /// Skips all work while hidden, including the base handling.
        /// </summary>
        protected override void MarkerServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsVisible)
                return;
            base.MarkerServicePropertyChanged(sender, e);
            MarkersReloaded(null);
        }

        /// <summary>
        /// Draws two spectra for the profile's first selected measurement: slot 0 holds the
        /// range-marker result under the fixed overall series ID, slot 1 holds the logged spectrum
        /// at the cursor time under the measurement's ID.
        /// </summary>
        private void UpdateSpectrumGraph()
        {
            var measurement = this.MainProfileViewModel.SelectedMeasurements?.FirstOrDefault();
            // Nothing is drawn without a selected measurement or a spectrum buffer.
            if (measurement?.SpectrumBuffer == null)
                return;
            if (!measurement.Initialized)
                measurement.Initialize();
            var spectrum = GetSpectrum(measurement, MeasurementMode.Marker, new DORRIBEX.Shared.WPF.Models.ParameterSelectionValue(measurement.SpectrumBuffer.Keys.First().LocalName, measurement.SpectrumBuffer.Keys.First().AxisConfiguration.NoOfFractions), measurement.Markers.FirstOrDefault(x => x.MarkerType == BKMarkerType.Range));
            SpectrumGraphViewModel.Spectrums[0] = spectrum;
            SpectrumGraphViewModel.SeriesIDs[0] = OverallId; // overall id
            var spectrumLogged = GetSpectrum(measurement, MeasurementMode.Logged, new DORRIBEX.Shared.WPF.Models.ParameterSelectionValue(measurement.SpectrumBuffer.Keys.First().LocalName, measurement.SpectrumBuffer.Keys.First().AxisConfiguration.NoOfFractions));
            SpectrumGraphViewModel.SeriesIDs[1] = measurement.Id.ToString();
            SpectrumGraphViewModel.Spectrums[1] = spectrumLogged;
            // Color.Empty is passed as the colour argument for both series.
            SpectrumGraphViewModel.UpdateSpectrums(Color.Empty);

            var axisDescriptor = spectrumLogged.AxisDescriptor;
            // Band labels come from the logged spectrum's axis, with one label per value in that
            // spectrum.
            SpectrumGraphViewModel.SpectrumPlotModel.SetBandLabels(axisDescriptor.GetVisibleFrequencyFunction(), spectrumLogged.Values.Count());
            SpectrumGraphViewModel.PlotModel.InvalidatePlot(true);
            // Autoscaling is turned on and the dB limits are recomputed from the new data.
            SpectrumGraphViewModel.PlotModel.AutoscaleEnabled = true;
            SpectrumGraphViewModel.SpectrumPlotModel.UpdateDBMinMax();
            // A second redraw is queued 100 ms later on a background task, after the autoscale and
            // dB update above.
            Task.Run(async () =>
            {
                await Task.Delay(100).ConfigureAwait(true);
                SpectrumGraphViewModel.PlotModel.InvalidatePlot(true);
            });
        }

        /// <summary>
        /// The old series are removed before the base rebuilds the view for the rooms, and then the
        /// spectrum cursor is set again from the selected band.
        /// </summary>
        protected override void UpdateView(List<Room> rooms)
        {
            ClearPlot();
            base.UpdateView(rooms);
            SpectrumGraphViewModel.SelectedIndex = PlotService.SelectedFrequencyItem?.Index ?? PlotService.SelectedBandIndex;
            SpectrumGraphViewModel.SpectrumPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Same sequence as the rooms overload, for a list of partitions.
        /// </summary>
        protected override void UpdateView(List<Partition> partitions)
        {
            ClearPlot();
            base.UpdateView(partitions);
            SpectrumGraphViewModel.SelectedIndex = PlotService.SelectedFrequencyItem?.Index ?? PlotService.SelectedBandIndex;
            SpectrumGraphViewModel.SpectrumPlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Clears both the spectrum plot and the profile plot; the boolean argument is passed
        /// through to RemoveAllSeries.
        /// </summary>
        private void ClearPlot()
        {
            SpectrumGraphViewModel.PlotModel.RemoveAllSeries(true);
            this.MainProfileViewModel.PlotModel.RemoveAllSeries(true);
        }

        /// <summary>
        /// Ignores cursor moves while hidden; otherwise the spectrum at the new time and the levels
        /// are refreshed.
        /// </summary>
        private void MainProfileCursorChanged(object sender, CursorTimeChangedEventArgs e)
        {
            if (!IsVisible)
                return;
            UpdateSpectrumGraph();
            UpdateTotalLevels();
        }
        /// <summary>
        /// The spectrum's band index is copied into the selected frequency item, then the profile
        /// data, main cursor, time annotation and level columns are refreshed in that order.
        /// </summary>
        private void SpectrumCursorChanged(object sender, EventArgs e)
        {
            if (PlotService.SelectedFrequencyItem == null)
                return;
            PlotService.SelectedFrequencyItem.Index = PlotService.SelectedBandIndex;
            MainProfileViewModel.SetDataInProfile();
            MainProfileViewModel.MainProfilePlotModel.UpdateMainCursor(false, null, false, DateTimeAxis.ToDouble(PlotService.CursorTime));
            MainProfileViewModel.MainProfilePlotModel.UpdateTimeAnnotation();
            UpdateTotalLevels();
        }

        /// <summary>
        /// Returns a display spectrum for one measurement. In Logged mode it is the spectrum
        /// closest to the cursor time; in Marker mode it is the marker's CPB range result with
        /// matching broadband values added; otherwise, and for single measurements, it is the
        /// matching total spectrum. Null comes back when nothing matches.
        /// </summary>
        private CPBSpectrum GetSpectrum(Measurement meas, MeasurementMode mode, ParameterSelectionValue parameter, Marker selectedMarker = null)
        {
            // Only Marker mode accepts a null measurement; an empty parameter name always gives
            // null.
            if ((meas == null && mode != MeasurementMode.Marker) || parameter == null || string.IsNullOrEmpty(parameter.Name))
                return null;

            if (meas != null && !meas.Initialized)
                meas.Initialize();

            CPBSpectrum spectrum = null;

            if (meas != null && mode == MeasurementMode.Logged && !meas.IsSingle)
            {
                // The buffer entry must contain the parameter name and have as many fractions as
                // the parameter's bandwidth.
                var spectra = meas.SpectrumBuffer.FirstOrDefault(s => s.Key.LocalName.Contains(parameter.Name) && s.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth);
                var cursorTime = PlotService.CursorTime.Add(meas.TimeOffset);
                // Picks the first spectrum whose period end reaches the cursor time of day. For
                // example, with a 1 s period, spectra at 10:00:00 and 10:00:01 and a cursor at
                // 10:00:01.5, the second is chosen; if none reaches it, the last is used.
                spectrum = spectra.Value?.FirstOrDefault(ts => (ts.MeasurementTime.TimeOfDay + spectra.Key.PeriodTime.TimeSpan) >= cursorTime.TimeOfDay)
                             ?? spectra.Value?.Last();
            }
            else if (mode == MeasurementMode.Marker)
            {
                // An explicit marker wins over the plot service's selected marker.
                var marker = selectedMarker ?? PlotService.SelectedMarker;
                var func = marker?.RangeFunctions?.FirstOrDefault(r => r.Description.LocalName.Contains(parameter.Name) && r.Name.Contains("CPB") && r.Description.AxisConfiguration?.NoOfFractions == parameter.Bandwidth);

                if (func != null)
                {
                    spectrum = func?.ResultCPBSpectrum();
                    if (spectrum != null)
                    {
                        // Broadband functions are matched by a pattern built from the parameter
                        // name. Their local name must match the pattern and have exactly the
                        // pattern string's length; each match is added to the spectrum's
                        // BBParameters.
                        var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(parameter.Name);
                        var broadbands = marker.RangeFunctions.Where(s => !s.Name.Contains("CPB") &&
                              Regex.IsMatch(s.Description.LocalName, sequenceType) &&
                              s.Description.LocalName.Length == sequenceType.Length).ToList();
                        foreach (var broadband in broadbands)
                            spectrum.BBParameters.Add(new BroadbandValue() { ParameterName = broadband.Description.LocalName, Weighting = broadband.Description.Weighting, Value = broadband.Result() });
                    }
                }
            }
            else
                spectrum = meas?.SpectrumBufferTotal.FirstOrDefault(sb => sb.Key.LocalName.Contains(parameter.Name) && sb.Key.AxisConfiguration.NoOfFractions == parameter.Bandwidth).Value;

            // Every result passes through the project's conversion for the partition's frequency
            // range.
            return _projectService?.CurrentProject?.GetDisplaySpectrum(spectrum, meas.Partition.FrequencyRange);
        }

        /// <summary>
        /// Rebuilds each project measurement's ReUsedInPartitionIDs from the project setup's reuse
        /// options and the measurement's function. Measurements whose own partition can't be found
        /// get an empty list.
        /// </summary>
        protected override void UpdateReUsedInPartitionIDs()
        {
            if (_projectService.CurrentProject == null || _projectService.CurrentProject.Measurements.Count == 0)
                return;

            foreach (var measurementItem in _projectService.CurrentProject.Measurements)
            {
                // Lists are cleared first, so a measurement whose function or setup allows no
                // reuse ends up with none.
                measurementItem.ReUsedInPartitionIDs.Clear();

                // The own partition is the one with the same test type and source and receiver
                // rooms; a missing room counts as ID -1 on both sides.
                var currentPartitionId = _projectService.CurrentProject.Partitions.FirstOrDefault(p =>
                        p.TestType == measurementItem.TestType && (p.SourceRoom?.RoomID ?? -1) == (measurementItem.SourceRoom?.RoomID ?? -1)
                                                               && (p.ReceiverRoom?.RoomID ?? -1) ==
                                                               (measurementItem.ReceiverRoom?.RoomID ?? -1))?.PartitionID;
                if (currentPartitionId == null)
                    continue;

                // The compatible partitions narrow the candidates in each case below. Where the
                // list is null, the "!= false" test passes for every partition.
                var compatiblePartitions = _projectService.CurrentProject.GetCompatiblePartitions(
                    _projectService.CurrentProject.Partitions.FirstOrDefault(c =>
                        c.PartitionID == currentPartitionId));
                var partitionIds = new List<int>();
                switch (measurementItem.Function)
                {
                    case BACalculation.SuppFunc.L1:
                        // L1 reuse needs a populated test, ReUseL1 set to All or L1, and L1 and L2
                        // measured simultaneously.
                        if (measurementItem.TestType == BACalculation.SuppTask.BPopulated && (_projectService.CurrentProject.AppSetup.ReUseL1 == Core.Models.PostProcessing.Enumerations.ReUseMode.All ||
                                                                                              _projectService.CurrentProject.AppSetup.ReUseL1 == Core.Models.PostProcessing.Enumerations.ReUseMode.L1) &&
                            (_projectService.CurrentProject.AppSetup.MeasureL1L2 ==
                             Core.Models.PostProcessing.Enumerations.MeasureL1L2.Simultaneously))
                        {
                            // Takes the own partition, or partitions with the same source room
                            // whose receiver room matches, is reused from this receiver, or
                            // matches a compatible partition.
                            partitionIds = _projectService.CurrentProject.Partitions.Where(
                                    x => x.PartitionID == currentPartitionId ||
                                         (x.SourceRoom?.RoomID ?? -1) == (measurementItem.SourceRoom?.RoomID ?? -1) &&
                                         (((x.ReceiverRoom?.RoomID ?? -1) == (measurementItem.ReceiverRoom?.RoomID ?? -1) ||
                                           x.ReceiverRoom?.ReuseFrom != -1 &&
                                           x.ReceiverRoom?.ReuseFrom == measurementItem?.ReceiverRoom?.RoomID) ||
                                          compatiblePartitions?.Any(c =>
                                              c.ReceiverRoom?.RoomID == x.ReceiverRoom?.RoomID &&
                                              (c.SourceRoom?.RoomID ?? -1) == (x.SourceRoom?.RoomID ?? -1)) != false))
                                .Select(x => x.PartitionID)
                                .ToList();
                        }
                        break;
                    case BACalculation.SuppFunc.R:
                        // The L1 mode alone enables R reuse; the All mode does so only for
                        // populated tests.
                        if ((measurementItem.TestType == BACalculation.SuppTask.BPopulated && _projectService.CurrentProject.AppSetup.ReUseL1 == Core.Models.PostProcessing.Enumerations.ReUseMode.All)
                            || _projectService.CurrentProject.AppSetup.ReUseL1 == Core.Models.PostProcessing.Enumerations.ReUseMode.L1)
                        {
                            // Because && binds tighter than ||, a partition qualifies if it is the
                            // own one, if it shares the receiver room with a matching or reused
                            // source room, or if its rooms match any compatible partition.
                            partitionIds = _projectService.CurrentProject.Partitions.Where(
                                    x =>
                                        x.PartitionID == currentPartitionId ||
                                        x.ReceiverRoom?.RoomID == measurementItem.ReceiverRoom?.RoomID &&
                                        ((x.SourceRoom?.RoomID ?? -1) == (measurementItem.SourceRoom?.RoomID ?? -1) ||
                                         x.SourceRoom?.ReuseFrom != -1 &&
                                         x.SourceRoom?.ReuseFrom == measurementItem?.SourceRoom?.RoomID) ||compatiblePartitions?
                                            .Any(c =>
                                                c.ReceiverRoom?.RoomID == x.ReceiverRoom?.RoomID &&
                                                (c.SourceRoom?.RoomID ?? -1) == (x.SourceRoom?.RoomID ?? -1)) != false)
                                .Select(x => x.PartitionID)
                                .ToList();
                        }
                        break;
                    case BACalculation.SuppFunc.Lw:
                    case BACalculation.SuppFunc.Ltr:
                        // Lw and Ltr reuse is controlled by ReUseB2.
                        if (_projectService.CurrentProject.AppSetup.ReUseB2 == Core.Models.PostProcessing.Enumerations.ReUseMode.All ||
                            _projectService.CurrentProject.AppSetup.ReUseB2 == Core.Models.PostProcessing.Enumerations.ReUseMode.L1)
                        {
                            // The own partition is excluded; others need the same or reused
                            // receiver room and rooms that match a compatible partition.
                            partitionIds = _projectService.CurrentProject.Partitions.Where(x =>
                                        x.PartitionID != currentPartitionId &&
                                        (x.ReceiverRoom?.RoomID == measurementItem.ReceiverRoom?.RoomID ||
                                         x.ReceiverRoom?.ReuseFrom != -1 &&
                                         x.ReceiverRoom?.ReuseFrom == measurementItem?.ReceiverRoom?.RoomID) &&
                                        compatiblePartitions?.Any(c =>
                                            c.ReceiverRoom?.RoomID == x.ReceiverRoom?.RoomID &&
                                            (c.SourceRoom?.RoomID ?? -1) == (x.SourceRoom?.RoomID ?? -1)) != false)
                                .Select(x => x.PartitionID)
                                .ToList();
                        }
                        break;
                    case BACalculation.SuppFunc.Ltt:
                    case BACalculation.SuppFunc.tauT:
                        // Ltt and tauT use the same rule as Lw and Ltr, controlled by ReUseT2
                        // instead.
                        if (_projectService.CurrentProject.AppSetup.ReUseT2 == Core.Models.PostProcessing.Enumerations.ReUseMode.All ||
                            _projectService.CurrentProject.AppSetup.ReUseT2 == Core.Models.PostProcessing.Enumerations.ReUseMode.L1)
                        {
                            partitionIds = _projectService.CurrentProject.Partitions.Where(
                                    x =>
                                        x.PartitionID != currentPartitionId &&
                                        (x.ReceiverRoom?.RoomID == measurementItem.ReceiverRoom?.RoomID ||
                                         x.ReceiverRoom?.ReuseFrom != -1 &&
                                         x.ReceiverRoom?.ReuseFrom == measurementItem?.ReceiverRoom?.RoomID) &&
                                        compatiblePartitions?.Any(c =>
                                            c.ReceiverRoom?.RoomID == x.ReceiverRoom?.RoomID &&
                                            (c.SourceRoom?.RoomID ?? -1) == (x.SourceRoom?.RoomID ?? -1)) != false)
                                .Select(x => x.PartitionID)
                                .ToList();
                        }
                        break;
                    default: //the rest have no reuse option
                        break;
                }
                // Partition IDs are appended only when the selected rule found any.
                if (partitionIds.Any())
                    measurementItem.ReUsedInPartitionIDs.AddRange(partitionIds);
            }
            // The base update runs after every measurement's list has been rebuilt.
            base.UpdateReUsedInPartitionIDs();
        }
    }
}
