/*
 * Builds and holds the tone table for a spectrum view. For a third-octave spectrum it runs the
 * tone assessment of the configured standard, fills a DataTable with one row per detected tone
 * plus any status row, and records each tone's band index and level differences in Tones. For FFT
 * results a ready-made table is passed in instead. Settings events for language, decimal places,
 * unit and standard either trigger a rebuild or mark the column menu stale. After each build, the
 * IsFFT setter rebuilds or reapplies the right-click column menu in HiddenTableItems, and
 * selecting a row forwards the matching tone index to the plot service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for displaying a tone assessment table in a measurement app.
    /// </summary>
    public class ToneTableViewModel : MvxNotifyPropertyChanged
    {
        readonly IPlotService _plotService;
        readonly IMvxMessenger _messenger;

        readonly IMvxTextProvider _textProvider;
        readonly IProgramSettings _programSettings;
        /// <summary>
        /// Number of digits after the decimal point for levels and differences, used as the
        /// f-format precision; it stays 1 until settings provide a value.
        /// </summary>
        int _numbersOfDecimals = 1;
        /// <summary>
        /// Backing table for the grid. Each build replaces it rather than editing it, so views
        /// bound to SelectedMeasurementData refresh through the property-changed event raised after
        /// a build.
        /// </summary>
        DataTable _dataTable;

        string _localizableString;
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public string[] SelectedParameters { get; set; } = new string[2];
        public CPBSpectrum[] SelectedSpectrums { get; set; } = new CPBSpectrum[2];

        // ReSharper disable once UnusedMember.Global
        public DataView SelectedMeasurementData => _dataTable.DefaultView;
        /// <summary>
        /// Holds one checkable menu entry per table column. Its Header matches the grid column
        /// header with carriage returns turned into spaces, and Visible mirrors whether that column
        /// is shown. GetTable also reads these entries by position to leave hidden columns out of
        /// the export.
        /// </summary>
        public ObservableCollection<RightClickItemViewModel> HiddenTableItems { get; } = [];

        ICommand _copyTableCommand;
        bool _active;

        /// <summary>
        /// GenerateDataTable only builds a third-octave table while this is true, and SelectedRow
        /// only accepts a selection while it is true.
        /// </summary>
        public bool Active
        {
            get => _active;
            set
            {
                // The ShowTones message is published on every assignment, even when the value does
                // not change.
                SetProperty(ref _active, value);
                _messenger.Publish(new CommandMessage(this, null, "ShowTones", null));
            }
        }

        /// <summary>
        /// Marks the view active without raising PropertyChanged or publishing ShowTones.
        /// </summary>
        public void SetActiveSilently()
        {
            _active = true;
        }

        /// <summary>
        /// Keyed by band index within the spectrum, in the order rows are added. For France both
        /// neighbour differences are stored; for the other standards only the smaller one is kept,
        /// with the other slot set to Double.MinValue.
        /// </summary>
        public Dictionary<int, (double Left, double Right)> Tones = [];
        /// <summary>
        /// These three flags force the next IsFFT assignment to rebuild the column menu, because
        /// column names depend on language, unit and tone standard. The setter clears all three
        /// together.
        /// </summary>
        bool _languageChanged;
        bool _engineeringUnitChanged;
        bool _fftToneStandardChanged;
        bool _isFFT;

        /// <summary>
        /// Settings may be null. In that case no events are subscribed and the decimal count stays
        /// at 1.
        /// </summary>
        public ToneTableViewModel(IPlotService plotService, IMvxTextProvider textProvider,
            IProgramSettings programSettings, IMvxMessenger messenger)
        {
            _plotService = plotService;
            _textProvider = textProvider;
            _programSettings = programSettings;
            _messenger = messenger;
            if (_programSettings != null)
            {
                _programSettings.LanguageChanged += (sender, args) =>
                {
                    // In third-octave mode the table is rebuilt at once with no spectrum, so only
                    // the localized header columns remain until a new spectrum arrives. FFT mode
                    // waits for its next table.
                    _languageChanged = true;
                    if (!IsFFT)
                        GenerateDataTable(null);
                    RaisePropertyChanged("LocalizableString");
                };
                _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
                _programSettings.DecimalPlacesChanged += ProgramSettings_DecimalPlacesChanged;
                _programSettings.ToneAssessmentSetupChanged += _programSettings_ToneAssessmentSetupChanged;
                _programSettings.EngineeringUnitChanged += _programSettings_EngineeringUnitChanged;
            }

            _dataTable = new DataTable();
        }
        /// <summary>
        /// Vibration spectra switch between dB and the engineering unit. Rebuilding with no
        /// spectrum refreshes the column units, and the flag makes the next IsFFT assignment
        /// rebuild the column menu.
        /// </summary>
        public void EngineeringUnitChanged()
        {
            _engineeringUnitChanged = true;
            if (!IsFFT)
                GenerateDataTable(null);
        }

        void _programSettings_EngineeringUnitChanged(object sender, EventArgs e)
        {
            EngineeringUnitChanged();
        }

        /// <summary>
        /// Only FFT mode records the change here; a third-octave build reads the standard from
        /// settings each time it runs.
        /// </summary>
        void _programSettings_ToneAssessmentSetupChanged(object sender, EventArgs e)
        {
            if (IsFFT)
                _fftToneStandardChanged = true;
        }

        /// <summary>
        /// Unlike the language and unit handlers, this rebuilds with the last spectrum, so the same
        /// tones reappear at the new precision. The e argument is not read and may be null.
        /// </summary>
        public void ProgramSettings_DecimalPlacesChanged(object sender, EventArgs? e)
        {
            _numbersOfDecimals = _programSettings.CurrentDecimalPlaces;
            if (!IsFFT)
            {
                GenerateDataTable(_spectrum);
            }
        }

        public bool IsFFT
        {
            get => _isFFT;
            set
            {
                // When the mode is unchanged, a menu already exists and nothing has renamed the
                // columns, the user's choices are kept and each menu item's Visible state is
                // pushed onto the grid column whose header matches.
                if (_isFFT == value && HiddenTableItems.Count >= 2 && !_fftToneStandardChanged && !_languageChanged && !_engineeringUnitChanged)
                {
                    // Grid columns are touched only on the UI dispatcher, because this setter is
                    // also called from the Task.Run in GenerateDataTable.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            foreach (var item in HiddenTableItems)
                            {
                                var column = ToneDataGrid?.Columns?.FirstOrDefault(c => c.Header.ToString().Replace("\r", " ") == item.Header);
                                if (column != null)
                                {
                                    column.Visibility = item.Visible
                                        ? System.Windows.Visibility.Visible
                                        : System.Windows.Visibility.Collapsed;
                                }
                            }
                        });
                }
                else
                {
                    // A mode change or a pending rename discards the menu and rebuilds it from the
                    // current table's columns, with every entry visible again.
                    _fftToneStandardChanged = _languageChanged = _engineeringUnitChanged = false;
                    SetProperty(ref _isFFT, value);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        HiddenTableItems.Clear();
                        if (_dataTable?.Columns != null && _dataTable.Columns.Count > 0)
                        {
                            var i = 0;
                            foreach (DataColumn item in _dataTable.Columns)
                            {
                                AddHeader(i.ToString(), item.ColumnName);
                            }
                        }

                    });
                }
            }
        }

        /// <summary>
        /// Assigned from outside this class. It is read for column widths before a rebuild and for
        /// showing or hiding columns, which are matched by header text rather than by index.
        /// </summary>
        public DataGrid ToneDataGrid { get; set; }

        /// <summary>
        /// name becomes the item Id. localName, with carriage returns turned into spaces, becomes
        /// the Header that links the item to its grid column.
        /// </summary>
        void AddHeader(string name, string localName)
        {
            var item = new RightClickItemViewModel
            {
                Header = localName.Replace("\r", " "),
                Id = name,
                IsChecked = true,
                IsCheckable = true,
                StaysOpenOnClick = true,
                Visible = true
            };
            item.MenuCheckedChanged += (s, e) =>
            {
                TableContextMenuItemChanged(s);
            };
            HiddenTableItems.Add(item);
        }

        /// <summary>
        /// Toggles the column's current visibility instead of reading the item's checked state,
        /// then copies the result back into Visible so GetTable and the IsFFT reapply path agree
        /// with the grid. An item whose header matches no column changes nothing.
        /// </summary>
        void TableContextMenuItemChanged(object sender)
        {
            if (sender is RightClickItemViewModel item)
            {
                var column = ToneDataGrid.Columns.FirstOrDefault(c => c.Header.ToString().Replace("\r", " ") == item.Header);

                if (column != null)
                {
                    column.Visibility = column.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                    item.Visible = column.Visibility == System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Grid column widths keyed by raw header text, captured before each rebuild. Columns with
        /// Auto width are left out.
        /// </summary>
        Hashtable _oldWidths;

        /// <summary>
        /// Returns the width the column had before the last rebuild. It returns NaN when the header
        /// is empty, no widths were captured, or the column was Auto-sized or absent.
        /// </summary>
        public double OldWidth(string header)
        {
            if (!string.IsNullOrEmpty(header))
            {
                if (_oldWidths != null)
                {
                    if (_oldWidths.ContainsKey(header))
                        return (double)_oldWidths[header];
                }
            }
            return Double.NaN;
        }

        CPBSpectrum _spectrum;
        /// <summary>
        /// Works in two modes. A non-null dataTable (FFT) is adopted as it is; otherwise a
        /// four-column tone table is built from spectrum. The finally block runs on every exit,
        /// including the early returns.
        /// </summary>
        public void GenerateDataTable(CPBSpectrum spectrum = null, bool update = true, DataTable dataTable = null)
        {
            _spectrum = spectrum;
            // The engineering unit applies only when the setting is on and the spectrum is a
            // vibration spectrum; a null spectrum always gives dB.
            var engineeringUnit = _programSettings.UseEngineeringUnit && (spectrum?.IsVibration ?? false);
            try
            {
                lock (this)
                {
                    // Cleared on each build. It is set again below only for the requirement
                    // messages, not for the no-tones row.
                    CPBToneStatus = string.Empty;
                    if (dataTable != null)
                    {
                        // The width capture is queued on the UI dispatcher rather than run inline,
                        // while the supplied table replaces _dataTable immediately. Tones is left
                        // untouched in this mode.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            if (ToneDataGrid?.Columns != null && ToneDataGrid.Columns.Count > 1)
                            {
                                _oldWidths = new Hashtable();
                                foreach (
                                    DataGridColumn column in
                                        ToneDataGrid.Columns.Where(c => !c.Width.IsAuto))
                                {
                                    _oldWidths.Add(column.Header.ToString(),
                                        column.Width.Value);
                                }
                            }
                        });
                        _dataTable = dataTable;
                    }
                    else
                    {
                        // Emptied before the Active check, so an inactive view keeps its previous
                        // table but has no tone entries.
                        Tones.Clear();
                        if (!Active)
                            return;
                        if (ToneDataGrid?.Columns != null && ToneDataGrid.Columns.Count > 0)
                        {
                            _oldWidths = new Hashtable();
                            foreach (
                                DataGridColumn column in
                                    ToneDataGrid.Columns.Where(c => !c.Width.IsAuto))
                                _oldWidths.Add(column.Header.ToString(),
                                    column.Width.Value);
                        }

                        _dataTable = new DataTable();
                        _dataTable.Columns.Clear();
                        if (spectrum != null)
                            _dataTable.Rows.Clear();
                        // All three level columns share one unit: the vibration unit in
                        // engineering mode, otherwise dB.
                        var voverlUnit = engineeringUnit ? UnitHelper.UnitVibration : "dB";

                        _dataTable.Columns.Add(
                            $"{_textProvider.GetText("", "", "ToneFrequency")} [Hz]");
                        _dataTable.Columns.Add(
                            $"{_textProvider.GetText("", "", "ToneLevel")} [{voverlUnit}]");
                        _dataTable.Columns.Add(
                            $"{_textProvider.GetText("", "", "LeftDifference")} [{voverlUnit}]");
                        _dataTable.Columns.Add(
                            $"{_textProvider.GetText("", "", "RightDifference")} [{voverlUnit}]");
                        // With no values the table has headers but no rows, as after a language or
                        // unit change.
                        if (spectrum?.Values == null || spectrum.Values.Length == 0)
                            return;

                        // Levels become hundredths in a short for the assessment classes,
                        // truncated toward zero. For example, 45.678 becomes 4567, which is later
                        // shown as 45.67, or as 45.7 with one decimal.
                        var doubleValues = new short[spectrum.Values.Length];
                        for (var i = 0; i < spectrum.Values.Length; i++)
                            doubleValues[i] = (short)(spectrum.Values[i] * 100);

                        // The assessment marks tone bands with a positive entry at the same index,
                        // and its return value becomes toneCount.
                        var toneResult = new short[spectrum.Values.Length];
                        var toneCount = 0;
                        // Only a spectrum with axis delta 3 is assessed. Any other delta, or a
                        // standard not handled below, leaves toneCount at 0 and falls through to
                        // the single status row.
                        if (spectrum.AxisDescriptor.Delta == 3)
                        {
                            switch (_programSettings.ToneAssessmentStandard)
                            {
                                case ToneAssesmentStandards.DM:
                                {
                                    // DM also takes the ISO 226 contour version chosen in
                                    // settings, cast from the stored setting value.
                                    var spec = new CPBToneDM()
                                    {
                                        ToneISO226Version = (CPBToneDM.ToneISO226RefVersion)_programSettings.ToneAssessmentContour,
                                        BandValue = (short)spectrum.AxisDescriptor.FirstValue
                                    };
                                    toneCount = spec.DoToneAssessment(ref toneResult, doubleValues);
                                    break;
                                }
                                case ToneAssesmentStandards.ISO:
                                {
                                    // ISO takes three level-difference criteria and two range
                                    // boundaries from settings.
                                    var spec = new CPBToneISO()
                                    {
                                        BandValue = (short)spectrum.AxisDescriptor.FirstValue,
                                        LowBandCriterion = _programSettings.ToneAssessmentLevelDifferenceLow,
                                        MidBandCriterion = _programSettings.ToneAssessmentLevelDifferenceMid,
                                        HighBandCriterion = _programSettings.ToneAssessmentLevelDifferenceHigh,
                                        LowMidFrequency = _programSettings.ToneAssessmentSelectedBandrangeLowHigh,
                                        MidHighFrequency = _programSettings.ToneAssessmentSelectedBandrangeMidHigh
                                    };
                                    toneCount = spec.DoToneAssessment(ref toneResult, doubleValues);
                                    break;
                                }
                                case ToneAssesmentStandards.France:
                                {
                                    // France uses fixed limits of 63 and 8000, and it is the only
                                    // assessor told whether engineering units are in use.
                                    var spec = new CPBToneFrance()
                                    {
                                        BandValue = (short)spectrum.AxisDescriptor.FirstValue,
                                        LowestToneFrequency = 63,
                                        HighestToneFrequency = 8000
                                    };
                                    toneCount = spec.DoToneAssessment(ref toneResult, doubleValues, engineeringUnit);
                                    break;
                                }
                            }
                        }

                        if (toneCount > 0)
                        {
                            // Formats band frequencies with the current culture's decimal
                            // separator. The band passed is the absolute axis index FirstValue +
                            // i, not the array index.
                            var converter = new FrequencyIndexConverter("", "k",
                                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                            for (var i = 0; i < spectrum.Values.Length; i++)
                            {
                                if (toneResult[i] > 0)
                                {
                                    double difLeft = 0, difRight = 0;
                                    var values = new object[_dataTable.Columns.Count];
                                    var pos = i;
                                    var hz = converter.Get(spectrum.AxisDescriptor.Delta,
                                        spectrum.AxisDescriptor.FirstValue + i);
                                    values[0] = hz;
                                    float val = doubleValues[pos] / 100f;
                                    values[1] = engineeringUnit
                                        ? val.ToEngineeringUnitString($"f{_numbersOfDecimals}")
                                        : val.ToString($"f{_numbersOfDecimals}");

                                    // The first band has no left neighbour, so its cell is blank
                                    // and Double.MinValue marks the missing difference.
                                    if (pos == 0)
                                    {
                                        difLeft = Double.MinValue;
                                        values[2] = string.Empty;
                                    }
                                    else
                                    {
                                        // France uses its own helper, whose result is divided by
                                        // 100 like the stored levels. The other standards subtract
                                        // neighbours directly: 4567 and 4012 give (4567 - 4012) /
                                        // 100 = 5.55 dB. In engineering mode the difference is
                                        // taken between the two converted values.
                                        if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.France)
                                        {
                                            difLeft = CPBToneFrance.LeftDifference(doubleValues, (short)pos, (engineeringUnit)) / 100d;
                                            val = (float)difLeft;
                                        }
                                        else
                                        {
                                            difLeft = ((engineeringUnit) ? (doubleValues[pos] / 100.0f).ToEngineeringUnit() - (doubleValues[pos - 1] / 100.0f).ToEngineeringUnit() : (doubleValues[pos] - doubleValues[pos - 1]) / 100.0f);
                                            val = (float)difLeft;
                                        }
                                        values[2] = engineeringUnit
                                            ? Conversion.ConvertToString(val, $"f{_numbersOfDecimals}")
                                            : val.ToString($"f{_numbersOfDecimals}");
                                    }

                                    // The last band has no right neighbour, so its cell is blank
                                    // and Double.MinValue marks the missing difference.
                                    if (pos == doubleValues.Length - 1)
                                    {
                                        difRight = Double.MinValue;
                                        values[3] = string.Empty;
                                    }
                                    else
                                    {
                                        if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.France)
                                        {
                                            difRight = CPBToneFrance.RightDifference(doubleValues, (short)pos, (engineeringUnit)) / 100d;
                                            val = (float)difRight;
                                        }
                                        else
                                        {
                                            difRight = ((engineeringUnit)
                                            ? (doubleValues[pos] / 100.0f).ToEngineeringUnit() - (doubleValues[pos + 1] / 100.0f).ToEngineeringUnit() : (doubleValues[pos] - doubleValues[pos + 1]) / 100.0f);
                                            val = (float)difRight;
                                        }
                                        values[3] = engineeringUnit
                                            ? Conversion.ConvertToString(val, $"f{_numbersOfDecimals}")
                                            : val.ToString($"f{_numbersOfDecimals}");
                                    }

                                    // For non-France standards only the smaller difference is
                                    // kept: left 5.55 and right 8.2 store (5.55, MinValue). At
                                    // either end of the spectrum the missing side is already
                                    // MinValue, so both slots end up MinValue.
                                    if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.France)
                                        Tones.Add(pos, (difLeft, difRight));
                                    else
                                        if (difLeft <= difRight)
                                        Tones.Add(pos, (difLeft, Double.MinValue));
                                    else
                                        Tones.Add(pos, (Double.MinValue, difRight));

                                    // Rows are added in ascending band order, which matches the
                                    // insertion order of Tones that SelectedRow relies on.
                                    _dataTable.Rows.Add(values);
                                }
                            }

                            // When tones were found but the spectrum's parameter name lacks what
                            // the standard expects (LZFmin for DM, LZeq for France, any eq for
                            // ISO), a status row with the message in its first cell is appended
                            // after the tone rows.
                            if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.DM &&
                                (spectrum.ParameterName == null || !spectrum.ParameterName.Contains("LZFmin")))
                            {
                                var values = new object[_dataTable.Columns.Count];
                                values[0] = CPBToneStatus = _textProvider.GetText("", "", "StandardRequiresLZFmin");
                                _dataTable.Rows.Add(values);
                            }
                            else if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.France &&
                                    (spectrum.ParameterName == null || !spectrum.ParameterName.Contains("LZeq")))
                            {
                                var values = new object[_dataTable.Columns.Count];
                                values[0] = CPBToneStatus = _textProvider.GetText("", "", "StandardRequiresLZeq");
                                _dataTable.Rows.Add(values);
                            }
                            else if (_programSettings.ToneAssessmentStandard == ToneAssesmentStandards.ISO &&
                                    (spectrum.ParameterName == null || !spectrum.ParameterName.Contains("eq")))
                            {
                                var values = new object[_dataTable.Columns.Count];
                                values[0] = CPBToneStatus = _textProvider.GetText("", "", "StandardRequiresLeq");
                                _dataTable.Rows.Add(values);
                            }
                        }
                        else
                        {
                            // Without tones, a single status row explains why. A wrong band
                            // spacing message is also stored in CPBToneStatus; the plain no-tones
                            // message is not.
                            var values = new object[_dataTable.Columns.Count];
                            values[0] = spectrum.AxisDescriptor.Delta != 3
                                ? CPBToneStatus =
                                    _textProvider.GetText("", "", "ToneAssessmentRequiresThirdOctaves")
                                : _textProvider.GetText("", "", "NoTones");
                            // Any exception while adding this row is swallowed, so the build
                            // continues.
                            try { _dataTable.Rows.Add(values); } catch { }
                        }
                    }

                    if (!update)
                        return;
                }
            }
            finally
            {
                // Runs off the calling thread. It raises SelectedMeasurementData on the UI
                // dispatcher, sets IsFFT from whether a table was supplied (which rebuilds or
                // reapplies the column menu), then selects the first row in view order so the plot
                // highlights it. Exceptions in this task are discarded.
                Task.Run(() =>
                {
                    try
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            RaisePropertyChanged("SelectedMeasurementData");
                        });
                        IsFFT = dataTable != null;
                        if (_dataTable?.DefaultView != null && _dataTable?.DefaultView.Count > 0)
                        {
                            foreach (var o in _dataTable.DefaultView)
                            {
                                if (o is DataRowView v)
                                {
                                    SelectedRow = v;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Holds the last requirement or band-spacing message, or an empty string after a build
        /// that set none.
        /// </summary>
        public string CPBToneStatus { get; set; }

        DataRowView _selectedRow;
        public DataRowView SelectedRow
        {
            get => _selectedRow;
            set
            {
                // While inactive the new value is not stored at all. A null value clears the plot
                // highlight with -1.
                if (_selectedRow == value)
                    return;
                if (!Active)
                    return;
                SetProperty(ref _selectedRow, value);
                if (value == null)
                {
                    _plotService.SelectedTone = -1;
                }
                else
                {
                    // Finds the row in the view; tones map by table row order, not by the view
                    // position, which differs from row order once sorted.
                    for (int i = 0; i < _dataTable.DefaultView.Count; i++)
                    {
                        var v = _dataTable.DefaultView[i];
                        if (v == value)
                        {
                            // For example, tones at bands 5 and 9 fill rows 0 and 1, so selecting
                            // row 1 sends 9 and a status row at index 2 sends -1. An FFT table's
                            // row index is passed through unchanged.
                            var r = _dataTable.Rows.IndexOf(v.Row);
                            if (IsFFT)
                                _plotService.SelectedTone = r;
                            else
                            {
                                // Third-octave rows map to band indices in Tones; status rows
                                // past the tones give -1.
                                _plotService.SelectedTone = Tones.Keys.Count() > 0 && r >= 0 && r < Tones.Keys.Count() ? Tones.Keys.ToArray()[r] : -1;
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Created once on first access and always executable. It puts the tab-separated text from
        /// GetTable on the clipboard.
        /// </summary>
        public ICommand CopyTableCommand
        {
            get { return _copyTableCommand ?? (_copyTableCommand = new CommandHandler(() => System.Windows.Clipboard.SetDataObject(GetTable()), true)); }
        }

        /// <summary>
        /// Returns an empty string for an empty table. The header line includes a column when no
        /// menu item matches it or its item is visible. Data cells are filtered by the menu item at
        /// the same position, so the menu needs one entry per column in column order. Every cell,
        /// the last included, is followed by a tab.
        /// </summary>
        public string GetTable()
        {
            if (_dataTable.Rows.Count == 0)
                return string.Empty;
            var table = new StringBuilder();
            table.AppendLine(_dataTable.Columns.Cast<DataColumn>().Aggregate(string.Empty, (current, s) => current + ((!HiddenTableItems.Any(c => c.Header == s.ColumnName?.Replace("\r", " ")) || HiddenTableItems.First(c => c.Header == s.ColumnName?.Replace("\r", " ")).Visible) ? s.ToString().Replace("\r", " ") + "\t" : "")));
            foreach (DataRow row in _dataTable.Rows)
            {
                for (var i = 0; i < row.ItemArray.Length; i++)
                {
                    if (!HiddenTableItems[i].Visible)
                        continue;
                    // Line breaks in the first cell are replaced with the literal NEWLINE, so each
                    // row stays on one line of the export.
                    if (i == 0 && row.ItemArray[i].ToString().Contains("\n"))
                        table.Append((row.ItemArray[i].ToString().Replace("\n", "NEWLINE")) + "\t");
                    else table.Append(row.ItemArray[i] + "\t");
                }
                table.AppendLine();
            }
            return table.ToString();
        }
    }
}
