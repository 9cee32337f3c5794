/*
 * Builds the cells of the measurement table's cursor rows and its spectrum columns, filling object
 * arrays whose slots follow the order of _columnsData and wrapping shown values in ValueDouble.
 * Spectrum cells are found by the composite column name "fractions,header frequency", and a band's
 * position in a spectrum's values is its index in the submenu frequency list minus the spectrum's
 * start index from GetSpectrumFrequencyStartIndex. AddCursorRows drives the cursor path: it first
 * removes old cursor rows through RemoveCursorRows, which remembers a selected cursor's
 * measurement. It then adds one row per usable cursor data set, filling fixed, CIC, broadband,
 * spectrum, metadata and overload cells before null slots become "---". Finally it can move the
 * selection back onto a cursor row.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using DocumentFormat.OpenXml.Office2010.CustomUI;
using DocumentFormat.OpenXml.Vml;
using MetadataExtractor.Formats.Exif;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Converters;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Works in place on the row array, so every slot no filler wrote shows the same "---"
        /// placeholder. AddCursorRows calls it last, after all fillers, so it only reaches cells
        /// that no column filler set.
        /// </summary>
        private void AddEmptyValuesToNull(ref object[] rowData)
        {
            for (int i = 0; i < rowData.Length; i++)
            {
                if (rowData[i] == null)
                {
                    rowData[i] = new ValueDouble("---");
                }
            }
        }

        /// <summary>
        /// Writes a marker's CPB band values into the row. The submenu tuple is picked by matching
        /// its second item, the fraction count, against the function's axis configuration, so
        /// callers need a submenu with that fraction count.
        /// </summary>
        private void AddMarkerSpectrumToRow(Marker marker, ref object[] rowData, RangeFunction function)
        {
            SpectrumDoseAddFunction spectrumDoseFunction;

            (string, int, HashSet<string>, List<string>) spectrums
                = _selectedMeasurementSpectrumsParameters.FirstOrDefault(c => c.Item2 == function.Description.AxisConfiguration.NoOfFractions);

            // Statistics functions give one spectrum per LN name, each writing its own set of
            // columns; every other function gives one spectrum listed under the function's local
            // name.
            if (function is StatisticsCPBFunction statisticsCPBFunction)
            {
                for (int i = 0; i < statisticsCPBFunction.LNNames.Length; i++)
                {
                    string headerName = statisticsCPBFunction.LNNames[i];

                    CPBSpectrum cpbSpectrum = statisticsCPBFunction.ResultLNSpectrum(i);
                    // Returns -1 when the spectrum's first frequency is not in the submenu list;
                    // no band values are read in that case, and reads stay within the spectrum.
                    int startIndex = GetSpectrumFrequencyStartIndex(spectrums, spectrum: cpbSpectrum);

                    foreach (string frequency in spectrums.Item4)
                    {
                        // For fraction count 3, header "X" and frequency "1000Hz", the column must
                        // be named exactly "3,X 1000Hz".
                        int columnIndex = _columnsData.IndexOf(x => x.Name.Equals($"{spectrums.Item2},{headerName} {frequency}"));
                        if (columnIndex == -1) continue; // headername not found in measurement data = skip
                        // Example: with a submenu list of 20Hz, 25Hz, 31.5Hz and a spectrum
                        // starting at 25Hz, startIndex is 1, so 31.5Hz maps to Values[1] and 20Hz
                        // gives -1. IndexOf returns the first match, so a repeated frequency
                        // always maps to its first position.
                        int capturedIndex = spectrums.Item4.IndexOf(frequency) - startIndex;
                        float value = float.NaN;
                        // An out-of-range band keeps NaN, and its cell shows "---".
                        if (startIndex >= 0 && capturedIndex >= 0 && capturedIndex < cpbSpectrum.Values.Count()) value = cpbSpectrum.Values[capturedIndex];
                        rowData[columnIndex] = new ValueDouble(float.IsNaN(value) || value == -327.68f
                            ? "---"
                            : ToEngineeringIfNeeded(value, cpbSpectrum));
                    }
                }
            }
            else
            {
                // The cell structure is the same as in the statistics branch, but it uses one
                // spectrum and can add residual-correction decoration.
                string headerName = function.Description.LocalName;
                CPBSpectrum cpbSpectrum = function.ResultCPBSpectrum();
                int startIndex = GetSpectrumFrequencyStartIndex(spectrums, spectrum: cpbSpectrum);
                foreach (string frequency in spectrums.Item4)
                {
                    int i = _columnsData.IndexOf(x => x.Name.Equals($"{spectrums.Item2},{headerName} {frequency}"));
                    if (i == -1) continue; // headername not found in measurement data = skip
                    int capturedIndex = spectrums.Item4.IndexOf(frequency) - startIndex;
                    float value = float.NaN;
                    if (startIndex >= 0 && capturedIndex >= 0 && capturedIndex < cpbSpectrum.Values.Count()) value = cpbSpectrum.Values[capturedIndex];

                    // A non-NaN value here implies startIndex and capturedIndex were in range,
                    // because value starts as NaN. Because && short-circuits, spectrumDoseFunction
                    // is assigned only after the sum-marker and sound-type checks pass. The band
                    // is decorated only for a sound sum marker of a non-vibration
                    // SpectrumDoseAddFunction.
                    if (capturedIndex >= 0
                        && !float.IsNaN(value)
                        && value != -32768f
                        && DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.IsSumMarker(marker)
                        && marker.MarkerType == BKMarkerType.Sound
                        && (spectrumDoseFunction = function as SpectrumDoseAddFunction) != null
                        && !function.IsVibration
                        )
                    {
                        // Only this branch sets NumberOfDecimals on the cell.
                        var v = new ValueDouble(ToEngineeringIfNeeded(value, cpbSpectrum))
                        {
                            NumberOfDecimals = _numbersOfDecimals
                        };
                        // The residual status and residual spectra are read at the same
                        // capturedIndex as the values, so they must line up band by band with the
                        // CPB spectrum. A band below the minimum level is marked yellow with a
                        // tooltip.
                        if (spectrumDoseFunction.ResidualCorrectionStatusSpectrum[capturedIndex] == ResidualCorrectionStatus.BelowMinLevel)
                        {
                            v.Tooltip = _textProvider.GetText("", "", "ResidualBelowMinLevelTooltip");
                            v.Status = StatusColor.Yellow;
                        }
                        else if (spectrumDoseFunction.ResidualCorrectionStatusSpectrum[capturedIndex] == ResidualCorrectionStatus.Correction)
                        {
                            // For a corrected band, the tooltip shows the value plus the residual
                            // correction. For example, 40.0 plus 1.5 with one decimal gives
                            // "41.5". The cell is marked gray. Any other status leaves the cell
                            // plain.
                            var residualValue = spectrumDoseFunction.ResidualCorrectionSpectrum[capturedIndex];
                            v.Tooltip = string.Format(_textProvider.GetText("", "", "ResidualCorrectionTooltip"), (value + residualValue).ConvertToString($"f{_numbersOfDecimals}"));
                            v.Status = StatusColor.Gray;
                        }

                        rowData[i] = v;
                    }
                    else
                    {
                        rowData[i] = new ValueDouble(float.IsNaN(value) || value == -327.68f
                            ? "---"
                            : ToEngineeringIfNeeded(value, cpbSpectrum));
                    }
                }
            }
        }

        /// <summary>
        /// Fills the total-spectrum cells for each submenu parameter that SpectrumBufferTotal holds
        /// with a matching fraction count. The header comes from the parameter's LocalName. A
        /// loaded CIC measurement gets "---" in every matched cell, whatever its value.
        /// </summary>
        private void AddSpectrumTotalToRow(ref object[] rowData, Measurement measurement)
        {
            // Without a measurement or measurement folder, the row is left as is.
            if (measurement == null || measurement.MeasurementFolder == null) return;

            foreach (var submenu in _selectedMeasurementSpectrumsParameters)
            {
                foreach (string parameter in submenu.Item3)
                {
                    string headerName = parameter;
                    ParameterConfiguration param = measurement.SpectrumBufferTotal.Keys?.FirstOrDefault(p => p.Name.Equals(parameter));
                    // A parameter listed in a submenu is skipped when it is missing or belongs to
                    // a different fraction count. This stops a parameter shared across submenus
                    // from writing into the wrong column set.
                    if (param == null || param.AxisConfiguration.NoOfFractions != submenu.Item2) continue;
                    headerName = param.LocalName;
                    int startIndex = GetSpectrumFrequencyStartIndex(submenu, param: param);
                    foreach (string frequency in submenu.Item4)
                    {
                        int i = _columnsData.IndexOf(x => x.Name.Equals($"{submenu.Item2},{headerName} {frequency}"));
                        if (i == -1) continue; // headername not found in measurement data = skip
                        int capturedIndex = submenu.Item4.IndexOf(frequency) - startIndex;
                        float value = float.NaN;
                        if (startIndex >= 0 && capturedIndex >= 0 && capturedIndex < measurement.SpectrumBufferTotal[param].Values.Count()) // for defult value: NAN
                            value = measurement.SpectrumBufferTotal[param].Values[capturedIndex];
                        if (measurement.IsloadedCICMeasurement)
                            rowData[i] = new ValueDouble("---");
                        else
                            rowData[i] = new ValueDouble(float.IsNaN(value) ? "---" : ToEngineeringIfNeeded(value, measurement, _numbersOfDecimals));
                    }
                }
            }
        }

        /// <summary>
        /// Removes each cursor row from both _rowObjects and _dataTable, then clears _cursorRows.
        /// If the selected row was a cursor row, its measurement is kept in _oldCursorObject so
        /// AddCursorRows can select that measurement's new cursor row.
        /// </summary>
        private void RemoveCursorRows()
        {
            bool hadCursorSelected = false;
            // _oldCursorObject is reset first, so when no cursor row was selected, AddCursorRows
            // sees null and selects the first cursor row in the view.
            _oldCursorObject = null;

            foreach (DataRow cursorRow in _cursorRows.Values)
            {
                if (SelectedRow?.Row == cursorRow)
                {
                    // _cursorsBeingRedefined stays true while SelectedRow is cleared below and
                    // goes false right after. Code that reads it during that assignment therefore
                    // sees the redefinition in progress.
                    hadCursorSelected = _cursorsBeingRedefined = true;
                    _oldCursorObject = _rowObjects[cursorRow] as Measurement;
                }

                _rowObjects.Remove(cursorRow);
                _dataTable.Rows.Remove(cursorRow);
            }

            // _cursorRows is cleared only after the loop, because the loop enumerates its Values.
            _cursorRows.Clear();

            if (_cursorsBeingRedefined && hadCursorSelected)
            {
                //Reset the selected row
                SelectedRow = null;
                _cursorsBeingRedefined = false;
            }
        }

        /// <summary>
        /// CursorIndex is -1 until the first cursor row is added, and then it holds that row's
        /// position in _dataTable.Rows. forceSelectionToCursor moves the selection onto a cursor
        /// row after the rows are rebuilt.
        /// </summary>
        private void AddCursorRows(bool forceSelectionToCursor)
        {
            RemoveCursorRows();
            CursorIndex = -1;

            // An early return leaves no cursor rows, CursorIndex at -1 and the selection
            // untouched, even when forceSelectionToCursor is set.
            if (IsCalculationResidual) return;
            if (_projectService.SelectedMeasurements == null || _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null).ToList().Count == 0 || _dataTable.Columns.Count == 0)
                return;

            DataRequest dataRequest = _plotService.CursorDataRequest;
            if (dataRequest?.Data == null || dataRequest.Data.Count == 0) return;

            // Only data sets with a non-empty broadband buffer become rows, and only those whose
            // measurement is currently selected.
            foreach (DataRequestData data in dataRequest.Data.Where(d => d.BroadbandBuffer != null && d.BroadbandBuffer.Any()))
            {
                Measurement measurement = data.Measurement;
                if (!_projectService.SelectedMeasurements.Contains(data.Measurement))
                    continue;

                // Slot i is the cell of column i. index fills the leading fixed columns in
                // sequence, so their order here must match their order in _columnsData.
                object[] rowData = new object[_columnsData.Count];
                int index = 0;

                // The cursor's start time and elapsed span are both looked up at the data set's
                // offset in its index file.
                DateTime time = PELTAVELStorageService.GetTimeFromIndex(data.Offset, data.IndexMap.FilePath);
                BKTimeSpan elapsed = PELTAVELStorageService.GetElapsedAtIndex(data.Offset, data.IndexMap.FilePath);

                // Fill environment measurement
                if (IsEnviro)
                {
                    // The environment layout starts with two boolean cells, both set to false.
                    rowData[index++] = false;
                    rowData[index++] = false;
                }

                // Drops the first character of the name and left-pads it with '0' to two
                // characters, so "M5" becomes "05" and "M12" stays "12".
                string measurementName = measurement.Name.Remove(0, 1).PadLeft(2, '0');

                // Each fixed cell is written only when a column with that localized header exists,
                // so index advances only for columns that are present.
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal)))
                    rowData[index++] = _textProvider.GetText("", "", "Cursor");
                if (IsEnviro && _columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Color"), StringComparison.Ordinal)))
                    rowData[index++] = "#00000000";
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "ID"), StringComparison.Ordinal)))
                    rowData[index++] = measurementName;
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Name"), StringComparison.Ordinal)))
                    rowData[index++] = measurement == null ? "" : measurement.MeasurementName;
                // With ShowFastData on, a comma and three-digit milliseconds are appended, for
                // example ",045".
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "StartTimeHeader"), StringComparison.Ordinal)))
                    rowData[index++] = _dateTimeConverter.Convert(time, typeof(string), null, null)?.ToString() + ((_projectService.CurrentProject.ShowFastData) ? ("," + time.Millisecond.ToString("D3")) : "");
                // The end time is the start time plus the elapsed span, formatted the same way.
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "EndTimeHeader"), StringComparison.Ordinal)))
                    rowData[index++] = _dateTimeConverter.Convert((time + elapsed.TimeSpan), typeof(string), null, null)?.ToString() + ((_projectService.CurrentProject.ShowFastData) ? ("," + (time + elapsed.TimeSpan).Millisecond.ToString("D3")) : "");
                // index is not advanced, because Elapsed is the last fixed column. Spans under one
                // second become a seconds string ending in " s"; longer spans stay a TimeSpan.
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "ElapsedHeader"), StringComparison.Ordinal)))
                    rowData[index] = (elapsed.TotalSeconds < 1.0d ? elapsed.TimeSpan.TotalSeconds.ToString() + " s" : elapsed.TimeSpan);

                if (measurement != null)
                {
                    // CIC columns are matched by Name. CICStatus is left empty for measurements
                    // that are not loaded CIC measurements.
                    foreach (ParameterColumnData parameterCICColumndata in _columnsData.Where(c =>
                    c.Name == "CICStatus"
                    || c.Name == "CIC125Hz"
                    || c.Name == "CIC1000Hz"
                    || c.Name == "CIC4000Hz"))
                    {
                        if (parameterCICColumndata.Name == "CICStatus" && !measurement.IsloadedCICMeasurement)
                            rowData[parameterCICColumndata.Index] = new ValueDouble("");
                        else
                        {
                            // A missing key gives a default pair with a null Key, which shows as
                            // "---", as a NaN value does.
                            var value = measurement.BroadbandBufferTotal.FirstOrDefault(b => b.Key.Name == parameterCICColumndata.Name);
                            rowData[parameterCICColumndata.Index] = new ValueDouble((float.IsNaN(value.Value) || value.Key == null) ? "---" : (string)_cICStatusConverter.Convert(value.Value, null, null, null));
                        }
                    }
                }

                // Every broadband parameter is tried against every column. When several parameters
                // match one column, the last one written wins.
                foreach (ParameterColumnData parameterColumnData in _columnsData)
                {
                    // A non-LN name, with "Fast" removed outside environment mode and "." turned
                    // into "P", must equal the column Name; for example, "XFast.Y" becomes "XPY".
                    // An LN parameter matches any column whose LocalName starts with its
                    // LocalName.
                    foreach (KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> bbBuffer in data.BroadbandBuffer)
                    {
                        // Filter wrong parameter for this column
                        // For Sound statistics or add measurements, the LN parameter includes the base parameter
                        if ((!bbBuffer.Key.Name.StartsWith("LN")
                                && !(IsEnviro
                                    ? bbBuffer.Key.Name
                                    : bbBuffer.Key.Name.Replace("Fast", ""))
                                .Replace(".", "P").Equals(parameterColumnData.Name))
                            || (bbBuffer.Key.Name.StartsWith("LN") && !parameterColumnData.LocalName.StartsWith(bbBuffer.Key.LocalName)))
                        {
                            continue;
                        }

                        // A configured weather unit whose name appears in the parameter name takes
                        // priority; otherwise the parameter's own unit is used. Only the first
                        // buffer value is shown.
                        ParameterUnit unit = _programSettings?.WeatherUnits?.FirstOrDefault(w => bbBuffer.Key.Name.Contains(w.Name))?.GetParameterUnit() ?? bbBuffer.Key.Unit.Unit;
                        float value = WeatherUnitConverter.GetWeatherValue(bbBuffer.Value.First(), bbBuffer.Key.Name, bbBuffer.Key.Unit, unit);
                        var newValue = "";
                        // Vibration values use engineering units, except crest factors and
                        // difference parameters. A difference parameter is printed as a plain
                        // fixed-decimal number, and everything else goes through the weather
                        // formatting.
                        if (UseEngineeringUnit && measurement.IsVibration == true && !bbBuffer.Key.Name.Contains("Crestfactor") && !bbBuffer.Key.Name.Contains("$Difference$"))
                        {
                            newValue = GeneralHelper.ToEngineeringUnit(value).ConvertToString($"f{_numbersOfDecimals}");
                        }
                        else if (UseEngineeringUnit && bbBuffer.Key.Name.Contains("$Difference$") && measurement.IsVibration == true)
                        {
                            newValue = value.ConvertToString($"f{_numbersOfDecimals}");
                        }
                        else
                        {
                            newValue = WeatherUnitConverter.WeatherValueToString(value, _numbersOfDecimals, unit);
                        }

                        // A loaded CIC measurement always shows "---" here, whatever was computed.
                        rowData[parameterColumnData.Index] = new ValueDouble(measurement != null && measurement.IsloadedCICMeasurement ? "---" : (newValue));
                    }
                }

                // Spectrum, metadata and overload cells are filled after the broadband cells. The
                // null fill comes last, so it only covers cells that nothing wrote.
                AddCursorSpectrumToRow(ref rowData, data);

                if (IsEnviro)
                    AddMetaDataToRow(ref rowData, measurement);

                int overloadsIndex = _columnsData.IndexOf(x => x.LocalName.StartsWith(_textProvider.GetText("", "", "Overload")));
                // The overload cell shows "Yes" when the cursor time is itself an overload time,
                // or when a single measurement has any overload at all.
                if (overloadsIndex >= 0) rowData[overloadsIndex] = new ValueDouble(data.Overloads.Contains(time) || (data.Measurement.IsSingle && data.Overloads.Any()) ? _textProvider.GetText("", "", "Yes") : "---");

                AddEmptyValuesToNull(ref rowData);

                var row = _dataTable.Rows.Add(rowData);
                if (CursorIndex == -1) CursorIndex = _dataTable.Rows.Count - 1;
                // Both maps are needed: _rowObjects maps a row to its measurement, and _cursorRows
                // maps a measurement to its row. RemoveCursorRows reads both.
                _rowObjects.Add(row, measurement);
                _cursorRows.Add(measurement, row);
            }

            // Both passes follow DefaultView order, which respects sorting and filtering. The
            // first pass selects the remembered measurement's cursor row, or the first cursor row
            // when none was remembered. The second pass falls back to any cursor row. If the view
            // shows no cursor row, the selection is cleared.
            if (forceSelectionToCursor)
            {
                foreach (var obj in _dataTable.DefaultView)
                {
                    if (obj is DataRowView v && _cursorRows.Values.Contains(v.Row) == true)
                    {
                        //set selected row in table only if it is same measurement or a new measurement added
                        if (_rowObjects[v.Row] == _oldCursorObject || _oldCursorObject == null)
                        {
                            SelectedRow = v;
                            return;
                        }
                    }
                }

                foreach (var obj in _dataTable.DefaultView)
                {
                    if (obj is DataRowView v && _cursorRows.Values.Contains(v.Row) == true)
                    {
                        SelectedRow = v;
                        return;
                    }
                }

                SelectedRow = null;
            }
        }

        /// <summary>
        /// Each sub-view-model is built through the MvvmCross IoC container on the first get; the
        /// setter raises a property change.
        /// </summary>
        public SpectrumGroupViewModel SpectrumGroupViewModel { get => _spectrumGroupViewModel ?? (_spectrumGroupViewModel = MvvmCross.Mvx.IoCProvider.IoCConstruct<SpectrumGroupViewModel>()); set => SetProperty(ref _spectrumGroupViewModel, value); }
        public FFTSpectrumViewModel FFTSpectrumViewModel { get => _fFTSpectrumViewModel ?? (_fFTSpectrumViewModel = MvvmCross.Mvx.IoCProvider.IoCConstruct<FFTSpectrumViewModel>()); set => SetProperty(ref _fFTSpectrumViewModel, value); }

        /// <summary>
        /// When this data set has an empty spectrum buffer, the first cursor data set of the same
        /// measurement that has spectrum data is used instead. Only the first spectrum in each
        /// parameter's buffer is read.
        /// </summary>
        private void AddCursorSpectrumToRow(ref object[] rowData, DataRequestData dataSet)
        {
            if (dataSet.Measurement == null || dataSet.SpectrumBuffer == null) return;

            DataRequestData measurementAndTypeMatchingDataSet = dataSet;
            if (!dataSet.SpectrumBuffer.Any())
            {
                DataRequest dataRequest = _plotService.CursorDataRequest;
                if (dataRequest?.Data == null || dataRequest.Data.Count == 0) return;

                measurementAndTypeMatchingDataSet = dataRequest?.Data.FirstOrDefault(c => c.Measurement == dataSet.Measurement && c.SpectrumBuffer != null && c.SpectrumBuffer.Any());
                if (measurementAndTypeMatchingDataSet == null) return;
            }

            // CPB
            foreach (var submenu in _selectedMeasurementSpectrumsParameters)
            {

                foreach (string parameter in submenu.Item3)
                {
                    string headerName = parameter;
                    {
                        // Outside environment mode, "Fast" is removed from the buffer key before
                        // it is compared with the submenu parameter name.
                        ParameterConfiguration param = measurementAndTypeMatchingDataSet.SpectrumBuffer.Keys?.FirstOrDefault(p => (IsEnviro ? p.Name : p.Name.Replace("Fast", "")).Equals(parameter));
                        if (param == null || param.AxisConfiguration.NoOfFractions != submenu.Item2) continue;
                        if (param != null) headerName = param.LocalName;
                        int startIndex = GetSpectrumFrequencyStartIndex(submenu, param: param);
                        foreach (string frequency in submenu.Item4)
                        {
                            int i = _columnsData.IndexOf(x => x.Name.Equals($"{submenu.Item2},{headerName} {frequency}"));
                            if (i == -1) continue; // headername not found in measurement data = skip
                            int capturedIndex = submenu.Item4.IndexOf(frequency) - startIndex;
                            float value = float.NaN;
                            if (capturedIndex >= 0 && capturedIndex < measurementAndTypeMatchingDataSet.SpectrumBuffer[param].First().Values.Count())
                                value = measurementAndTypeMatchingDataSet.SpectrumBuffer[param].First().Values[capturedIndex];
                            if (measurementAndTypeMatchingDataSet.Measurement.IsloadedCICMeasurement) rowData[i] = new ValueDouble("---");
                            else rowData[i] = new ValueDouble(float.IsNaN(value) ? "---" : ToEngineeringIfNeeded(value, measurementAndTypeMatchingDataSet.Measurement, _numbersOfDecimals));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the axis from the spectrum when only a spectrum is given, from the parameter when
        /// only a parameter is given, and otherwise from a new AxisDescriptor. The converter turns
        /// delta and first value into frequency text, and "Hz" is appended. For example, "25" is
        /// searched as "25Hz". The result is that entry's position in the submenu list, or -1.
        /// </summary>
        private int GetSpectrumFrequencyStartIndex((string, int, HashSet<string>, List<string>) submenu, ParameterConfiguration param = null, CPBSpectrum spectrum = null)
        {
            AxisDescriptor axisDescriptor = new AxisDescriptor();
            if (param == null && spectrum != null) axisDescriptor = spectrum.AxisDescriptor;
            else if (param != null && spectrum == null) axisDescriptor = param.AxisConfiguration.AxisDescriptor;
            int firstValue = axisDescriptor.FirstValue;
            string firstFrequencyForSpectrum = _frequencyIndexConverter.Get(axisDescriptor.Delta, firstValue);
            return submenu.Item4.FindIndex(c => c == (firstFrequencyForSpectrum + "Hz"));
        }

        /// <summary>
        /// For spectrum, setup and metadata columns, HiddenTableParameters lists the columns to
        /// show: spectrum columns match by name suffix, and setup and metadata columns by exact
        /// name. For all other columns, the list names the columns to hide. GroupMarker is never
        /// visible, and Toggle is left out of copies.
        /// </summary>
        private bool IsVisible(ParameterColumnData column, bool isCopy = false)
        {
            if (column.Name == "GroupMarker") return false;
            if (isCopy && column.Name == "Toggle") return false;
            if (column.IsSpectrum) // for properties of BK/U spectrums
                return _projectService.CurrentProject.HiddenTableParameters.Any(c => c.EndsWith(column.Name));
            if (column.IsSetup || column.IsMetadata)
                return _projectService.CurrentProject.HiddenTableParameters.Contains(column.Name);

            return !_projectService.CurrentProject.HiddenTableParameters.Contains(column.Name);
        }

        /// <summary>
        /// Each command is created once on first access and only switches SpectrumType.
        /// </summary>
        public ICommand SelectFFTCommand => _selectFFTCommand ?? (_selectFFTCommand = new CommandHandler(() =>
        {
            SpectrumType = SpectrumTypes.FFT;
        }, true));
        public ICommand SelectCPBCommand => _selectCPBCommand ?? (_selectCPBCommand = new CommandHandler(() =>
        {
            SpectrumType = SpectrumTypes.CPB;
        }, true));
        /// <summary>
        /// Puts whatever GetTable returns onto the clipboard.
        /// </summary>
        public ICommand CopyTableCommand => _copyTableCommand ?? (_copyTableCommand = new CommandHandler(() =>
        {
            Clipboard.SetDataObject(GetTable());
        }, true));
    }
}
