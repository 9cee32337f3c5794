/*
 * Rebuilds the measurement table behind SelectedMeasurementData whenever the selected measurements
 * change, then lets users expand and collapse grouped marker rows in it.
 * ProjectServiceSelectedMeasurementsChanged drops the old DataTable and builds a new one in one of
 * two layouts. In residual-calculation mode it builds five fixed rows of summed values. Otherwise
 * it builds one row per measurement, or in enviro mode one row per summed marker with optional
 * child rows. _isUpdating, _expandedGroups, _rowObjects and the ColumnChanged subscription are
 * shared with the toggle handlers further down, which insert or delete child rows in place without
 * a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.ViewModels;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Throughout the rebuild the ColumnChanged handler stays detached from the table. It is
        /// attached again only in the finally block, so filling the Toggle column cannot trigger
        /// AddRowsAfter.
        /// </summary>
        private void ProjectServiceSelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // The guard ignores notifications raised while a rebuild is already running. The flag
            // is set below and cleared in the finally block.
            if (_isUpdating)
                return;
            // In residual mode the table is only rebuilt when the selected measurement folder
            // names match the calculation's MeasurementGuids in both directions. For example,
            // guids {A, B} with only folder A selected fails the first test, because B has no
            // match, so the handler returns and keeps the old table.
            if (IsCalculationResidual && (_projectService.CurrentProject.SelectedCalculation.MeasurementGuids.Any(m => !_projectService.SelectedMeasurements.Any(s => Path.GetFileName(s.MeasurementFolder) == m)) ||
                                          _projectService.SelectedMeasurements.Any(m => !_projectService.CurrentProject.SelectedCalculation.MeasurementGuids.Any(s => s == Path.GetFileName(m.MeasurementFolder)))))
                return;

            _isUpdating = true;

            try
            {
                // When the main table toggle is off, this only records that an update was
                // postponed. The rebuild below still runs.
                if (!_mainTableToggleButton)
                    _postPonedUpdate = true;

                // Existing cursor rows are removed first. AddCursorRows appends fresh ones at the
                // end of the normal layout.
                RemoveCursorRows();

                // The handler is unsubscribed from the old table so that it does not stay attached
                // to an instance that is being discarded.
                if (_dataTable != null)
                    _dataTable.ColumnChanged -= _dataTable_ColumnChanged;

                // A fresh table replaces the old one, so columns from a previous selection never
                // survive.
                _dataTable = new DataTable();
                _dataTable.Columns.Clear();
                _dataTable.Rows.Clear();
                // _rowObjects maps table rows to the objects they came from. AddRowsAfter and
                // RemoveRowsAfter look up the group's marker through it, so it must be rebuilt
                // together with the table.
                _rowObjects.Clear();

                // Measurements that failed to load are dropped, and the rest are ordered by start
                // time. AddRowsAfter and RemoveRowsAfter repeat this exact query, so child rows
                // come out in the same order as in a full rebuild.
                var measurements = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).ToList().OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
                // With nothing left to show, the FFT data is cleared and the method returns early.
                // The finally block still runs, so the new empty table is published and the
                // handler is attached to it.
                if (measurements.Count == 0)
                {
                    _audioFiles = new List<FFTAudioFile>();
                    FFTMeasurementSelection.Clear();
                    UpdateEngineeringUnit(sender is ProjectService);
                    RaisePropertyChanged(nameof(ShowFFTMeasurements));
                    RaisePropertyChanged(nameof(SelectedMeasurementData));
                    _isUpdating = false;
                    return;
                }

                // _isVibration is set before UpdateEngineeringUnit is called, because it becomes
                // true as soon as any one measurement is a vibration measurement.
                _isVibration = measurements.Any(m => m.IsVibration);
                UpdateEngineeringUnit(sender is ProjectService);

                int rowNumber = 0;
                // The loop walks a copy because items are removed from HiddenTableItems while it
                // iterates. The setup and metadata entries are kept with their submenus emptied,
                // and every other entry is removed. The AddColumn calls below then refill the
                // submenus.
                foreach (var item in HiddenTableItems.ToList())
                {
                    if (item.Id == SetupContextItemId)
                        HiddenTableItems.FirstOrDefault(p => p.Id == item.Id)?.MenuItems?.Clear();
                    else if (item.Id == MetadataContextItemId)
                        HiddenTableItems.FirstOrDefault(p => p.Id == item.Id)?.MenuItems?.Clear();
                    else
                        HiddenTableItems.Remove(item);
                }
                // AnySpectra is true when any measurement has logged or total spectra. Fast CPB
                // data also counts, but only while the main profile shows fast data.
                AnySpectra = measurements.Any(c => c.AnyLoggedSpectra || c.AnyTotalSpectra || (MainProfileViewModel.ShowFastData && c.AnyFastCPBData));

                // _columnsData is filled by the AddColumn calls that follow. The row arrays below
                // are sized from its final Count, and cells are placed by its indexes.
                _columnsData = [];

                // Residual mode produces exactly five rows, labelled Ambient, Residual,
                // Difference, Correction and Result. Each column holds one summed parameter or one
                // spectrum band.
                if (IsCalculationResidual)
                {
                    // Type is added as the first column. Column 0 of each residual row later holds
                    // the row's label.
                    AddColumn("Type", ref rowNumber);

                    _selectedMeasurementSpectrumsParameters = GetSpectrumParameters(measurements, true);

                    foreach (var measurement in measurements)
                    {
                        // With fast data shown in enviro mode, columns come from the range
                        // functions of the first Leq marker that are long-term broadband buffers.
                        // When there is no such marker, this measurement adds no broadband
                        // columns.
                        if (_projectService.CurrentProject.ShowFastData && IsEnviro)
                        {
                            var markerFunctions = measurement.Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.Leq)?.RangeFunctions;
                            if (markerFunctions != null)
                            {
                                foreach (var fastCPBBuffer in markerFunctions.Where(r => r.Description.FunctionType == FunctionType.LongTermBroadbandBuffer))
                                    AddColumn(fastCPBBuffer.Description, ParameterUnit.Unknown, ref rowNumber);
                            }
                        }
                        else
                        {
                            // Only long-term broadband buffers of the three listed function types
                            // are kept. Buffers whose name contains "Mov" or "$", and vibration
                            // buffers, are excluded, which matches the vibration and moving-dose
                            // skip further down.
                            var bbBuffers = measurement.BroadbandBufferTotal.Keys.Where(bb => (bb.FunctionType == FunctionType.LongTermBroadbandBuffer || bb.FunctionType == FunctionType.LongTermBroadbandBufferAcoustic || bb.FunctionType == FunctionType.LongTermBroadbandBufferVibration) && !bb.Name.Contains("Mov") && !bb.Name.Contains("$") && !bb.IsVibration).ToList();
                            bbBuffers.Sort(new ParameterConfigurationSorter());

                            foreach (var bbBuffer in bbBuffers)
                            {
                                // If a configured weather unit's name appears in the buffer name,
                                // that unit is used. Otherwise the buffer's own unit applies.
                                var unit = _programSettings?.WeatherUnits?.FirstOrDefault(w => bbBuffer.Name.Contains(w.Name))?.GetParameterUnit() ?? bbBuffer.Unit.Unit;
                                AddColumn(bbBuffer, unit, ref rowNumber);
                            }
                        }

                        // Every spectrum parameter set is offered once per measurement, so each
                        // band can become its own column.
                        foreach (var spectrums in _selectedMeasurementSpectrumsParameters)
                        {
                            AddColumn(spectrums, measurement, ref rowNumber);
                        }
                    }

                    // The markers are summed across all measurements, and the one named by the
                    // selected calculation is picked. If none matches, the rows contain only their
                    // labels.
                    var summaryResults = MarkerCalculation.CalculateMarkerSums(measurements);
                    var sumSummaryMarker = summaryResults.FirstOrDefault(m => m.Name == _projectService.CurrentProject.SelectedCalculation.MarkerName);


                    // The five arrays run parallel to the columns. Index i in each array is the
                    // cell for column i, and cells that are never assigned stay null.
                    object[] ambientData = new object[_columnsData.Count];
                    object[] residualData = new object[_columnsData.Count];
                    object[] differenceData = new object[_columnsData.Count];
                    object[] correctionData = new object[_columnsData.Count];
                    object[] resultData = new object[_columnsData.Count];

                    int index = 0;
                    ambientData[index] = _textProvider.GetText("", "", "Ambient");
                    residualData[index] = _textProvider.GetText("", "", "Residual");
                    differenceData[index] = _textProvider.GetText("", "", "Difference");
                    correctionData[index] = _textProvider.GetText("", "", "Correction");
                    resultData[index++] = _textProvider.GetText("", "", "Result");

                    if (sumSummaryMarker?.RangeFunctions != null)
                    {
                        foreach (var function in sumSummaryMarker.RangeFunctions)
                        {
                            // The column is found by the function name with every "." replaced by
                            // "P", so a function named "A.B" matches the column "APB". Spectrum
                            // functions look up their columns by band instead.
                            var columnData = _columnsData.FirstOrDefault(p => p.Name == function.Name.Replace(".", "P"));
                            // Sound exposure, moving dose and vibration functions get no residual
                            // cells.
                            if ((function is SoundExposureFunction) || (function is MovingDoseAddFunction) || function.IsVibration)
                                continue;
                            if (function is SpectrumDoseAddFunction spectrumDoseAddFunction)
                            {
                                // The spectrum parameter set chosen is the one whose fraction
                                // count matches this function's axis configuration.
                                var spectrums = _selectedMeasurementSpectrumsParameters.FirstOrDefault(c => c.noOfFractions == function.Description.AxisConfiguration.NoOfFractions);
                                var headerName = spectrumDoseAddFunction.Description.LocalName;
                                var summarySpectrum = spectrumDoseAddFunction.ResultCPBSpectrum();
                                // The summary spectrum may start later than the parameter's
                                // frequency list. For example, with a start offset of 2, the
                                // frequency at list position 5 reads Values[3], and positions 0
                                // and 1 give negative indexes, so their cells are left unassigned.
                                int fs = GetSpectrumFrequencyStartIndex(spectrums, null, summarySpectrum);
                                foreach (var frequency in spectrums.frequencies)
                                {
                                    // Band columns are named "{noOfFractions},{LocalName}
                                    // {frequency}". Bands with no matching column are skipped.
                                    int frequencyIndex = _columnsData.FindIndex(x => x.Name.Equals($"{spectrums.noOfFractions},{headerName} {frequency}"));
                                    if (frequencyIndex == -1)
                                        continue;
                                    int freqIndex = spectrums.frequencies.IndexOf(frequency) - fs;
                                    float summaryValue = float.NaN;
                                    if (freqIndex >= 0)
                                    {
                                        summaryValue = summarySpectrum.Values[freqIndex];

                                        ValueDouble VD_Ambient = new((double)summaryValue);
                                        ValueDouble VD_Residual = new((double)spectrumDoseAddFunction.ResidualSpectrum[freqIndex]);
                                        // Difference is summary plus correction minus residual,
                                        // and Result is summary plus correction. For example, a
                                        // summary of 60, a correction of -1 and a residual of 50
                                        // give a difference of 9 and a result of 59.
                                        ValueDouble VD_Difference = new((double)(summaryValue + spectrumDoseAddFunction.ResidualCorrectionSpectrum[freqIndex] - spectrumDoseAddFunction.ResidualSpectrum[freqIndex]));
                                        ValueDouble VD_Result = new((double)(summaryValue + spectrumDoseAddFunction.ResidualCorrectionSpectrum[freqIndex]));
                                        ValueDouble VD_Correction = new((double)spectrumDoseAddFunction.ResidualCorrectionSpectrum[freqIndex]);

                                        VD_Ambient.NumberOfDecimals = _numbersOfDecimals;
                                        VD_Residual.NumberOfDecimals = _numbersOfDecimals;
                                        VD_Difference.NumberOfDecimals = _numbersOfDecimals;
                                        VD_Result.NumberOfDecimals = _numbersOfDecimals;
                                        VD_Correction.NumberOfDecimals = _numbersOfDecimals;

                                        // The correction status marks the Ambient, Correction and
                                        // Difference cells. BelowMinLevel gives a warning and its
                                        // tooltip, and Correction gives Ok and its tooltip. Any
                                        // other status leaves the default status and tooltip in
                                        // place.
                                        if (spectrumDoseAddFunction.ResidualCorrectionStatusSpectrum[freqIndex] == ResidualCorrectionStatus.BelowMinLevel)
                                        {
                                            VD_Ambient.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                            VD_Ambient.Status = StatusColor.Warning;
                                            VD_Correction.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                            VD_Correction.Status = StatusColor.Warning;
                                            VD_Difference.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                            VD_Difference.Status = StatusColor.Warning;
                                        }
                                        else if (spectrumDoseAddFunction.ResidualCorrectionStatusSpectrum[freqIndex] == ResidualCorrectionStatus.Correction)
                                        {
                                            VD_Ambient.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                            VD_Ambient.Status = StatusColor.Ok;
                                            VD_Correction.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                            VD_Correction.Status = StatusColor.Ok;
                                            VD_Difference.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                            VD_Difference.Status = StatusColor.Ok;
                                        }

                                        // Every value is written at the same band column index in
                                        // all five arrays, so the rows stay aligned with
                                        // _columnsData.
                                        ambientData[frequencyIndex] = VD_Result;
                                        residualData[frequencyIndex] = VD_Residual;
                                        differenceData[frequencyIndex] = VD_Difference;
                                        correctionData[frequencyIndex] = VD_Correction;
                                        resultData[frequencyIndex] = VD_Ambient;
                                    }
                                }
                            }
                            else if (function is DoseAddFunction doseAddFunction)
                            {
                                // A broadband function gets cells only when a column with its
                                // converted name was created above.
                                if (columnData == null) continue;

                                ValueDouble VD_Ambient = new((double)doseAddFunction.Result());
                                ValueDouble VD_Residual = new((double)doseAddFunction.ResidualValue);
                                ValueDouble VD_Difference = new((double)(doseAddFunction.Result() + doseAddFunction.ResidualCorrection - doseAddFunction.ResidualValue));
                                ValueDouble VD_Result = new((double)(doseAddFunction.Result() + doseAddFunction.ResidualCorrection));
                                ValueDouble VD_Correction = new((double)doseAddFunction.ResidualCorrection);

                                VD_Ambient.NumberOfDecimals = _numbersOfDecimals;
                                VD_Residual.NumberOfDecimals = _numbersOfDecimals;
                                VD_Difference.NumberOfDecimals = _numbersOfDecimals;
                                VD_Result.NumberOfDecimals = _numbersOfDecimals;
                                VD_Correction.NumberOfDecimals = _numbersOfDecimals;

                                // The status handling is the same as for spectrum bands, applied
                                // to the single broadband value.
                                if (doseAddFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.BelowMinLevel)
                                {
                                    VD_Ambient.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                    VD_Ambient.Status = StatusColor.Warning;
                                    VD_Correction.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                    VD_Correction.Status = StatusColor.Warning;
                                    VD_Difference.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort");
                                    VD_Difference.Status = StatusColor.Warning;
                                }
                                else if (doseAddFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.Correction)
                                {
                                    VD_Ambient.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                    VD_Ambient.Status = StatusColor.Ok;
                                    VD_Correction.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                    VD_Correction.Status = StatusColor.Ok;
                                    VD_Difference.Tooltip = _textProvider.GetText("", "", "ResidualCorrectionTooltipShort");
                                    VD_Difference.Status = StatusColor.Ok;
                                }

                                ambientData[columnData.Index] = VD_Result;
                                residualData[columnData.Index] = VD_Residual;
                                differenceData[columnData.Index] = VD_Difference;
                                correctionData[columnData.Index] = VD_Correction;
                                resultData[columnData.Index] = VD_Ambient;
                            }

                        }
                    }

                    // Cells that were never assigned are still null here. Each array goes through
                    // AddEmptyValuesToNull by ref before it becomes a row.
                    AddEmptyValuesToNull(ref ambientData);
                    AddEmptyValuesToNull(ref residualData);
                    AddEmptyValuesToNull(ref differenceData);
                    AddEmptyValuesToNull(ref correctionData);
                    AddEmptyValuesToNull(ref resultData);

                    // Rows are added in label order: Ambient, Residual, Difference, Correction,
                    // Result.
                    _dataTable.Rows.Add(ambientData);
                    _dataTable.Rows.Add(residualData);
                    _dataTable.Rows.Add(differenceData);
                    _dataTable.Rows.Add(correctionData);
                    _dataTable.Rows.Add(resultData);
                }
                else
                {
                    // In the normal layout the flag passed to GetSpectrumParameters is false,
                    // whereas residual mode passes true.
                    _selectedMeasurementSpectrumsParameters = GetSpectrumParameters(measurements, false);

                    // In enviro mode GroupMarker and Toggle become columns 0 and 1, and Type
                    // becomes column 2. RemoveRowsAfter reads ItemArray[0] as a bool and
                    // ItemArray[2] as the type text, so it depends on this order.
                    if (IsEnviro)
                    {
                        AddColumn("GroupMarker", ref rowNumber, true, false, false, false);
                        AddColumn("Toggle", ref rowNumber, true, false, false, false);
                    }
                    AddColumn("Type", ref rowNumber);
                    if (IsEnviro)
                        AddColumn("Color", ref rowNumber);
                    AddColumn("ID", ref rowNumber);
                    AddColumn("Name", ref rowNumber);
                    AddColumn("StartTimeHeader", ref rowNumber);
                    AddColumn("EndTimeHeader", ref rowNumber);
                    AddColumn("ElapsedHeader", ref rowNumber);
                    // AddTableHeaders returns the running rowNumber. Passing it back keeps the
                    // count consistent across measurements.
                    foreach (Measurement measurement in measurements)
                        rowNumber = AddTableHeaders(measurement, rowNumber);

                    // The metadata menu is removed when no measurement added any entries to it.
                    if (HiddenTableItems.FirstOrDefault(c => c.Id == MetadataContextItemId)?.MenuItems.Count == 0)
                        HiddenTableItems.Remove(HiddenTableItems.FirstOrDefault(c => c.Id == MetadataContextItemId));
                    AddColumn("Overload", ref rowNumber, true, false, false, false);
                    AddColumn("Description", ref rowNumber);
                    // Enviro mode shows one row per summed marker. Groups named in _expandedGroups
                    // are immediately followed by each measurement's markers of the same name,
                    // which restores the expansion state after a rebuild.
                    if (IsEnviro)
                    {
                        if (measurements.Count > 0)
                        {
                            var summaryResults = MarkerCalculation.CalculateMarkerSums(measurements);
                            foreach (var sumMarker in summaryResults)
                            {
                                AddTableData(sumMarker, null);
                                if (_expandedGroups.Contains(sumMarker.Name))
                                {
                                    foreach (var measurement in measurements)
                                    {
                                        var markers = measurement.Markers.Where(m => m.Name == sumMarker.Name);
                                        foreach (var marker in markers)
                                        {
                                            AddTableData(marker, measurement);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside enviro mode there is one row per measurement, in start-time
                        // order.
                        foreach (var measurement in measurements)
                            AddTableData(measurement);
                    }

                    // Cursor rows come after all data rows. RemoveRowsAfter stops deleting when it
                    // reaches a row typed Cursor.
                    AddCursorRows(false);
                }
            }
            finally
            {
                // This block runs on every path, including the early return for an empty
                // selection. The table and menu are therefore always republished and the handler
                // is always reattached.
                RaisePropertyChanged(nameof(SelectedMeasurementData));

                // The setup menu is removed when it ended up with no entries.
                if (HiddenTableItems.FirstOrDefault(c => c.Id == SetupContextItemId)?.MenuItems.Count == 0)
                    HiddenTableItems.Remove(HiddenTableItems.FirstOrDefault(c => c.Id == SetupContextItemId));

                // The whole menu tree is replaced by fresh copies so that bindings see new
                // objects. The change notification follows.
                HiddenTableItems = RenewMenuItems(HiddenTableItems, null);
                RaisePropertyChanged(nameof(HiddenTableItems));
                // The handler is reattached only after all rows exist, so toggles made by the user
                // from now on expand or collapse groups.
                if (_dataTable != null)
                    _dataTable.ColumnChanged += _dataTable_ColumnChanged;
                // Cursor-dependent values are refreshed against the new table, and
                // _previousStepStart is reset to DateTime.MinValue.
                PlotServiceCursorTimeChanged(null, null);
                _previousStepStart = DateTime.MinValue;
                VisibleParametersService.UpdateVisibility();
                // The flag is cleared only after the visibility update, and before the toggle
                // buttons are set.
                _isUpdating = false;

                // On a first update the toggle is set to false and then to the stored setting. A
                // stored value of true is then always a change away from false.
                if (_firstMainProfileUpdate)
                {
                    var show = _programSettings.ShowMainProfileView;
                    MainProfileToggleButton = false;
                    MainProfileToggleButton = show;
                }
                if (_firstMainSpectrumUpdate)
                {
                    var show = _programSettings.ShowMainSpectrumView;
                    MainSpectrumToggleButton = false;
                    MainSpectrumToggleButton = show;
                }
                if (_firstMainTableUpdate)
                {
                    var show = _programSettings.ShowMainTableView;
                    MainTableToggleButton = false;
                    MainTableToggleButton = show;
                }
            }
        }

        /// <summary>
        /// Deep-copies a menu tree, recursing through MenuItems with the new copy as parent.
        /// Callers pass a non-null collection; nested null lists are skipped, and an empty
        /// collection returns an empty one. A FrequencyMenuItem stays a FrequencyMenuItem only
        /// under a ParameterMenuItem, where its Parameter points at the new parent. A parameter
        /// item keeps its parameter fields, and anything else becomes a plain
        /// RightClickItemViewModel.
        /// </summary>
        private ObservableCollection<RightClickItemViewModel> RenewMenuItems(ObservableCollection<RightClickItemViewModel> menu, RightClickItemViewModel parent)
        {
            ObservableCollection<RightClickItemViewModel> menuItems = [];

            RightClickItemViewModel item;
            foreach (var old in menu)
            {
                if (old is FrequencyMenuItem frequencyItem && parent is ParameterMenuItem parameter)
                {
                    item = new FrequencyMenuItem
                    {
                        Parameter = parameter,
                        Bandwidth = frequencyItem.Bandwidth,
                        Index = frequencyItem.Index
                    };
                }
                else if (old is ParameterMenuItem parameterItem)
                {
                    item = new ParameterMenuItem()
                    {
                        ParameterName = parameterItem.ParameterName,
                        Period = parameterItem.Period,
                        IsPostParameter = parameterItem.IsPostParameter
                    };
                }
                else
                {
                    item = new RightClickItemViewModel();
                }

                // The shared fields are copied for every kind of item, after the type-specific
                // fields.
                item.Color = old.Color;
                item.Header = old.Header;
                item.Id = old.Id;
                item.IsCheckable = old.IsCheckable;
                item.IsChecked = old.IsChecked;
                item.IsMetadata = old.IsMetadata;
                item.IsSetup = old.IsSetup;
                item.LocalName = old.LocalName;
                item.ShortCut = old.ShortCut;
                item.StaysOpenOnClick = old.StaysOpenOnClick;
                item.Value = old.Value;
                item.Visible = old.Visible;
                item.WeightingType = old.WeightingType;

                // The copy takes over the checked-changed handlers, so subscriptions survive the
                // renewal.
                old.CopyMenuCheckedChangedHandlersTo(item);

                if (old.MenuItems != null)
                    item.MenuItems = RenewMenuItems(old.MenuItems, item);

                menuItems.Add(item);
            }

            return menuItems;
        }

        /// <summary>
        /// Only changes to the Toggle column matter: true expands the group under the row and false
        /// collapses it.
        /// </summary>
        private void _dataTable_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            if (e.Column.ColumnName == "Toggle")
            {
                // AcceptChanges commits the row before rows are inserted or removed around it.
                e.Row.AcceptChanges();
                if ((bool)e.ProposedValue)
                    AddRowsAfter(e.Row);
                else
                    RemoveRowsAfter(e.Row);
            }
        }

        /// <summary>
        /// Inserts each measurement's markers that share the group marker's name directly below the
        /// group row. For example, a group at row 3 with two measurements holding one such marker
        /// each gets children at rows 4 and 5.
        /// </summary>
        private void AddRowsAfter(DataRow group)
        {
            int rowIndex = _dataTable.Rows.IndexOf(group);
            // The handler is detached while rows are inserted so that the new Toggle cells do not
            // re-enter it. It is reattached at the end.
            _dataTable.ColumnChanged -= _dataTable_ColumnChanged;

            var measurements = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).ToList().OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
            if (measurements.Count > 0)
            {
                // The group row's source marker comes from _rowObjects. When the row does not map
                // to a Marker, nothing is inserted.
                var sumMarker = _rowObjects[_dataTable.Rows[rowIndex]] as Marker;
                if (sumMarker != null)
                {
                    int j = 1;
                    foreach (var measurement in measurements)
                    {
                        foreach (var marker in measurement.Markers.Where(m => m.Name == sumMarker.Name))
                            AddTableData(marker, measurement, rowIndex + j++);
                    }
                    // The group name is recorded so that the next full rebuild shows this group
                    // expanded again.
                    if (!_expandedGroups.Contains(sumMarker.Name))
                        _expandedGroups.Add(sumMarker.Name);
                }
            }

            RaisePropertyChanged(nameof(SelectedMeasurementData));

            _dataTable.ColumnChanged += _dataTable_ColumnChanged;
        }

        /// <summary>
        /// Deletes the child rows under a group row and forgets that the group is expanded.
        /// </summary>
        private void RemoveRowsAfter(DataRow group)
        {
            int rowIndex = _dataTable.Rows.IndexOf(group);
            _dataTable.ColumnChanged -= _dataTable_ColumnChanged;

            // Rows below the group are deleted while column 0 is false and column 2 is not the
            // Cursor label. Deletion therefore stops at the next group row, at the cursor rows or
            // at the end of the table. For example, a group at 3 with children at 4 and 5 and the
            // next group at 6 loses rows 4 and 5.
            while (_dataTable.Rows.Count > rowIndex + 1 && ((bool)_dataTable.Rows[rowIndex + 1].ItemArray[0] == false && _dataTable.Rows[rowIndex + 1].ItemArray[2].ToString() != _textProvider.GetText("", "", "Cursor")))
            {
                _dataTable.Rows.RemoveAt(rowIndex + 1);
            }

            var measurements = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).ToList().OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
            if (measurements.Count > 0)
            {
                // The lookup runs after deletion. It is still valid because the group row keeps
                // its index.
                var sumMarker = _rowObjects[_dataTable.Rows[rowIndex]] as Marker;
                if (sumMarker != null)
                {
                    // Removing the name means the next full rebuild shows this group collapsed.
                    if (_expandedGroups.Contains(sumMarker.Name))
                        _expandedGroups.Remove(sumMarker.Name);
                }
            }

            RaisePropertyChanged(nameof(SelectedMeasurementData));

            _dataTable.ColumnChanged += _dataTable_ColumnChanged;
        }
    }
}
