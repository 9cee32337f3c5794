/*
 * Backs a table of FFT cursor readings and up to three editable cursor parameters. Text typed into
 * a parameter, or a mouse-wheel step on it, is parsed, clamped and sent out through
 * OnCursorChanged. Values coming from elsewhere arrive through CursorChanged, which only updates
 * the fields and the bindings. GenerateDataTable rebuilds the two-column table behind Cursors only
 * while Active, but it always stores the row list. Because of that, turning Active on or a
 * language or decimal-places change can rebuild the table later. SetFields uses the current cursor
 * kind to decide which parameters are shown and what their localized headers are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class CursorTableViewModel : MvxNotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Static, so table rebuilds are serialized across every instance, not just within one.
        /// </summary>
        private static readonly object LockObject = new object();
        private readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Read by AutoGeneratingColumnCommand when the grid generates its columns; set by
        /// GenerateDataTable and reset to false by GetTable.
        /// </summary>
        private bool _noHeader;
        private bool _isExpanded = false;
        private string _localizableString;
        private bool _active;
        private bool _enabled;
        private double _p1Value;
        private double _p2Value;
        private double _p3Value;
        private DataTable _dataTable;
        private ICommand _autoGeneratingColumnCommand;
        /// <summary>
        /// Current cursor kind, changed only by a CursorType event in CursorChanged; it drives
        /// visibility, headers and every clamping range.
        /// </summary>
        private FFTCursors XCursor = FFTCursors.Single;
        private string _cursorsTitle = "None";
        /// <summary>
        /// Copy of the last row list passed to GenerateDataTable, replayed when Active turns on or
        /// settings change.
        /// </summary>
        private List<(string Cursor, string Value)> _cursors = new List<(string Cursor, string Value)>();
        #endregion

        #region Event
        /// <summary>
        /// Carries the new parameter values; any parameter that was not changed is sent as NaN.
        /// </summary>
        public event EventHandler<FFTCursorEventArgs> OnCursorChanged;
        #endregion

        #region Properties
        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set { SetProperty(ref _isExpanded, value); }
        }

        public bool Active
        {
            get { return _active; }
            set
            {
                SetProperty(ref _active, value);
                // Turning Active off leaves the old table in place; turning it on rebuilds the
                // table from the stored rows.
                if (Active) GenerateDataTable(CursorsTitle, _cursors);
            }
        }
        public bool Enabled
        {
            get { return _enabled; }
            set { SetProperty(ref _enabled, value); }
        }

        public bool ShowP1 { get; set; }
        public bool ShowP2 { get; set; }
        public bool ShowP3 { get; set; }

        public string P1Header { get; set; }
        public string P2Header { get; set; }
        public string P3Header { get; set; }

        public string P1Value
        {
            // Up to four decimals with a unit, so 12.5 shows as "12.5 Hz".
            get { return $"{_p1Value:0.####} Hz"; }
            set
            {
                // "Hz" is stripped so the getter's own text parses back. Unparseable input is
                // ignored and no event is raised.
                if (System.Double.TryParse(value.Replace("Hz", string.Empty), out double parsed))
                {
                    // Clamped to the range Bandwidth to LastFrequency. With a bandwidth of 0.5 and
                    // a last frequency of 1000, "0" becomes 0.5 and "2000" becomes 1000. Only P1
                    // is sent; P2 and P3 go as NaN.
                    double valueF = Math.Max(FFTService.Bandwidth, parsed);
                    _p1Value = Math.Min(FFTService.LastFrequency, valueF);
                    OnCursorChanged?.Invoke(this, new FFTCursorEventArgs(FFTCursorChangeEnum.Values, XCursor, _p1Value, double.NaN, double.NaN));
                }
            }
        }
        public string P2Value
        {
            // In harmonic mode P2 is shown without a unit, and its range there is 1 to 20.
            get { return $"{_p2Value:0.####}{((XCursor == FFTCursors.HarmonicCursor) ? string.Empty : " Hz")}"; }
            set
            {
                if (System.Double.TryParse(value.Replace("Hz", string.Empty), out double parsed))
                {
                    // The lower bound is 1 in harmonic mode, otherwise Bandwidth, and it is
                    // doubled for Bounded and Center. With a Center cursor and a bandwidth of 0.5,
                    // "0.3" becomes 1.0.
                    var mininimalWidth = (XCursor == FFTCursors.HarmonicCursor) ? 1 : FFTService.Bandwidth;
                    if (XCursor == FFTCursors.Bounded || XCursor == FFTCursors.Center)
                        mininimalWidth *= 2;
                    double valueF = Math.Max(mininimalWidth, parsed);
                    _p2Value = Math.Min((XCursor == FFTCursors.HarmonicCursor) ? 20 : FFTService.LastFrequency, valueF);
                    OnCursorChanged?.Invoke(this, new FFTCursorEventArgs(FFTCursorChangeEnum.Values, XCursor, double.NaN, _p2Value, double.NaN));
                }
            }
        }
        public string P3Value
        {
            get { return $"{_p3Value:0.####}"; }
            set
            {
                if (System.Double.TryParse(value.Replace("Hz", string.Empty), out double parsed))
                {
                    // Fixed range of 1 to 30 for every cursor kind; StepCursor uses this range
                    // only for the sideband cursor.
                    parsed = Math.Max(1, parsed);
                    _p3Value = Math.Min(30.0, parsed);
                    OnCursorChanged?.Invoke(this, new FFTCursorEventArgs(FFTCursorChangeEnum.Values, XCursor, double.NaN, double.NaN, _p3Value));
                }
            }
        }
        public ICommand CopyTableCommand { get; }
        #endregion

        #region Methods
        private void SetFields()
        {
            // P1 is hidden only for Peak. P2 also needs P1 and is hidden for Single and Marker. P3
            // is shown only for SidebandCursor. Any header a case does not assign keeps its
            // earlier text.
            ShowP1 = XCursor != FFTCursors.Peak;
            ShowP2 = ShowP1 && XCursor != FFTCursors.Single && XCursor != FFTCursors.Marker;
            ShowP3 = ShowP2 && (XCursor == FFTCursors.SidebandCursor);
            switch (XCursor)
            {
                case FFTCursors.Single:
                    P1Header = GetText("Frequency");
                    break;
                case FFTCursors.Bounded:
                    P1Header = GetText("Start");
                    P2Header = GetText("End");
                    break;
                case FFTCursors.Center:
                    P1Header = GetText("Center");
                    P2Header = GetText("FFTDeltacursorWidth");
                    break;
                case FFTCursors.HarmonicCursor:
                    P1Header = GetText("Fundamental");
                    P2Header = GetText("HarmonicCursors");
                    break;
                case FFTCursors.SidebandCursor:
                    P1Header = GetText("Center");
                    P2Header = GetText("FFTDeltacursorWidth");
                    P3Header = GetText("SidebandCursors");
                    break;
                case FFTCursors.Marker:
                    P1Header = GetText("Frequency");
                    break;
                default:
                    break;
            }
            // The Show and Header properties are plain auto-properties, so their notifications
            // must be raised by hand here.
            RaisePropertyChanged(nameof(ShowP1));
            RaisePropertyChanged(nameof(ShowP2));
            RaisePropertyChanged(nameof(ShowP3));
            RaisePropertyChanged(nameof(P1Header));
            RaisePropertyChanged(nameof(P2Header));
            RaisePropertyChanged(nameof(P3Header));
        }

        public string CursorsTitle
        {
            get { return _cursorsTitle; }
            set { SetProperty(ref _cursorsTitle, value); }
        }

        public DataView Cursors
        {
            get
            {
                // Each rebuild replaces _dataTable, so bindings must re-read this view when
                // Cursors is notified.
                return _dataTable.DefaultView;
            }
        }

        public CursorTableViewModel(IMvxTextProvider textProvider, IProgramSettings programSettings)
        {
            _textProvider = textProvider;
            _programSettings = programSettings;
            // With no settings object, the headers and the table are not refreshed on language or
            // decimal-places changes.
            if (_programSettings != null)
            {
                // Re-reads the headers and rebuilds the table so its column headers are generated
                // again in the new language.
                _programSettings.LanguageChanged += (sender, args) =>
                {
                    SetFields();
                    GenerateDataTable(CursorsTitle, _cursors);
                    RaisePropertyChanged(() => LocalizableString);
                };
                _programSettings.DecimalPlacesChanged += (sender, args) =>
                {
                    GenerateDataTable(CursorsTitle, _cursors);
                };
            }
            CopyTableCommand = new MvxCommand(CopyTable);
            _dataTable = new DataTable();
        }

        private void CopyTable()
        {
            Clipboard.Clear();
            Clipboard.SetText(GetTable());
        }

        /// <summary>
        /// Builds tab-separated text: the title, one line per visible parameter, then each table
        /// row with a tab after every cell. It also resets _noHeader as a side effect.
        /// </summary>
        public string GetTable()
        {
            var sb = new System.Text.StringBuilder();
            _noHeader = false;

            sb.AppendLine(CursorsTitle + "\t\t");
            if (ShowP1)
                sb.AppendLine(P1Header + "\t" + P1Value + "\t");
            if (ShowP2)
                sb.AppendLine(P2Header + "\t" + P2Value + "\t");
            if (ShowP3)
                sb.AppendLine(P3Header + "\t" + P3Value + "\t");

            foreach (DataRow row in _dataTable.Rows)
            {
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    sb.Append(row.ItemArray[i]?.ToString() + "\t");
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Looks up text only by key, with empty namespace and type names.
        /// </summary>
        private string GetText(string text) => _textProvider.GetText(string.Empty, string.Empty, text);

        /// <summary>
        /// The title is always stored. Null cursors gives an empty table and clears the stored
        /// list.
        /// </summary>
        public void GenerateDataTable(string title, List<(string Cursor, string Value)> cursors = null, bool noHeader = false)
        {
            try
            {
                CursorsTitle = title;
                _noHeader = noHeader;
                if (Active)
                {
                    lock (LockObject)
                    {
                        // A fresh table replaces the old one instead of being cleared. Its column
                        // names are localization keys that AutoGeneratingColumnCommand turns into
                        // headers.
                        _dataTable = new DataTable();
                        _dataTable.Columns.Clear();
                        _dataTable.Columns.Add("FFTCursorFrequency", typeof(string));
                        _dataTable.Columns.Add("FFTCursorLevel", typeof(string));

                        cursors?.ForEach(cursor => _dataTable.Rows.Add(cursor.Cursor, cursor.Value));
                    }
                }
                // Replays pass _cursors itself; clearing it first would empty the list being
                // copied.
                if (!ReferenceEquals(cursors, _cursors))
                {
                    _cursors.Clear();
                    cursors?.ForEach(_cursors.Add);
                }
            }
            finally
            {
                // Placed in finally so Cursors is notified even when the build throws; it is
                // raised on a thread-pool thread and any exception there is discarded.
                Task.Run(() => { try { RaisePropertyChanged(() => Cursors); } catch { } });
            }
        }

        public ICommand AutoGeneratingColumnCommand
        {
            get
            {
                // Created on first access and reused afterwards.
                return _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>((e) =>
                {
                    if (e is not DataGridAutoGeneratingColumnEventArgs eventArgs)
                        return;
                    // The header is blank when noHeader was requested; otherwise it is the
                    // localized column name.
                    eventArgs.Column.Header = _noHeader ? "" : _textProvider.GetText(string.Empty, string.Empty, eventArgs.PropertyName);
                }));
            }
        }

        /// <summary>
        /// Does not raise OnCursorChanged, so values passed in here are not echoed back. NaN means
        /// a parameter is unchanged. Values are taken without clamping, and only those that differ
        /// raise a notification.
        /// </summary>
        public void CursorChanged(FFTCursorEventArgs e)
        {
            if (e.CursorChange == FFTCursorChangeEnum.CursorType)
            {
                XCursor = e.Cursors;
                SetFields();
            }
            else if (e.CursorChange == FFTCursorChangeEnum.Values)
            {
                if (!double.IsNaN(e.P1) && (_p1Value != e.P1))
                {
                    _p1Value = e.P1;
                    RaisePropertyChanged(nameof(P1Value));
                }
                if (!double.IsNaN(e.P2) && (_p2Value != e.P2))
                {
                    _p2Value = e.P2;
                    RaisePropertyChanged(nameof(P2Value));
                }
                if (!double.IsNaN(e.P3) && (_p3Value != e.P3))
                {
                    _p3Value = e.P3;
                    RaisePropertyChanged(nameof(P3Value));
                }
            }
        }

        /// <summary>
        /// The TextBox Name must be "P1", "P2" or "P3" to match StepCursor; a positive Delta steps
        /// up.
        /// </summary>
        public void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;
            StepCursor(textBox.Name, e.Delta > 0);
        }

        /// <summary>
        /// P1 moves by Bandwidth, P2 by its minimal width, and P3 by 1. With a Bounded cursor, a
        /// bandwidth of 0.5 and P2 at 1.0, stepping down gives 0.0, which is clamped back to 1.0.
        /// An unknown tag still raises the event, with all three values NaN.
        /// </summary>
        public void StepCursor(string tag, bool up)
        {
            bool p1Changed = false;
            bool p2Changed = false;
            bool p3Changed = false;
            switch (tag)
            {
                case "P1":
                    {
                        var valueF = _p1Value + (up ? FFTService.Bandwidth : -FFTService.Bandwidth);
                        valueF = Math.Max(FFTService.Bandwidth, valueF);
                        _p1Value = Math.Min(FFTService.LastFrequency, valueF);
                        p1Changed = true;
                    }
                    break;
                case "P2":
                    {
                        var mininimalWidth = (XCursor == FFTCursors.HarmonicCursor) ? 1 : FFTService.Bandwidth;
                        if (XCursor == FFTCursors.Bounded || XCursor == FFTCursors.Center)
                            mininimalWidth *= 2;
                        var valueF = _p2Value + (up ? mininimalWidth : -mininimalWidth);
                        valueF = Math.Max(mininimalWidth, valueF);
                        _p2Value = Math.Min((XCursor == FFTCursors.HarmonicCursor) ? 20 : FFTService.LastFrequency, valueF);
                        p2Changed = true;
                    }
                    break;
                case "P3":
                    {
                        var valueF = _p3Value + (up ? 1 : -1);
                        // Outside sideband mode, P3 is clamped to the range Bandwidth to
                        // LastFrequency instead of 1 to 30.
                        valueF = Math.Max((XCursor == FFTCursors.SidebandCursor) ? 1 : FFTService.Bandwidth, valueF);
                        _p3Value = Math.Min((XCursor == FFTCursors.SidebandCursor) ? 30 : FFTService.LastFrequency, valueF);
                        p3Changed = true;
                    }
                    break;
                default:
                    break;
            }
            // Listeners are notified before the bindings; values that did not change go out as
            // NaN.
            OnCursorChanged?.Invoke(this, new FFTCursorEventArgs(FFTCursorChangeEnum.Values, XCursor, p1Changed ? _p1Value : double.NaN, p2Changed ? _p2Value : double.NaN, p3Changed ? _p3Value : double.NaN));
            if (p1Changed) RaisePropertyChanged(nameof(P1Value));
            if (p2Changed) RaisePropertyChanged(nameof(P2Value));
            if (p3Changed) RaisePropertyChanged(nameof(P3Value));
        }
        #endregion
    }
}
