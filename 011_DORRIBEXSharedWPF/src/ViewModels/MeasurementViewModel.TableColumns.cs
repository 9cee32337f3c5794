/*
 * Builds the measurement table's columns and, alongside them, the context menu that lets the user
 * hide or show each column. AddTableHeaders is the entry point: it picks broadband, moving,
 * spectrum, setup, measurement-chain and metadata columns depending on fast-data and Enviro mode.
 * Each AddColumn overload adds a ParameterColumnData entry and a DataTable column together, and
 * registers a menu entry through AddHeader or AddSpectrumHeader. The ref currIndex advances once
 * per new column, so indexes stay consecutive across all calls. Menu check changes update the
 * project's HiddenTableParameters and the visibility of the matching column in MainDataGrid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core.Converters;
using DevExpress.Mvvm.Native;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Adds a column by plain name; the name is passed through the text provider unless
        /// localizeName is false. Toggle and GroupMarker become bool columns, isString columns hold
        /// strings, and all others hold ValueDouble. AddHeader itself skips Toggle and GroupMarker,
        /// so they get no menu entry.
        /// </summary>
        private void AddColumn(string name, ref int currIndex, bool localizeName = true, bool isSetup = false, bool isMetadata = false, bool isString = false)
        {
            var localName = localizeName ? _textProvider.GetText("", "", name) : name;
            AddHeader(name, localName, isSetup, isMetadata);
            _columnsData.Add(new ParameterColumnData
            {
                Name = name,
                LocalName = name == "Toggle" ? "" : localName,
                Index = currIndex++,
                IsSetup = isSetup,
                IsMetadata = isMetadata
            });
            _dataTable.Columns.Add(name, (name == "Toggle" || name == "GroupMarker") ? typeof(bool) : isString ? typeof(string) : typeof(ValueDouble));
        }
        /// <summary>
        /// Adds a column for a configured parameter, with a display name of the local name plus a
        /// unit suffix. For example, unit dB gives "LocalName [dB]". No suffix is added for
        /// overload, CICStatus or ParameterUnit.None.
        /// </summary>
        private void AddColumn(ParameterConfiguration key, ParameterUnit unit, ref int currIndex)
        {
            // Dots are replaced with "P" in the internal name, so the DataTable column name
            // contains no '.'.
            var name = key.Name.Replace(".", "P");
            var localName = key.LocalName;
            var nameWithUnit = localName + ((name.Equals("overload") || name.Equals("CICStatus") || unit == ParameterUnit.None) ? string.Empty : " [" + unit.ToUnitString() + "]");
            // In engineering-unit mode, vibration parameters use the shared vibration unit
            // instead, except for crest factor, which gets no unit.
            if (UseEngineeringUnit && key.IsVibration)
                nameWithUnit = localName + (key.Name.Contains("Crestfactor") ? string.Empty : "[" + UnitHelper.UnitVibration + "]");

            // Duplicate rule: names starting with "LN" count as duplicates only when the displayed
            // name with its unit already exists. Every other name is a duplicate when the internal
            // name exists. A duplicate adds nothing.
            if ((name.StartsWith("LN") && _columnsData.Any(c => c.LocalName == nameWithUnit)) ||
                (!name.StartsWith("LN") && _columnsData.Any(c => c.Name == name))) return;

            // A non-LN name that reaches this point is not yet in use, so this loop only renames
            // LN columns whose name is taken under a different unit. For example, if "LN1" exists,
            // the loop tries "LN1 0", then "LN1 1", and so on until a name is free.
            var uniqueId = 0;
            var uniqueName = name;
            while (_columnsData.Any(c => c.Name == uniqueName))
                uniqueName = $"{name} {uniqueId++}";

            // The menu entry uses the unique name as its id and the local name without a unit as
            // its header.
            AddHeader(uniqueName, localName);

            if (name == "Standard deviation")
                name = "StdDev";

            _columnsData.Add(new ParameterColumnData
            {
                Name = uniqueName,
                LocalName = nameWithUnit,
                Index = currIndex++
            });
            _dataTable.Columns.Add(uniqueName, typeof(ValueDouble));
        }

        /// <summary>
        /// A spectrum group with no frequency parameters produces neither columns nor a menu entry.
        /// </summary>
        private void AddColumn((string Name, int Bandwidth, HashSet<string> FrequencyParameters, List<string> Frequencies) parameter, Measurement selectedMeasurement, ref int currIndex)
        {
            var (Name, Bandwidth, FrequencyParameters, Frequencies) = parameter;
            if (FrequencyParameters.Count == 0) return;

            AddSpectrumHeader(parameter, selectedMeasurement, ref currIndex);
        }

        /// <summary>
        /// Builds one submenu per bandwidth group, containing one entry per parameter and one
        /// checkable item per frequency below it. If a top-level item with this header already
        /// exists, it is reused, so a repeated call only appends entries that are missing.
        /// </summary>
        private void AddSpectrumHeader((string Name, int Bandwidth, HashSet<string> FrequencyParameters, List<string> Frequencies) submenu, Measurement selectedMeasurement, ref int currIndex)
        {
            var parameterSubMenu = new RightClickItemViewModel();
            if (HiddenTableItems.Any(c => c.Header == submenu.Name))
                parameterSubMenu = HiddenTableItems.FirstOrDefault(c => c.Header == submenu.Name);
            else
            {
                parameterSubMenu = new RightClickItemViewModel
                {
                    IsCheckable = false,
                    Header = submenu.Name,
                    StaysOpenOnClick = true,
                    Id = submenu.Bandwidth.ToString(),
                };
            }
            foreach (var parameter in submenu.FrequencyParameters)
            {
                var headerName = parameter;
                var broadbandParameters = selectedMeasurement.SpectrumBufferTotal;
                // With fast data in Enviro mode, the spectrum source becomes the wind and rain
                // range functions of the StatisticsWeather marker instead of the measurement's
                // total spectrum buffer.
                if (_projectService.CurrentProject.ShowFastData && IsEnviro)
                {
                    broadbandParameters = new ObservableDictionary<ParameterConfiguration, CPBSpectrum>();
                    var rangeFunctions = selectedMeasurement.Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.StatisticsWeather)?.RangeFunctions;
                    if (rangeFunctions != null)
                        foreach (var rangeFunction in rangeFunctions.Where(r =>
                            r.Description.FunctionType is FunctionType.StatisticsWind or FunctionType.StatisticsRain))
                            broadbandParameters.Add(rangeFunction.Description, rangeFunction.ResultCPBSpectrum());
                }
                // A parameter missing from the chosen source is skipped entirely, so it gets no
                // menu entry and no columns.
                var spectrumParameter = broadbandParameters?.Keys?.FirstOrDefault(p => p.Name.Equals(parameter));
                var unit = "";
                if (spectrumParameter != null)
                {
                    headerName = spectrumParameter.LocalName;
                    unit = spectrumParameter.Unit.Unit.ToUnitString();
                }
                else continue;
                // Stops the same parameter header from being added twice when the submenu is
                // reused.
                if (parameterSubMenu.MenuItems.Any(c => c.Header == headerName)) continue;

                var parameterMenuItem = new ParameterMenuItem
                {
                    Header = headerName,
                    ParameterName = parameter,
                    StaysOpenOnClick = true,
                };
                // Each frequency column is named "bandwidth,header frequency"; for example,
                // bandwidth 3, header L and frequency 1k give "3,L 1k". The same string is the key
                // used in HiddenTableParameters, so IsChecked is true here when that column is
                // listed as hidden.
                foreach (var item in submenu.Frequencies)
                {
                    var frequencyName = $"{parameterMenuItem.Header} {item}";
                    var hiddenItem = _projectService.CurrentProject.HiddenTableParameters.Contains($"{submenu.Bandwidth},{frequencyName}");
                    var frequencyMenuItem = new FrequencyMenuItem
                    {
                        Header = frequencyName,
                        LocalName = item,
                        Index = currIndex,
                        Bandwidth = submenu.Bandwidth,
                        Parameter = parameterMenuItem,
                        IsChecked = hiddenItem,
                        StaysOpenOnClick = true,
                        Id = $"{frequencyName} [{unit}]"
                    };
                    // The DataTable column and its column data are created only once per name,
                    // while the menu item is still rebuilt and added to the new parameter entry.
                    if (!_dataTable.Columns.Contains($"{submenu.Bandwidth},{frequencyName}"))
                    {
                        _columnsData.Add(new ParameterColumnData
                        {
                            Name = $"{submenu.Bandwidth},{frequencyName}",
                            LocalName = frequencyName + $" [{unit}]",
                            Index = currIndex++,
                            IsSpectrum = true,
                        });
                        _dataTable.Columns.Add($"{submenu.Bandwidth},{frequencyName}", typeof(ValueDouble));
                    }

                    // Frequency items report check changes through FrequencyMenuCheckedChanged,
                    // and the trailing "ToggleAll" item reports through All_MenuCheckedChanged.
                    frequencyMenuItem.MenuCheckedChanged += FrequencyMenuCheckedChanged;
                    parameterMenuItem.MenuItems.Add(frequencyMenuItem);
                }
                var allFrequencyMenuItem = new FrequencyMenuItem
                {
                    Header = _textProvider.GetText("", "", "ToggleAll"),
                    Id = $"{parameterMenuItem.Header} All",
                    Parameter = parameterMenuItem,
                    StaysOpenOnClick = true
                };
                allFrequencyMenuItem.MenuCheckedChanged += All_MenuCheckedChanged;
                parameterMenuItem.MenuItems.Add(allFrequencyMenuItem);

                parameterSubMenu.MenuItems.Add(parameterMenuItem);
            }
            // Only a newly built submenu is added; a reused one is already in HiddenTableItems.
            if (!HiddenTableItems.Any(c => c.Header == submenu.Name)) HiddenTableItems.Add(parameterSubMenu);
        }

        /// <summary>
        /// TableContextMenuItemChanged reads this grid's columns to change their visibility, so it
        /// must be assigned before menu items are toggled.
        /// </summary>
        public DataGrid MainDataGrid { get; set; }

        /// <summary>
        /// Syncs a toggled menu item with the project's hidden-parameter list and the grid column's
        /// visibility. The list means opposite things by kind: for setup and metadata items, being
        /// listed means the column is shown; for all other items, being listed means it is hidden.
        /// </summary>
        private void TableContextMenuItemChanged(object sender, bool isSetup, bool isMetadata)
        {
            var item = sender as RightClickItemViewModel;

            if (item != null)
            {
                if (isSetup || isMetadata)
                {
                    if (item.IsChecked && !_projectService.CurrentProject.HiddenTableParameters.Contains(item.Id))
                        _projectService.CurrentProject.HiddenTableParameters.Add(item.Id);
                    else if (!item.IsChecked)
                        _projectService.CurrentProject.HiddenTableParameters.Remove(item.Id);

                    // Setup and metadata columns are matched by exact header and by a
                    // SortMemberPath equal to the item id.
                    var dataGridColomn = MainDataGrid.Columns.FirstOrDefault(c => c.Header.ToString() == item.Header && item.Id == c.SortMemberPath);
                    dataGridColomn.Visibility = _projectService.CurrentProject.HiddenTableParameters.Contains(item.Id) ? Visibility.Visible : Visibility.Collapsed;

                }
                else
                {
                    if (!item.IsChecked && !_projectService.CurrentProject.HiddenTableParameters.Contains(item.Id))
                        _projectService.CurrentProject.HiddenTableParameters.Add(item.Id);
                    else if (item.IsChecked)
                        _projectService.CurrentProject.HiddenTableParameters.Remove(item.Id);

                    // Other columns are matched first by a header starting with the item header
                    // followed by " [", which is the unit-suffixed form. If none matches, the bare
                    // header prefix is used together with the SortMemberPath.
                    var dataGridColomn = MainDataGrid.Columns.Any(c => c.Header.ToString().StartsWith(item.Header + " [")) ? 
                        MainDataGrid.Columns.FirstOrDefault(c => c.Header.ToString().StartsWith(item.Header + " [")) :
                        MainDataGrid.Columns.FirstOrDefault(c => c.Header.ToString().StartsWith(item.Header) && item.Id == c.SortMemberPath);
                    dataGridColomn.Visibility = _projectService.CurrentProject.HiddenTableParameters.Contains(item.Id) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Creates a checkable menu entry for a column. It returns without adding anything when the
        /// id already exists as a top-level item (other than the Setup and Metadata groups) or as a
        /// child of any item, for Type outside metadata, and for GroupMarker and Toggle.
        /// </summary>
        private void AddHeader(string name, string localName, bool isSetup = false, bool isMetadata = false)
        {
            if (HiddenTableItems.Where(c => c.Id != SetupContextItemId && c.Id != MetadataContextItemId).Any(p => p.Id == name) ||
                HiddenTableItems.SelectMany(p => p.MenuItems).Any(p => p.Id == name) ||
                (name == "Type" && !isMetadata) ||
                name == "GroupMarker" || name == "Toggle") return;

            bool hiddenItem = false;
            if (isSetup || isMetadata) hiddenItem = true;
            // IsChecked follows the inverted rule of TableContextMenuItemChanged. A normal item is
            // checked unless its name is listed. A setup or metadata item is checked only if
            // listed; for example, an unlisted setup item gives !(true||false) || (true&&false),
            // which is false.
            var item = new RightClickItemViewModel
            {
                Header = localName,
                Id = name,
                IsChecked = !(hiddenItem || _projectService.CurrentProject.HiddenTableParameters.Contains(name)) || (hiddenItem && _projectService.CurrentProject.HiddenTableParameters.Contains(name)),
                IsCheckable = true,
                StaysOpenOnClick = true,
                IsSetup = isSetup,
                IsMetadata = isMetadata
            };
            // The lambda captures isSetup and isMetadata, so the handler knows which meaning of
            // the hidden list applies.
            item.MenuCheckedChanged += (s, e) =>
            {
                TableContextMenuItemChanged(s, isSetup, isMetadata);
            };
            // The Setup and Metadata group nodes are created on first use, and their items go into
            // the group's submenu.
            if (isSetup)
            {
                if (!HiddenTableItems.Any(p => p.Id == SetupContextItemId))
                    HiddenTableItems.Add(new RightClickItemViewModel
                    {
                        Header = _textProvider.GetText("", "", "Setup"),
                        Id = SetupContextItemId,
                        StaysOpenOnClick = true,
                        IsSetup = true,
                        IsMetadata = false
                    });

                HiddenTableItems?.FirstOrDefault(c => c.Id == SetupContextItemId)?.MenuItems.Add(item);
            }
            else if (isMetadata)
            {
                if (!HiddenTableItems.Any(p => p.Id == MetadataContextItemId))
                    HiddenTableItems.Add(new RightClickItemViewModel
                    {
                        Header = _textProvider.GetText("", "", "Metadata"),
                        Id = MetadataContextItemId,
                        IsCheckable = false,
                        StaysOpenOnClick = true,
                        IsSetup = false,
                        IsMetadata = true,
                    });

                HiddenTableItems?.FirstOrDefault(c => c.Id == MetadataContextItemId)?.MenuItems.Add(item);
            }
            else
            {
                // Normal items are inserted before the Setup group when it exists, so the groups
                // stay after the plain column entries.
                var setupIndex = HiddenTableItems.IndexOf(p => p.Id == SetupContextItemId);
                if (setupIndex >= 0)
                    HiddenTableItems.Insert(setupIndex, item);
                else
                    HiddenTableItems.Add(item);
            }
        }

        /// <summary>
        /// Adds every column for the selected measurement in display order, starting at currIndex,
        /// and returns the next free index.
        /// </summary>
        private int AddTableHeaders(Measurement selectedMeasurement, int currIndex)
        {
            // In fast-data Enviro mode, only the non-wind, non-rain weather range functions (with
            // a Calculated unit) and the spectrum groups are added.
            if (_projectService.CurrentProject.ShowFastData && IsEnviro)
            {
                var listOfRangeFunctions = selectedMeasurement.Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.StatisticsWeather)?.RangeFunctions?.Where(r =>
                    r.Description.FunctionType is not FunctionType.StatisticsWind and not FunctionType.StatisticsRain);
                if (listOfRangeFunctions is not null)
                    foreach (var rangeFunction in listOfRangeFunctions)
                        AddColumn(rangeFunction.Description, ParameterUnit.Calculated, ref currIndex);
                foreach (var item in _selectedMeasurementSpectrumsParameters)
                    AddColumn(item, selectedMeasurement, ref currIndex);
            }
            else
            {
                // In other modes, the peak-vibration time column comes first for non-Enviro
                // measurements, but only when its timestamp is set and the column is not already
                // present.
                if (!IsEnviro &&
                    selectedMeasurement.TPeakVibration.DateTime != DateTime.MinValue &&
                    _columnsData.All(c => c.Name != selectedMeasurement.TPeakVibrationName))
                {
                    AddColumn(selectedMeasurement.TPeakVibrationName, ref currIndex, false);
                }

                // The filters are: outside Enviro, weather parameters are dropped; in Enviro,
                // names containing "Mov" are dropped unless they contain "Moving"; in Enviro,
                // names containing "$Ldn" are kept only when they end with "$".
                var broadbandParameters = selectedMeasurement.BroadbandBufferTotal.Keys
                    .Where(bb => (IsEnviro || !GeneralHelper.IsWeatherParameter(bb)) &&
                                 (!IsEnviro || !bb.Name.Contains("Mov") || bb.Name.Contains("Moving")) &&
                                 (!(IsEnviro && bb.Name.Contains("$Ldn")) || bb.Name.EndsWith("$")))
                    .ToList();
                broadbandParameters.Sort(new ParameterConfigurationSorter());

                foreach (var bbBuffer in broadbandParameters)
                {
                    // A weather unit from the program settings whose name occurs in the parameter
                    // name overrides the parameter's own unit.
                    var weatherUnit = _programSettings?.WeatherUnits?.FirstOrDefault(w => bbBuffer.Name.Contains(w.Name))?.GetParameterUnit();
                    var unit = weatherUnit ?? bbBuffer.Unit.Unit;
                    AddColumn(bbBuffer, unit, ref currIndex);
                }

                // The moving parameters come next, taken from BroadbandBuffer and excluding the
                // _lower and _upper variants.
                broadbandParameters = selectedMeasurement.BroadbandBuffer.Keys
                    .Where(bb => bb.Name.Contains("Mov") && !bb.Name.Contains("Moving") && !bb.Name.Contains("_lower") && !bb.Name.Contains("_upper")).ToList();
                broadbandParameters.Sort(new ParameterConfigurationSorter());
                foreach (var bbBuffer in broadbandParameters)
                {
                    var weatherUnit = _programSettings?.WeatherUnits?.FirstOrDefault(w => bbBuffer.Name.Contains(w.Name))?.GetParameterUnit();
                    var unit = weatherUnit ?? bbBuffer.Unit.Unit;
                    AddColumn(bbBuffer, unit, ref currIndex);
                }

                foreach (var item in _selectedMeasurementSpectrumsParameters)
                    AddColumn(item, selectedMeasurement, ref currIndex);
            }

            // The parsed setup.xml is cached per path. A path is cached only once the file exists,
            // so a missing file is checked again on the next call.
            string setupFile = Path.Combine(selectedMeasurement.MeasurementFolder, "MeasurementFiles\\setup.xml");
            XmlDocument setupFileXmlDocument = null;
            if (_setupCache.ContainsKey(setupFile)) setupFileXmlDocument = (XmlDocument)_setupCache[setupFile];
            else if (File.Exists(setupFile))
            {
                setupFileXmlDocument = loadXMLFile(setupFile);
                _setupCache.Add(setupFile, setupFileXmlDocument);
            }
            // Without a setup file, the chain and metadata columns are skipped as well.
            if (setupFileXmlDocument is null) return currIndex;

            // Setup values become unlocalized string columns flagged as setup, and each one is
            // added only if no column of that name exists.
            foreach (string setupParameter in SetupParameters)
            {
                var setupValue = GetSetupParameter(setupFileXmlDocument, setupParameter);
                if (setupValue.Item1 != null && _columnsData.All(c => c.Name != setupValue.Item1))
                    AddColumn(setupValue.Item1, ref currIndex, false, true, false, true);
            }

            if (selectedMeasurement.Measurementchain == null) return currIndex;

            foreach (string[] parameter in MeasurementChain)
            {
                var chainValue = GetSetupTableHeaderText(selectedMeasurement.Measurementchain, parameter[0], parameter[1]);
                if (chainValue.Item1 != null && _columnsData.All(c => c.Name != chainValue.Item1))
                    AddColumn(chainValue.Item1, ref currIndex, false, true, false, true);
            }

            //Add metadata fields to the table if its an enviro mmt

            if (IsEnviro && selectedMeasurement.Metadata.Keys.Count != 0)
            {
                // Enviro metadata keys become string metadata columns, except Overload,
                // Description, null keys and names already in use.
                foreach (var metadata in selectedMeasurement.Metadata)
                    if (metadata.Key != null && _columnsData.All(c => c.Name != metadata.Key) && metadata.Key != "Overload" && metadata.Key != "Description") AddColumn(metadata.Key, ref currIndex, false, false, true, true);
            }

            return currIndex;
        }
    }
}
