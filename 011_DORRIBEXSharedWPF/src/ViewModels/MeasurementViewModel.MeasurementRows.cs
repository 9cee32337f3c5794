/*
 * Builds the measurement table and its frequency menus for the Measurement view. AddTableData
 * fills one DataTable row per measurement: fixed leading columns, broadband and CIC values,
 * overload state, then spectrum, setup.xml, measurement-chain and (Enviro only) metadata columns.
 * The row is mapped back to its measurement in _rowObjects. GetSpectrumParameters gathers octave
 * and third-octave parameter names and frequency labels for the context menus. The two menu
 * handlers keep CurrentProject.HiddenTableParameters and column visibility in step with the menu
 * check state. The ToEngineeringIfNeeded helpers share one rule: NaN becomes "---", and the
 * engineering form is used only when UseEngineeringUnit is on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Controls;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Converters;
using System.Linq;
using System.Windows;
using System.IO;
using DORRIBEX.Shared.Core.Enums;
using System.Xml;
using System.Xml.XPath;
using DevExpress.Mvvm.Native;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.LanguageResources;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// View model class the Measurement view.
    /// </summary>
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        (string, int, HashSet<string>, List<string>)[] GetSpectrumParameters(List<Measurement> selectedMeasurements, bool onlyLeqs)
        {
            // Two buckets are filled, one for octave spectra (axis delta 1) and one for
            // third-octave spectra (delta 3). Parameter names go into hash sets, so a name found
            // in several measurements appears once.
            var parametersThird = new HashSet<string>();
            var frequencyThird = new List<string>();
            var parametersOcatves = new HashSet<string>();
            var frequencyOctave = new List<string>();
            foreach (var measurement in selectedMeasurements)
            {
                // The spectra come from SpectrumBufferTotal by default. With ShowFastData in
                // Enviro mode they are instead rebuilt from the range functions of the first
                // Result marker. If there is no such marker, the measurement contributes nothing.
                ObservableDictionary<ParameterConfiguration, CPBSpectrum> spectrumTotal = measurement.SpectrumBufferTotal;
                if (_projectService.CurrentProject.ShowFastData && IsEnviro)
                {
                    spectrumTotal = new ObservableDictionary<ParameterConfiguration, CPBSpectrum>();
                    var markerResult = measurement.Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.Result)?.RangeFunctions;
                    if (markerResult != null)
                    {
                        // Because && binds tighter than ||, this filter reads as two cases.
                        // Without onlyLeqs it keeps LeqContinuous and Vibration functions. With
                        // onlyLeqs it keeps only LeqContinuous functions that are not vibration.
                        foreach (var rangeFunction in markerResult.Where(r => !onlyLeqs && (r.Description.FunctionType == PRIROLOR.Platform.Data.Peltavel.FunctionType.LeqContinuous || r.Description.FunctionType == PRIROLOR.Platform.Data.Peltavel.FunctionType.Vibration) || onlyLeqs && r.Description.FunctionType == PRIROLOR.Platform.Data.Peltavel.FunctionType.LeqContinuous && !r.IsVibration))
                            spectrumTotal.Add(rangeFunction.Description, rangeFunction.ResultCPBSpectrum());
                    }
                }
                // Parameters whose names end in "_lower" or "_upper" are skipped. The onlyLeqs
                // restriction is applied again to the keys, so SpectrumBufferTotal is filtered the
                // same way as the marker path.
                foreach (var parameter in spectrumTotal.Keys.Where(k => !k.Name.EndsWith("_lower") && !k.Name.EndsWith("_upper") && (!onlyLeqs || k.FunctionType == PRIROLOR.Platform.Data.Peltavel.FunctionType.LeqContinuous && !k.IsVibration)))
                {
                    var cPBSpectrum = spectrumTotal[parameter];
                    // A null spectrum ends the loop over this measurement's parameters, not just
                    // this one parameter; scanning resumes with the next measurement.
                    if (cPBSpectrum == null)
                        break;
                    if (cPBSpectrum.AxisDescriptor.Delta == 1)
                    {
                        parametersOcatves.Add(parameter.Name);
                        // The label list is rebuilt only when a spectrum has more bands than the
                        // list already holds, so the longest band set wins. If the first spectrum
                        // has 10 bands, one with 8 bands is skipped by continue. A later one with
                        // 12 clears the list and refills it with 12 labels.
                        if (frequencyOctave.Count >= cPBSpectrum.AxisDescriptor.NoOfBands)
                            continue;
                        frequencyOctave.Clear();
                        for (int i = 0; i < cPBSpectrum.AxisDescriptor.NoOfBands; i++)
                        {
                            int value = cPBSpectrum.AxisDescriptor.FirstValue + i;
                            // Each label is the converter's frequency for band index FirstValue +
                            // i at this bandwidth, with "Hz" appended.
                            var frequency = _frequencyIndexConverter.Get(cPBSpectrum.AxisDescriptor.Delta, value);
                            frequencyOctave.Add(frequency + "Hz");
                        }
                    }
                    else if (cPBSpectrum.AxisDescriptor.Delta == 3)
                    {
                        parametersThird.Add(parameter.Name);
                        if (frequencyThird.Count >= cPBSpectrum.AxisDescriptor.NoOfBands)
                            continue;
                        frequencyThird.Clear();
                        for (int i = 0; i < cPBSpectrum.AxisDescriptor.NoOfBands; i++)
                        {
                            int value = cPBSpectrum.AxisDescriptor.FirstValue + i;
                            var frequency = _frequencyIndexConverter.Get(cPBSpectrum.AxisDescriptor.Delta, value);
                            frequencyThird.Add(frequency + "Hz");
                        }
                    }
                    else
                        break;
                }
            }
            // Both entries are always returned, octaves first, each with its localized menu title
            // and bandwidth number, even when a bucket is empty.
            return new (string, int, HashSet<string>, List<string>)[] { (_textProvider.GetText("", "", "FullOctavesContextMenu"), 1, parametersOcatves, frequencyOctave), (_textProvider.GetText("", "", "ThirdOctavesContextMenu"), 3, parametersThird, frequencyThird) };
        }

        void All_MenuCheckedChanged(object sender, EventArgs e)
        {
            // Every other FrequencyMenuItem under the same parameter is inverted rather than set
            // to the sender's state. Items that were mixed stay mixed, just flipped. Each flip can
            // raise that item's own check handler.
            var menuItem = (FrequencyMenuItem)sender;
            foreach (var subMenuItem in menuItem.Parameter.MenuItems.OfType<FrequencyMenuItem>())
            {
                if (subMenuItem == menuItem)
                    continue;
                subMenuItem.IsChecked = !subMenuItem.IsChecked;
            }
        }

        void FrequencyMenuCheckedChanged(object sender, EventArgs eventArgs)
        {
            var menuItem = (FrequencyMenuItem)sender;
            // The HiddenTableParameters key is "bandwidth,header". For example, bandwidth 3 and
            // header "1000Hz" give "3,1000Hz". Unchecking removes the key and checking adds it.
            // The Contains checks keep the list free of duplicates.
            if (!menuItem.IsChecked)
            {
                if (_projectService.CurrentProject.HiddenTableParameters.Contains($"{menuItem.Bandwidth},{menuItem.Header}"))
                {
                    _projectService.CurrentProject.HiddenTableParameters.Remove($"{menuItem.Bandwidth},{menuItem.Header}");
                }
            }
            else if (!_projectService.CurrentProject.HiddenTableParameters.Contains($"{menuItem.Bandwidth},{menuItem.Header}"))
            {
                _projectService.CurrentProject.HiddenTableParameters.Add($"{menuItem.Bandwidth},{menuItem.Header}");
            }

            // A column matches when its header equals the item's Id and its display index equals
            // the item's Index. In Enviro mode without residual calculation, the column sits one
            // position earlier, hence Index - 1. The column is made visible exactly when the key
            // is present in HiddenTableParameters, and collapsed otherwise.
            var columnExist = MainDataGrid.Columns.FirstOrDefault(c => c.Header.ToString() == menuItem.Id && c.DisplayIndex == (IsEnviro && !IsCalculationResidual ? menuItem.Index - 1 : menuItem.Index));
            if (columnExist is not null)
                columnExist.Visibility = _projectService.CurrentProject.HiddenTableParameters.Any(c => c == $"{menuItem.Bandwidth},{menuItem.Header}") ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Private Methods

        /// <summary>
        /// Loads the XML file from the location specified.
        /// </summary>
        /// <param name="file">The location of the XML file to load.</param>
        /// <returns></returns>
        private XmlDocument loadXMLFile(string file)
        {
            // The reader starts as null so that the finally block can skip Close when
            // XmlReader.Create itself throws.
            XmlReader reader = default;
            try
            {
                reader = XmlReader.Create(file);
                XmlDocument document = new XmlDocument()!;
                document.Load(reader!);

                return document!;
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or malformed XML, returns null instead of
                // throwing. Callers must treat null as "no setup".
                return null!;
            }
            finally
            {
                // The reader is closed on both paths. The loaded XmlDocument holds its own nodes,
                // so it stays usable after Close.
                reader?.Close();
            }
        }

        Tuple<string, string> GetSetupTableHeaderText(System.Xml.Linq.XNode doc, string path, string attribute = "")
        {
            // The path is an XPath evaluated on a LINQ to XML node. A missing element or missing
            // attribute returns (null, null), which callers detect through Item2.
            var element = doc.XPathSelectElement(path);
            if (element == null)
                return new Tuple<string, string>(null, null);
            // The header text defaults to the last path segment, so "A/B/Type" gives "Type".
            var headerText = Path.GetFileName(path);
            var headerValue = element.Value;
            var tablePath = path;
            if (!string.IsNullOrEmpty(attribute))
            {
                headerText = attribute;
                headerValue = element.Attribute(attribute)?.Value;
                if (headerValue == null)
                    return new Tuple<string, string>(null, null);
                tablePath = path + "/" + attribute;
            }
            // Both results are text-provider lookups with "/", "-", " " and "." stripped. For path
            // "A/B", attribute "x" and value "1.5 V", the column key is "ABx" and the value key is
            // "x15V".
            var tableColumnText = _textProvider.GetText("", "", removeIllegalXML(tablePath));
            var tableColumnValue = _textProvider.GetText("", "", headerText + removeIllegalXML(headerValue));
            // A looked-up value containing "!" is replaced by the raw XML value.
            if (tableColumnValue.Contains("!"))
                tableColumnValue = headerValue;
            return new Tuple<string, string>(tableColumnText, tableColumnValue);
        }
        /// <summary>
        /// Gets the setup parameter specified by its path.
        /// </summary>
        /// <param name="doc">The document to find the setup parameter in.</param>
        /// <param name="path">The path of the setup parameter to get.</param>
        /// <returns></returns>
        private Tuple<string, string> GetSetupParameter(XmlDocument doc, string path)
        {
            // Unlike GetSetupTableHeaderText, this uses an XPath query on an XmlDocument. The
            // value is the first child's value, which is the element's text node when there is
            // one.
            System.Xml.XmlNode node = doc.SelectSingleNode(path);
            if (node == null)
                return new Tuple<string, string>(null, null);
            // The fallback display name is the path without its "Setup/" prefix. The localname and
            // localvalue attributes override the name and the value when present.
            string name = path.Replace("Setup/", "");
            string value = node.FirstChild?.Value;
            if (node.Attributes != null)
            {
                name = node.Attributes["localname"] != null ? node.Attributes["localname"].Value : name;
                value = node.Attributes["localvalue"] != null ? node.Attributes["localvalue"].Value : value;
                // Paths ending in "2nd" get " 2" appended to the name. This happens only inside
                // the attributes branch, which is what separates two parameters that share a
                // localname.
                if (path.EndsWith("2nd"))
                    name += " 2";
            }
            // Preset-time paths, matched case-insensitively, hold integer seconds parsed with
            // invariant culture. They are shown as hh:mm:ss, with a days prefix from one day up.
            // For example, 3725 gives "01:02:05" and 90061 gives "01:01:01:01". A value that is
            // not an integer is left as it is.
            if (path.ToLowerInvariant().Contains("presettime") && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedValue))
            {
                var timeSpan = TimeSpan.FromSeconds(parsedValue);
                string days = "";
                if (timeSpan.TotalDays >= 1)
                    days = $"{timeSpan.Days:00}:";
                value = $"{days}{timeSpan.Hours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}";

            }
            return new Tuple<string, string>(name, value);
        }

        /// <summary>
        /// Transforms the string so it can be used as a valif XML path
        /// </summary>
        /// <param name="tagName">Name of the tag.</param>
        /// <returns></returns>
        string removeIllegalXML(string tagName)
        {
            // Every "/", "-", space and "." is removed, which turns paths and values into
            // text-provider keys. For example, "Input/Range" becomes "InputRange".
            return tagName.Replace("/", "").Replace("-", "").Replace(" ", "").Replace(".", "");
        }

        /// <summary>
        /// Adds the table data from the selected measurement.
        /// </summary>
        /// <param name="selectedMeasurement">The selected measurement.</param>
        private void AddTableData(Measurement selectedMeasurement)
        {
            // The row array has one slot per column. The counter i writes the fixed leading
            // columns by position, so _columnsData must begin with those columns in this same
            // order.
            var rowData = new object[_columnsData.Count];
            int i = 0;

            // The ID drops the name's first character and left-pads the rest with zeros to two
            // characters. "M5" becomes "05" and "M12" stays "12".
            string id = selectedMeasurement.Name.Remove(0, 1).PadLeft(2, '0');

            if (IsEnviro)
            {
                // Enviro rows begin with the two flag columns, both false for a new row.
                rowData[i++] = false; // MarkedAsInvalid
                rowData[i++] = false; // MarkedAsCompared
            }
            // Each fixed column is written only when a column whose local name equals the
            // localized header exists. Column presence is matched against the current language's
            // text.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Type"), StringComparison.Ordinal)))
                rowData[i++] = _textProvider.GetText("", "", "Total");
            if (IsEnviro && _columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Color"), StringComparison.Ordinal)))
                rowData[i++] = "#00000000";
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "ID"), StringComparison.Ordinal)))
                rowData[i++] = id;
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "Name"), StringComparison.Ordinal)))
                rowData[i++] = selectedMeasurement == null ? "" : selectedMeasurement.MeasurementName;

            // The date converter supplies the displayed time. With ShowFastData, milliseconds are
            // appended as three digits, so 7 ms gives ",007".
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "StartTimeHeader"), StringComparison.Ordinal)))
                rowData[i++] = _dateTimeConverter.Convert(selectedMeasurement.StartDateTimeOffset.DateTime, typeof(string), null, null)?.ToString() + (_projectService.CurrentProject.ShowFastData ? "," + selectedMeasurement.StartDateTimeOffset.DateTime.Millisecond.ToString("D3") : "");

            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "EndTimeHeader"), StringComparison.Ordinal)))
                rowData[i++] = _dateTimeConverter.Convert(selectedMeasurement.EndDateTimeOffset.DateTime, typeof(string), null, null)?.ToString() + (_projectService.CurrentProject.ShowFastData ? "," + selectedMeasurement.EndDateTimeOffset.DateTime.Millisecond.ToString("D3") : "");

            var time = TimeSpan.FromSeconds(selectedMeasurement.ElapsedTime);
            // Elapsed seconds are shown as hh:mm:ss, prefixed with "d." when days are non-zero.
            // With ShowFastData, milliseconds follow a comma. For example, 90061.5 s gives
            // "1.01:01:01,500". i is not advanced because this is the last fixed column.
            if (_columnsData.Any(x => x.LocalName.Equals(_textProvider.GetText("", "", "ElapsedHeader"), StringComparison.Ordinal)))
                rowData[i] = (time.Days != 0 ? time.Days.ToString() + "." : string.Empty) + (_projectService.CurrentProject.ShowFastData ? $"{time:hh\\:mm\\:ss\\,fff}" : $"{time:hh\\:mm\\:ss}");

            foreach (var columnData in _columnsData)
            {
                // CICStatus is blank for a measurement that is not a loaded CIC measurement.
                // Otherwise each CIC column takes the broadband value of the same name through the
                // CIC converter. A missing entry (the default pair has a null key) or a NaN value
                // shows "---".
                if (columnData.Name == "CICStatus" || columnData.Name == "CIC125Hz" || columnData.Name == "CIC1000Hz" || columnData.Name == "CIC4000Hz")
                {
                    if (columnData.Name == "CICStatus" && !selectedMeasurement.IsloadedCICMeasurement)
                        rowData[columnData.Index] = new ValueDouble("");
                    else
                    {
                        var value = selectedMeasurement.BroadbandBufferTotal.FirstOrDefault(b => b.Key.Name == columnData.Name);
                        rowData[columnData.Index] = new ValueDouble(float.IsNaN(value.Value) || value.Key is null ? "---" : (string)_cICStatusConverter.Convert(value.Value, null, null, null)!);
                    }
                }
                else
                {
                    // Outside Enviro mode, the column named after the peak vibration time shows
                    // that timestamp whenever it is set, that is, not DateTime.MinValue.
                    if (!IsEnviro && selectedMeasurement.TPeakVibration.DateTime != DateTime.MinValue && columnData.LocalName == selectedMeasurement.TPeakVibrationName)
                    {
                        rowData[columnData.Index] = new ValueDouble((string)_dateTimeConverter.Convert(selectedMeasurement.TPeakVibration.DateTime, typeof(string), null, null)!);
                    }
                    else
                    {
                        // Broadband parameters whose names start with "LN" are matched by
                        // local-name prefix, and all others by exact name. A later match
                        // overwrites an earlier one in the same slot. Loaded CIC measurements show
                        // "---" instead of values.
                        foreach (var sb_parameter in selectedMeasurement.BroadbandBufferTotal)
                        {
                            if (!sb_parameter.Key.Name.StartsWith("LN") && sb_parameter.Key.Name != columnData.Name)
                                continue;    // Different a measurement can hold the same data within its broadband buffer, and in that case different column names must be used.
                            else if (sb_parameter.Key.Name.StartsWith("LN") && !columnData.LocalName.StartsWith(sb_parameter.Key.LocalName))
                                continue;
                            else if (selectedMeasurement.IsloadedCICMeasurement)
                                rowData[columnData.Index] = new ValueDouble("---");
                            else
                            {
                                // Crest factors are written as plain fixed-point numbers with
                                // _numbersOfDecimals decimals. Every other value may switch to
                                // engineering units for vibration measurements.
                                rowData[columnData.Index] = new ValueDouble(sb_parameter.Key.Name.Contains("Crestfactor") ? sb_parameter.Value.ToString($"f{_numbersOfDecimals}") : ToEngineeringIfNeeded(sb_parameter.Value, selectedMeasurement, _numbersOfDecimals));
                            }
                        }
                    }
                }
            }
            // The Overload column is found by localized prefix. It shows the localized "Yes" only
            // when DataValidity is 2, and "---" for any other value.
            int index = _columnsData.IndexOf(x => x.LocalName.StartsWith(_textProvider.GetText("", "", "Overload")));
            if (index >= 0)
                rowData[index] = new ValueDouble(selectedMeasurement.DataValidity == 2 ? _textProvider.GetText("", "", "Yes") : "---");

            // The later column groups are filled in this order. AddEmptyValuesToNull runs on the
            // finished array just before it becomes a table row.
            AddSpectrumTotalToRow(ref rowData, selectedMeasurement);

            AddSetupToRow(ref rowData, selectedMeasurement);

            if (IsEnviro)
                AddMetaDataToRow(ref rowData, selectedMeasurement);

            AddEmptyValuesToNull(ref rowData);

            var dataRow = _dataTable.Rows.Add(rowData);
            // _rowObjects links the new DataRow back to its measurement.
            _rowObjects.Add(dataRow, selectedMeasurement);
        }


        private string ToEngineeringIfNeeded(float value, Measurement measurement, int noOfDecimals)
        {
            // NaN becomes "---". Engineering units apply only to vibration measurements when
            // UseEngineeringUnit is on. Otherwise the value is fixed-point, so 3.14159 with 2
            // decimals gives "3.14".
            if (float.IsNaN(value))
                return "---";
            return (UseEngineeringUnit && measurement is not null && measurement.IsVibration) ? GeneralHelper.ToEngineeringUnit(value).ConvertToString($"f{noOfDecimals}") : value.ToString($"f{noOfDecimals}");
        }

        private string ToEngineeringIfNeeded(float value, CPBSpectrum spectrum)
        {
            // This follows the same rule as the measurement overload, but takes the vibration flag
            // from the spectrum and always uses _numbersOfDecimals.
            if (float.IsNaN(value))
                return "---";
            return (UseEngineeringUnit && spectrum is not null && spectrum.IsVibration) ? GeneralHelper.ToEngineeringUnit(value).ConvertToString($"f{_numbersOfDecimals}") : value.ToString($"f{_numbersOfDecimals}");
        }

        private float ToEngineeringIfNeededValue(float value)
        {
            // This returns a number rather than text. NaN passes through, and only
            // UseEngineeringUnit decides, with no vibration check.
            if (float.IsNaN(value))
                return value;
            return UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(value) : value;
        }

        private float ToEngineeringIfNeededValue(float value, RangeFunction rangeFunction)
        {
            // The engineering conversion is limited to vibration range functions that are not
            // crest functions.
            if (float.IsNaN(value))
                return value;
            return (UseEngineeringUnit && rangeFunction is not null && rangeFunction.IsVibration && rangeFunction is not CrestFunction) ? GeneralHelper.ToEngineeringUnit(value) : value;
        }

        private string ToEngineeringIfNeeded(float value, RangeFunction rangeFunction, ParameterUnit unit)
        {
            // NaN or a null range function gives "---". Vibration functions that are neither crest
            // nor difference get engineering units. Vibration difference functions are formatted
            // unconverted. All other cases go through WeatherUnitConverter, using the function
            // name and both units, before formatting.
            if (float.IsNaN(value) || rangeFunction is null)
                return "---";
            return (UseEngineeringUnit && rangeFunction.IsVibration && rangeFunction is not CrestFunction && rangeFunction is not DifferenceFunction) ? ToEngineeringIfNeededValue(value).ConvertToString($"f{_numbersOfDecimals}") : (rangeFunction is DifferenceFunction && UseEngineeringUnit && rangeFunction.IsVibration) ? value.ConvertToString($"f{_numbersOfDecimals}") : WeatherUnitConverter.GetWeatherValue(value, rangeFunction.Name, rangeFunction.Description.Unit, unit).ToString($"f{_numbersOfDecimals}");
        }

        private void AddMetaDataToRow(ref object[] rowData, Measurement selectedMeasurement)
        {
            // Each metadata entry goes into the metadata column whose local name equals its key.
            // Keys without such a column are ignored.
            if (selectedMeasurement == null)
                return;

            foreach (var metadata in selectedMeasurement.Metadata)
            {
                int i = -1;
                if ((i = _columnsData.IndexOf(x => x.LocalName.Equals(metadata.Key) && x.IsMetadata)) >= 0)
                {
                    rowData[i] = metadata.Value;
                }
            }
        }
        private void AddSetupToRow(ref object[] rowData, Measurement measurement)
        {
            if (measurement is null || measurement.MeasurementFolder is null)
                return;
            // setup.xml is looked up under the measurement's MeasurementFiles folder. Loaded
            // documents are cached by full path and reused for later rows.
            var setupPath = Path.Combine(measurement.MeasurementFolder, "MeasurementFiles\\setup.xml");
            XmlDocument setup = null;
            if (_setupCache.ContainsKey(setupPath))
            {
                setup = (XmlDocument)_setupCache[setupPath];
            }
            else if (File.Exists(setupPath))
            {
                setup = loadXMLFile(setupPath);
                // A failed load caches null, so that file is not parsed again. A file that does
                // not exist is not cached, so it is checked again on each call.
                _setupCache.Add(setupPath, setup);
            }
            if (setup != null)
            {
                Tuple<string, string> setupValue;
                int i = -1;
                foreach (var path in this.SetupParameters)
                {
                    setupValue = GetSetupParameter(setup, path);
                    // A setup value fills only a setup column whose local name equals the
                    // parameter's display name. Null values are skipped.
                    if (setupValue.Item2 != null && (i = _columnsData.IndexOf(x => x.LocalName.Equals(setupValue.Item1) && x.IsSetup)) >= 0)
                        rowData[i] = setupValue.Item2;
                }
                if (measurement.Measurementchain != null)
                {
                    Tuple<string, string> chainValue;
                    foreach (var search in this.MeasurementChain)
                    {
                        // Each chain search entry supplies an XPath at index 0 and an attribute
                        // name at index 1. The chain is read only when setup.xml loaded, and its
                        // columns are matched by localized text without the IsSetup filter.
                        chainValue = GetSetupTableHeaderText(measurement.Measurementchain, search[0], search[1]);
                        if (chainValue.Item2 != null && (i = _columnsData.IndexOf(x => x.LocalName.Equals(chainValue.Item1))) >= 0)
                            rowData[i] = chainValue.Item2;
                    }
                }
            }
        }
        #endregion Private Methods
    }
}
