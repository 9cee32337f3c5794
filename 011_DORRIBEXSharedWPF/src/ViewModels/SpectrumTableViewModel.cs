/*
 * Turns up to two selected spectra into a frequency-by-value DataTable for a WPF grid, and copies
 * that table to the clipboard as tab-separated text. Callers fill SelectedSpectrums,
 * SelectedParameters and the two mode strings, then call GenerateDataTable. That method replaces
 * _dataTable and raises change notification for SelectedMeasurementData, so the view rebinds to
 * the new DefaultView. Language and decimal-place events from the program settings trigger the
 * same rebuild. FillDataTable and GetTable both work on the table that GenerateDataTable built
 * last.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class SpectrumTableViewModel : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;

        /// <summary>
        /// Replaced rather than cleared on each rebuild, so SelectedMeasurementData and GetTable
        /// read whichever instance was built last.
        /// </summary>
        private DataTable _dataTable;
        private string _localizableString;
        /// <summary>
        /// Goes into the "F" format string and stays 1 unless program settings supply a value.
        /// </summary>
        private int _numbersOfDecimals = 1;
        private bool _useEngineeringUnit;
        private ICommand _copyTableCommand;

        /// <summary>
        /// Only decides which unit the headers show; setting it does not rebuild the table, and
        /// value conversion follows the program setting's own UseEngineeringUnit instead.
        /// </summary>
        public bool UseEngineeringUnit
        {
            get { return _useEngineeringUnit; }
            set
            {
                SetProperty(ref _useEngineeringUnit, value);
            }
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public DataView SelectedMeasurementData => _dataTable.DefaultView;

        /// <summary>
        /// The two slots pair by index with Spectrum1Mode and Spectrum2Mode. Setting them does not
        /// rebuild, so GenerateDataTable must be called afterwards, and each parameter must be
        /// non-null while its spectrum slot is filled.
        /// </summary>
        public string[] SelectedParameters { get; set; } = new string[2];
        public CPBSpectrum[] SelectedSpectrums { get; set; } = new CPBSpectrum[2];

        public SpectrumTableViewModel(IProjectService projectService, IMvxTextProvider textProvider, IProgramSettings programSettings)
        {
            // Without a project service the constructor returns before it subscribes to settings
            // or creates the table.
            if (projectService is null)
                return;

            _projectService = projectService;
            _textProvider = textProvider;
            _programSettings = programSettings;

            if (_programSettings is not null)
            {
                // Headers come from the text provider, so a language switch rebuilds the table and
                // refreshes the bound localized text.
                _programSettings.LanguageChanged += (sender, args) =>
                {
                    GenerateDataTable();
                    RaisePropertyChanged(nameof(LocalizableString));
                };

                _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
                _programSettings.DecimalPlacesChanged += ProgramSettings_DecimalPlacesChanged;
            }

            _dataTable = new DataTable();
        }

        public string Spectrum1Mode { get; set; }
        public string Spectrum2Mode { get; set; }

        public void ProgramSettings_DecimalPlacesChanged(object sender, EventArgs e)
        {
            _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
            GenerateDataTable();
        }

        public void GenerateDataTable()
        {
            // Serializes rebuilds, since settings events and direct calls all replace and refill
            // the shared _dataTable field.
            lock (this)
            {
                _dataTable = new DataTable();
                _dataTable.Columns.Clear();
                _dataTable.Rows.Clear();

                var selectedMeasurements = _projectService.SelectedMeasurements;
                // With no measurements the view is still notified, so it shows the new empty table
                // instead of the old data.
                if (selectedMeasurements == null || selectedMeasurements.Count == 0)
                {
                    RaisePropertyChanged(nameof(SelectedMeasurementData));
                    return;
                }

                // Maps a band width and band index to the string key used as the row label, and
                // maps that key back to an integer for sorting.
                var frequencyConverter = new FrequencyIndexConverter("", "k", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                _dataTable.Columns.Add(_textProvider.GetText("", "", "Frequency") + " [Hz]");

                var spectrum0Prefix = string.Empty;
                var spectrum1Prefix = string.Empty;

                // Instrument names prefix the headers only when both spectra come from different
                // instruments and neither mode is the localized Marker. A serial number with no
                // matching measurement leaves a prefix of a single space.
                if (SelectedSpectrums[0] != null && SelectedSpectrums[1] != null &&
                    SelectedSpectrums[0].Instrument != SelectedSpectrums[1].Instrument &&
                    Spectrum1Mode != _textProvider.GetText("", "", "Marker") &&
                    Spectrum2Mode != _textProvider.GetText("", "", "Marker"))
                {
                    var instrument0 = selectedMeasurements.FirstOrDefault(x => x.SerialNumber == SelectedSpectrums[0].Instrument);
                    spectrum0Prefix = $"{instrument0?.InstrumentName} ";

                    var instrument1 = selectedMeasurements.FirstOrDefault(x => x.SerialNumber == SelectedSpectrums[1].Instrument);
                    spectrum1Prefix = $"{instrument1?.InstrumentName} ";
                }

                var uniqueSpectrums = new List<CPBSpectrum>();

                if (SelectedSpectrums[0] != null)
                {
                    uniqueSpectrums.Add(new CPBSpectrum(SelectedSpectrums[0]));
                    // Header built from mode, optional instrument prefix and parameter with "CPB",
                    // commas and dots removed, then the unit: vibration unit in engineering mode
                    // when every shown spectrum is vibration, otherwise dB.
                    _dataTable.Columns.Add($"{Spectrum1Mode} {spectrum0Prefix}{SelectedParameters[0].Replace("CPB", "").Replace(",", " ").Replace(".", " ")} {(_useEngineeringUnit && SelectedSpectrums.Where(x => x != null).All(x => x.IsVibration) ? "[" + UnitHelper.UnitVibration + "]" : "[dB]")}");
                }

                // The second column is added only when it would differ from the first: another
                // parameter, mode or instrument, a different band width, or no first spectrum.
                // Otherwise two identical selections show as one column.
                if (SelectedSpectrums[1] != null && (SelectedParameters[1] != SelectedParameters[0] || Spectrum1Mode != Spectrum2Mode || !string.IsNullOrEmpty(spectrum1Prefix) || (SelectedSpectrums[0] == null || SelectedSpectrums[0].AxisDescriptor.Delta != SelectedSpectrums[1].AxisDescriptor.Delta)))
                {
                    uniqueSpectrums.Add(new CPBSpectrum(SelectedSpectrums[1]));
                    var suffix = string.Empty;
                    // The suffix marks band width when the second column differs from the first
                    // only in Delta. For example, with the same parameter and mode, a second Delta
                    // of 1 gives " (1/1)", and any other second Delta gives " (1/3)".
                    if (SelectedParameters[1] == SelectedParameters[0] && Spectrum1Mode == Spectrum2Mode && string.IsNullOrEmpty(spectrum1Prefix) && SelectedSpectrums[0] != null && SelectedSpectrums[0].AxisDescriptor.Delta != SelectedSpectrums[1].AxisDescriptor.Delta)
                        suffix = SelectedSpectrums[1].AxisDescriptor.Delta == 1 ? " (1/1)" : " (1/3)";
                    _dataTable.Columns.Add($"{Spectrum2Mode} {spectrum1Prefix}{SelectedParameters[1].Replace("CPB", "").Replace(",", " ").Replace(".", " ")}{suffix} {(_useEngineeringUnit && SelectedSpectrums.Where(x => x != null).All(x => x.IsVibration) ? "[" + UnitHelper.UnitVibration + "]" : "[dB]")}");
                }

                // Reached only when both spectrum slots are null; the table then keeps just the
                // frequency column and has no rows.
                if (uniqueSpectrums.Count == 0)
                {
                    RaisePropertyChanged(nameof(SelectedMeasurementData));
                    return;
                }

                var dictionaries = new List<Dictionary<string, float>>();
                var keys = new List<string>();
                // Values are converted only if every shown spectrum is vibration and the program
                // setting is on; otherwise they are left unconverted.
                var engunits = uniqueSpectrums.All(x => x.IsVibration);
                foreach (var spectrum in uniqueSpectrums)
                {
                    var dictionary = new Dictionary<string, float>();
                    for (var i = 0; i < spectrum.AxisDescriptor.NoOfBands; i++)
                    {
                        // Band i has index FirstValue + i, while Values is indexed from 0 by the
                        // same i. Dictionary.Add throws if two bands of one spectrum produce the
                        // same key.
                        var d = spectrum.AxisDescriptor.FirstValue + i;
                        var key = frequencyConverter.Get(spectrum.AxisDescriptor.Delta, d);
                        keys.Add(key);

                        if (engunits && _programSettings?.UseEngineeringUnit == true)
                        {
                            // Overwrites the value on the spectrum held in uniqueSpectrums, so the
                            // dictionary receives the converted number.
                            spectrum.Values[i] = GeneralHelper.ToEngineeringUnit(spectrum.Values[i]);
                        }

                        dictionary.Add(key, spectrum.Values[i]);
                    }
                    dictionaries.Add(dictionary);
                }
                // Builds the union of both spectra's keys in numeric order. If the first spectrum
                // has bands A and B and the second only B, two rows result, and the second column
                // shows --- for A.
                var orderedKeys = keys.Distinct().OrderBy(frequencyConverter.FrequencyToInt);

                FillDataTable(orderedKeys.ToArray(), dictionaries, engunits && _programSettings?.UseEngineeringUnit == true);

                RaisePropertyChanged(nameof(SelectedMeasurementData));
            }
        }

        /// <summary>
        /// Assumes one data column per dictionary after the frequency column, as GenerateDataTable
        /// builds them; row[2] is written only when a second dictionary exists.
        /// </summary>
        private void FillDataTable(string[] frequencies, List<Dictionary<string, float>> spectraData, bool useEngineering)
        {
            foreach (var frequency in frequencies)
            {
                object[] row = new object[_dataTable.Columns.Count];
                row[0] = frequency;
                // With one decimal place the format is F1, so 12.34 becomes "12.3". Engineering
                // values go through Conversion.ConvertToString with the same format string.
                row[1] = spectraData[0].ContainsKey(frequency) ? (useEngineering ? Conversion.ConvertToString(spectraData[0][frequency], $"F{_numbersOfDecimals}") : spectraData[0][frequency].ToString($"F{_numbersOfDecimals}")) : "---";

                if (spectraData.Count == 2)
                    row[2] = spectraData[1].ContainsKey(frequency) ? (useEngineering ? Conversion.ConvertToString(spectraData[1][frequency], $"F{_numbersOfDecimals}") : spectraData[1][frequency].ToString($"F{_numbersOfDecimals}")) : "---";

                _dataTable.Rows.Add(row);
            }
        }

        public ICommand CopyTableCommand
        {
            get
            {
                // Created on first access and then cached; each execution puts the current
                // GetTable text on the clipboard.
                return _copyTableCommand ?? (_copyTableCommand = new CommandHandler(() => System.Windows.Clipboard.SetDataObject(GetTable()), true));
            }
        }

        public string GetTable()
        {
            // A table without rows yields an empty string, including when only the frequency
            // column exists.
            if (_dataTable.Rows.Count == 0)
                return string.Empty;

            var headerText = new StringBuilder();

            // Writes a header line, then one line per row. Every cell, including the last, is
            // followed by a tab, and --- placeholders are copied as they appear.
            headerText.AppendLine(_dataTable.Columns.Cast<DataColumn>().Aggregate(string.Empty, (current, s) => current + (s.ToString() + "\t")));
            foreach (System.Data.DataRow row in _dataTable.Rows)
            {
                headerText.AppendLine(row.ItemArray.Aggregate(string.Empty, (current, s) => current + (s.ToString() + "\t")));
            }

            return headerText.ToString();
        }
    }
}
