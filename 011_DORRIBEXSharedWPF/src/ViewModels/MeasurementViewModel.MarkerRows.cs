/*
 * Builds one row of the marker results table from a marker and, optionally, one measurement, then
 * appends or inserts that row into _dataTable and maps it back to the marker in _rowObjects. It
 * fills an object array with one slot per entry of _columnsData. Columns are found either by their
 * localized header text or by their internal name and Index. The leading fixed columns are filled
 * in sequence, and the computed values are written at their own indexes. A Sum marker without a
 * measurement gets Lden and Ldn averages over the selected measurements. Helper methods then add
 * setup data and Enviro metadata and fill empty slots before the row is stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm;
using DevExpress.Mvvm.Native;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.Settings;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DocumentFormat.OpenXml;
using DORRIBEX.Shared.Core.Enums;
using MvvmCross.ViewModels;
using Svg.DataTypes;
using Unit = System.Reactive.Unit;
// ReSharper disable PossibleNullReferenceException

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Adds the table row for marker. When measurement is given, the row holds that
        /// measurement's ID, name and broadband values; when it is null, the measurement-only parts
        /// are skipped. An insertIndex of -1 appends the row, and any other value inserts it at
        /// that position in _dataTable.Rows.
        /// </summary>
        private void AddTableData(Marker marker, Measurement measurement = null, int insertIndex = -1)
        {
            // A null marker adds no row and registers nothing in _rowObjects.
            if (marker == null)
            {
                return;
            }

            // Each slot lines up with the column at the same position in _columnsData. Slots that
            // no branch below writes stay null until AddEmptyValuesToNull runs.
            var rowList = new object[_columnsData.Count];

            // Cursor for the leading columns, which are written in the fixed order checked below.
            // This only lines up if those columns sit first in _columnsData in that same order;
            // the later writes use each column's own Index instead.
            var i = 0;
            
            // The first character of the measurement name is dropped and the rest is padded to two
            // digits: "M3" becomes "03" and "M12" stays "12". The name must have at least one
            // character, or Remove throws.
            string id = measurement == null ?
                string.Empty
                : measurement.Name.Remove(0, 1).PadLeft(2, '0');
            // In Enviro mode the first two columns hold whether this row has no measurement and
            // whether the marker's group is expanded, looked up by marker name in _expandedGroups.
            if (IsEnviro)
            {
                rowList[i++] = measurement == null;
                rowList[i++] = _expandedGroups.Contains(marker.Name);
            }

            // The Type column shows localized labels for the two sum marker types and the marker's
            // own name for every other type.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal)))
            {
                if (marker.MarkerType == BKMarkerType.SumMinusExclude)
                    rowList[i++] = _textProvider.GetText("","","TotalMinusExclude");
                else if (marker.MarkerType == BKMarkerType.Sum)
                    rowList[i++] = _textProvider.GetText("","","Total");
                else
                    rowList[i++] = marker.Name;
            }
            if (IsEnviro)
            {
                // The color is written as the string form of the marker brush converted to an
                // OxyColor.
                if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","Color"), StringComparison.Ordinal)))
                    rowList[i++] = marker.MarkerBrush.ToOxyColor().ConvertToString();
            }

            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","ID"), StringComparison.Ordinal)))
                rowList[i++] = id;

            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","Name"), StringComparison.Ordinal)))
                rowList[i++] = measurement == null ? string.Empty : measurement.MeasurementName;

            // The converter's text gets a comma and three-digit milliseconds appended when the
            // project shows fast data and a start time is set. For example, "12:00:05" with 7 ms
            // becomes "12:00:05,007". A null converter result leaves only the suffix, because
            // concatenating null gives an empty string.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","StartTimeHeader"), StringComparison.Ordinal)))
                rowList[i++] = _dateTimeConverter.Convert(marker.StartTime, typeof(string), null, null)?.ToString() + (_projectService.CurrentProject.ShowFastData && marker.StartTime != DateTime.MinValue ? $",{marker.StartTime.Millisecond:D3}" : "");

            // The end time uses the same formatting, and its millisecond suffix is gated by the
            // same condition as the start column.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","EndTimeHeader"), StringComparison.Ordinal))) 
                rowList[i++] = _dateTimeConverter.Convert(marker.EndTime, typeof(string), null, null)?.ToString() + (_projectService.CurrentProject.ShowFastData && marker.StartTime != DateTime.MinValue ? $",{marker.EndTime.Millisecond:D3}" : "");

            var elapsedTime = marker.ElapsedTime;


           
            // Whole days are prefixed with a dot and hh shows only the 0 to 23 hour part. For
            // example, 1 day 2:03:04.5 gives "1.02:03:04", or "1.02:03:04,500" with fast data. A
            // zero-day span has no prefix.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("","","ElapsedHeader"),StringComparison.Ordinal))) 
                rowList[i++] = (elapsedTime.Days == 0 ? string.Empty : elapsedTime.Days + ".") + (_projectService.CurrentProject.ShowFastData ? $"{elapsedTime:hh\\:mm\\:ss\\,fff}" : $"{elapsedTime:hh\\:mm\\:ss}");


            // The CIC columns are filled only for measurement rows and are written at each
            // column's own Index.
            if (measurement != null)
            {
                foreach (var parameterCICColumndata in _columnsData.Where(c => (c.Name == "CICStatus") || (c.Name == "CIC125Hz") || (c.Name == "CIC1000Hz") || (c.Name == "CIC4000Hz")))
                {
                    // The CIC status stays blank for measurements that were not loaded as CIC
                    // measurements.
                    if (parameterCICColumndata.Name == "CICStatus" && !measurement.IsloadedCICMeasurement)
                    {
                        rowList[parameterCICColumndata.Index] = new ValueDouble(string.Empty);
                        continue;
                    }

                    // If no buffer entry has this name, FirstOrDefault yields a default pair with
                    // a null Key. That case and a NaN value both display "---".
                    var parameter = measurement.BroadbandBufferTotal.FirstOrDefault(b => b.Key.Name == parameterCICColumndata.Name);
                    rowList[parameterCICColumndata.Index] = new ValueDouble((string)(!float.IsNaN(parameter.Value) && parameter.Key != null ? _cICStatusConverter.Convert(parameter.Value,null, null, null) : "---"));
                }
            }

            // Dose-add-without-correction and median functions are skipped entirely.
            if (marker.RangeFunctions != null)
            {
                foreach (var function in marker.RangeFunctions.Where(r => r.Description.FunctionType != FunctionType.DoseAddSyntNoCorrect && r.Description.FunctionType != FunctionType.Median))
                {
                    // CPB-named functions and spectrum averages are handed to
                    // AddMarkerSpectrumToRow and never reach the column lookup below.
                    if (function.Name.Contains("CPB") || function.Description.FunctionType == FunctionType.SpectrumAverage)
                    {
                        AddMarkerSpectrumToRow(marker, ref rowList, function);
                        continue;
                    }

                    // The column name is the function name with "." replaced by "P", so a function
                    // named "X.5" matches column "XP5".
                    var param = _columnsData.FirstOrDefault(p => p.Name == function.Name.Replace(".", "P"));

                    if (function.Description.FunctionType == FunctionType.Statistics)
                    {
                        // The column lookup made above is replaced for each percentile name,
                        // matched by local-name prefix. The first column whose local name starts
                        // with that name wins.
                        var statFunction = function as StatisticsFunction;

                        var resultBuf = statFunction.ResultLNVector();
                        for (var j = 0; j < statFunction.LNNames.Length; j++)
                        {
                            param = _columnsData.FirstOrDefault(p => p.LocalName.StartsWith(statFunction.LNNames[j]));
                            if (param == null) continue;
                            // Raw values are divided by 100 before display, so 6543 shows as
                            // 65.43. A scaled value equal to -327.68 shows as "---".
                            rowList[param.Index] = new ValueDouble(resultBuf[j] / 100 == -327.68f ? "---" : ToEngineeringIfNeeded(resultBuf[j] / 100, measurement, _numbersOfDecimals));
                        }

                        // The standard deviation uses the same scaling and the same "---" rule as
                        // the percentile values.
                        param = _columnsData.FirstOrDefault(p => p.Name.StartsWith("StdDev"));
                        if (param != null)
                            rowList[param.Index] = new ValueDouble( statFunction.StdDev() / 100 == -327.68f ?  "---" :  ToEngineeringIfNeeded(statFunction.StdDev() / 100, measurement, _numbersOfDecimals));

                        // Indirect virtual sum markers get background sound handling while it is
                        // active. This runs after the percentile loop, so it overwrites the value
                        // already written in the matching column.
                        if (BackgroundSound.BackgroundSoundCalculationActive && BackgroundSound.BackgroundSoundCalculationActive && MarkerCalculation.IsSumMarker(marker) && marker.MarkerType == BKMarkerType.INDIRECT_VIRTUAL_MARKER)
                        {
                            // The comma is swapped for the current culture's decimal separator:
                            // "90,0" under a comma culture and "90.0" under a dot culture.
                            param = _columnsData.FirstOrDefault(p => p.LocalName.StartsWith("L") && p.LocalName.Contains("90,0".Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)));
                            if (param != null)
                            {
                                // The background value is formatted with zero decimals. Its
                                // tooltip shows the sum method and a custom percentile scaled by
                                // 100, and the Warning status flags the cell.
                                var valueDouble = new ValueDouble(float.IsNaN(statFunction.BackgroundSound) ? "---" : ToEngineeringIfNeeded(statFunction.BackgroundSound, measurement, 0));
                                valueDouble.Tooltip =string.Format( _textProvider.GetText("", "", "BackgroundSoundCalculationTooltip") , BackgroundSound.SumMethod, statFunction.CustomPercentile((short)9000) / 100.0f);
                                valueDouble.Status = StatusColor.Warning;
                                rowList[param.Index] = valueDouble;
                            }
                        }
                    }
                    else
                    {
                        // Non-statistics functions are written only when a column with the derived
                        // name exists.
                        if (param == null)
                            continue;

                        var metricDoseAdd = function as DoseAddFunction;
                        // Dose-add results of non-vibration functions on direct virtual sum
                        // markers are stored as numbers with a fixed decimal count, so that the
                        // residual correction status can decorate the cell.
                        if (MarkerCalculation.IsSumMarker(marker) && marker.MarkerType == BKMarkerType.DIRECT_VIRTUAL_MARKER && metricDoseAdd != null && function.IsVibration == false)
                        {
         
                            var valueDouble = new ValueDouble((double)function.Result())
                            {
                                NumberOfDecimals = _numbersOfDecimals
                            };
                            if (metricDoseAdd.ResidualCorrectionStatus == ResidualCorrectionStatus.BelowMinLevel)
                            {
                                valueDouble.Tooltip = _textProvider.GetText("", "" ,"ResidualBelowMinLevelTooltip");
                                valueDouble.Status = StatusColor.Error;
                            }
                            else if (metricDoseAdd.ResidualCorrectionStatus == ResidualCorrectionStatus.Correction)
                            {
                                // The tooltip shows the result plus the residual correction. For
                                // example, 60.0 plus 1.5 with one decimal shows "61.5", and the
                                // cell turns to Warning.
                                valueDouble.Tooltip = string.Format(_textProvider.GetText("", "", "ResidualCorrectionTooltip"),(metricDoseAdd.Result() +  metricDoseAdd.ResidualCorrection).ConvertToString($"f{_numbersOfDecimals}"));
                                valueDouble.Status = StatusColor.Warning;
                            }

                            rowList[param.Index] = valueDouble;
                        }
                        else
                        {
                            // A weather unit whose name occurs in the function name takes
                            // priority. Otherwise the function's own description unit is used.
                            var parameterUnit = _programSettings?.WeatherUnits?.FirstOrDefault(w => function.Name.Contains(w.Name))?.GetParameterUnit() ?? function.Description.Unit.Unit;
                            // Both sides of a difference are passed through
                            // ToEngineeringIfNeededValue before subtracting, so the difference is
                            // taken in display units and then formatted.
                            if (function is DifferenceFunction differenceFunction)
                                rowList[param.Index] = new ValueDouble(ToEngineeringIfNeeded(ToEngineeringIfNeededValue(differenceFunction.PrimaryFunction.Result(), function) - ToEngineeringIfNeededValue(differenceFunction.SecondaryFunction.Result(), function), function, parameterUnit));
                            else
                                rowList[param.Index] = new ValueDouble(ToEngineeringIfNeeded(function.Result(), function, parameterUnit));
                        }
                    }
                }
            }

            // IndexOf returns a negative value when no Description column exists, and the
            // description is skipped in that case.
            var descriptionIndex = _columnsData.IndexOf(e => e.LocalName == _textProvider.GetText("","","Description"));
            if (descriptionIndex >= 0)
                rowList[descriptionIndex] = marker.Description;

            // Moving-maximum values are added only to Sum rows that have a measurement. They are
            // compared to -327.68 without the division by 100 used for statistics.
            if (measurement != null && marker.MarkerType == BKMarkerType.Sum)
            {
                var movingMax = measurement.BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$Moving")                          
                                                                                           && kv.Key.Name.Contains("max")).ToList();
                foreach (var parameter in movingMax)
                {
                    var param = _columnsData.FirstOrDefault(p => p.Name == parameter.Key.Name.Replace(".", "P"));
                    if (param == null)
                        continue;
                    rowList[param.Index] = new ValueDouble(parameter.Value == -327.68f ? "---" : ToEngineeringIfNeeded(parameter.Value, measurement, _numbersOfDecimals));
                }
            }

            if (measurement != null && marker.MarkerType == BKMarkerType.Sum)
            {
                // Name containment picks every "$Lden" entry, including the period parts. For
                // "$Ldn", only the entry ending in "$" is picked.
                var ldenOver = measurement.BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$Lden") || (kv.Key.Name.Contains("$Ldn") 
                                                                                            && kv.Key.Name.EndsWith("$"))).ToList();
                foreach (var parameter in ldenOver)
                {
                    var param = _columnsData.FirstOrDefault(p => p.Name == parameter.Key.Name.Replace(".", "P"));
                    if (param == null)
                        continue;
                    var valueDouble = new ValueDouble(parameter.Value == -327.68f
                        ? "---"
                        : ToEngineeringIfNeeded(parameter.Value, measurement, _numbersOfDecimals));

                    // Without assessment rights the value is still shown, but with an Error status
                    // and a license tooltip.
                    if (!measurement.AllowAssessments)
                    {
                        valueDouble.Tooltip = _textProvider.GetText("", "", "RequiresAdvancedLoggingLicense");
                        valueDouble.Status = StatusColor.Error;
                    }
                    rowList[param.Index] = valueDouble;
                }
            }

            // A Sum row without a measurement gets Lden and Ldn averaged over the selected
            // measurements. Only measurements without an exception, with matching entries and with
            // assessments allowed are used, ordered by start time.
            if (measurement == null && MarkerCalculation.IsSumMarker(marker) && marker.MarkerType == BKMarkerType.Sum)
            {
                var measurements = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null && m.BroadbandBufferTotal.Any(kv => kv.Key.Name.Contains("$Lden")) 
                                                                                                                                 && m.AllowAssessments)
                    .OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
                if (measurements.Any())
                {
                    // The averager is created from the earliest measurement's total key. Each
                    // measurement then adds its day, evening and night values with dose counts,
                    // timed at today plus the setup's start seconds; 25200 seconds, for example,
                    // gives 07:00 today.
                    LdenAverageFunction ldenAverage = null;
                    foreach (var measure in measurements)
                    {
                        var ldenTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("$"));
                        if (ldenAverage == null)
                            ldenAverage = new LdenAverageFunction(ldenTotal.Key,ldenTotal.Key.PostProcessingParameterSetup.PersistedName);

                        var dayTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Day"));
                        ldenAverage.Add(dayTotal.Value, dayTotal.Key.DoseCount, DateTime.Today.AddSeconds(ldenTotal.Key.PostProcessingParameterSetup.LdenDayStart));
                        var eveningTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Evening"));
                        ldenAverage.Add(eveningTotal.Value, eveningTotal.Key.DoseCount, DateTime.Today.AddSeconds(ldenTotal.Key.PostProcessingParameterSetup.LdenEveningStart));
                        var nightTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Lden") && kv.Key.Name.EndsWith("_Night"));
                        ldenAverage.Add(nightTotal.Value, nightTotal.Key.DoseCount, DateTime.Today.AddSeconds(ldenTotal.Key.PostProcessingParameterSetup.LdenNightStart));
                    }
                    
                    // The earliest measurement's "$Lden" entries decide which columns are filled.
                    // "_Day", "_Evening" and "_Night" take the period results, and every other
                    // entry takes the overall result.
                    var postProcessingParameters = measurements.First().BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$Lden")).ToList();
                    foreach (var parameter in postProcessingParameters)
                    {
                        var param = _columnsData.FirstOrDefault(p => p.Name == parameter.Key.Name.Replace(".", "P"));
                        if (param == null)
                            continue;
                        // Every branch below overwrites this initial value.
                        float result = -327.68F;
                        if (parameter.Key.Name.EndsWith("_Day"))
                            result = ldenAverage.DayResult;
                        else if(parameter.Key.Name.EndsWith("_Evening"))
                            result = ldenAverage.EveningResult;
                        else if (parameter.Key.Name.EndsWith("_Night"))
                            result = ldenAverage.NightResult;
                        else
                            result = ldenAverage.Result();

                        // Formatting uses the earliest measurement's settings for all averaged
                        // values.
                        var valueDouble = new ValueDouble(result == -327.68f
                            ? "---"
                            : ToEngineeringIfNeeded(result, measurements.First(), _numbersOfDecimals));

                        rowList[param.Index] = valueDouble;
                    }
                }

                // The Ldn average works the same way but has no evening period, and it fills only
                // the total column.
                measurements = _projectService.SelectedMeasurements.Where(m =>  m.UnexpectedException == null && m.BroadbandBufferTotal.Any(kv => kv.Key.Name.Contains("$Ldn")) 
                                                                                                                 && m.AllowAssessments)
                    .OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
                if (measurements.Any())
                {
                    LdenAverageFunction ldenAverage = null;
                    foreach (var measure in measurements)
                    {
                        var ldnTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("$"));
                        if (ldenAverage == null)
                            ldenAverage = new LdenAverageFunction(ldnTotal.Key,ldnTotal.Key.PostProcessingParameterSetup.PersistedName);

                        var dayTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("_Day"));
                        ldenAverage.Add(dayTotal.Value, dayTotal.Key.DoseCount, DateTime.Today.AddSeconds(ldnTotal.Key.PostProcessingParameterSetup.LdenDayStart));
                        var nightTotal = measure.BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("_Night"));
                        ldenAverage.Add(nightTotal.Value, nightTotal.Key.DoseCount, DateTime.Today.AddSeconds(ldnTotal.Key.PostProcessingParameterSetup.LdenNightStart));
                    }
                    
                    var postProcessingParameter = measurements.FirstOrDefault().BroadbandBufferTotal.FirstOrDefault(kv => kv.Key.Name.Contains("$Ldn") && kv.Key.Name.EndsWith("$"));
                    // A null Key means the earliest measurement has no "$Ldn" total ending in "$",
                    // and no column is written then.
                    if (postProcessingParameter.Key != null)
                    {
                        var param = _columnsData.FirstOrDefault(p => p.Name == postProcessingParameter.Key.Name.Replace(".", "P"));
                        if (param != null)
                        {
                            var ldenAverageResult = ldenAverage.Result();
                            var valueDouble = new ValueDouble(ldenAverageResult == -327.68f
                                ? "---"
                                : ToEngineeringIfNeeded(ldenAverageResult, measurements.First(), _numbersOfDecimals));
                            rowList[param.Index] = valueDouble;
                        }
                    }
                }
            }

            // The overload column shows a localized "Yes" when DataValidity is 2 and "---"
            // otherwise. It appears only on Sum rows with a measurement.
            if (marker.MarkerType == BKMarkerType.Sum && measurement != null)
            {
                var overloadIndex = _columnsData.IndexOf(x => x.LocalName.StartsWith(_textProvider.GetText("","","Overload")));
                if (overloadIndex >= 0)
                    rowList[overloadIndex] = new ValueDouble(measurement.DataValidity == 2 ? _textProvider.GetText("","","Yes") : "---");
            }

            // Setup values, then Enviro metadata, are added after all result columns.
            // AddEmptyValuesToNull runs last of all the writers.
            AddSetupToRow(ref rowList, measurement);
            if (IsEnviro)
                AddMetaDataToRow(ref rowList, measurement);
            AddEmptyValuesToNull(ref rowList);

            // Both paths register the new DataRow against the marker in _rowObjects, so selection
            // in the table can be traced back to the marker.
            if (insertIndex == -1)
            {
                var row = _dataTable.Rows.Add(rowList);
                _rowObjects.Add(row, marker);
            }
            else
            {
                // NewRow plus ItemArray is needed here because Rows.Add only appends. The array
                // length matches the table's column count only while _columnsData mirrors the
                // table's columns.
                var row = _dataTable.NewRow();
                row.ItemArray = rowList;
                _dataTable.Rows.InsertAt(row, insertIndex);
                _rowObjects.Add(row, marker);
            }
        }
    }
}
