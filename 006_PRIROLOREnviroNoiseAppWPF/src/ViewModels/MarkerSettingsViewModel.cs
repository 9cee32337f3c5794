/*
 * Backs a WPF marker settings grid by building a DataTable of the marker service's markers (name,
 * colour, type, numeric shortcut) and exposing its DataView, plus commands to add, rename, retype,
 * recolour, clear and delete markers. Each edit is handed to the marker service. The table is
 * rebuilt by GenerateTable when the service reports a "Markers" change, when the language changes,
 * or when a rename is declined. Each rebuild replaces the table, keeps the grid's sort and
 * restores the selection by marker name, so that name is the state shared by SelectedRow, the
 * rebuild and the commands. Plot playback disables deleting, clearing and recolouring, while the
 * project's busy and loaded state drives AddMarkerEnabled.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using DORRIBEX.Shared.WPF.Helpers;
using PRIROLOR.Platform.Presentation.WPFStyles;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Enums;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    public class MarkerSettingsViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Stays true until the first GenerateTable finishes, so the first build never falls back
        /// to selecting the first row.
        /// </summary>
        private bool _firstLoad = true;
        private readonly IProjectService _projectService;

        public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

        public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }

        public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

        public MarkerSettingsViewModel(IProjectService projectService, IMvxTextProvider textProvider, IMarkerService markerService, IPlotService plotService, IHelpService helpService)
        {
            // A null project service leaves every service field unset, no table built and no
            // events subscribed.
            if (projectService == null) return;
            _markerService = markerService;
            _projectService = projectService;
            _plotService = plotService;
            _textProvider = textProvider;
            _helpService = helpService;

            var settings = MvvmCross.Mvx.IoCProvider.Resolve<IProgramSettings>();
            // Rebuilding on a language change refreshes the localized marker type names in
            // MarkerTypes. Raising "Markers" lets the grid rebind.
            settings.LanguageChanged += (sender, args) => GenerateTable();

            // Must exist before GenerateTable, whose first step reads Markers, which dereferences
            // this table.
            _dataTable = new System.Data.DataTable();
            GenerateTable();
            _markerService.PropertyChanged += _markerService_PropertyChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
            _plotService.IsPlayingUpdated += plotServiceIsPlayingUpdated;
        }

        private void plotServiceIsPlayingUpdated(object sender, EventArgs e)
        {
            // Mirrors the plot service's state. While it is true, the colour dialog in
            // MouseUpCommand is blocked.
            if (IsPlaying != _plotService.IsPlaying) IsPlaying = _plotService.IsPlaying;
        }

        private void _projectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Recomputed on every project property change, whatever its name: enabled only when a
            // project is loaded and the service is not busy.
            AddMarkerEnabled = !_projectService.IsBusy && _projectService.CurrentProject != null;
        }

        private void _markerService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to the marker list itself rebuilds the table. Other marker service
            // notifications are ignored.
            switch (e.PropertyName)
            {
                case "Markers":
                    GenerateTable();
                    break;
            }
        }

        private readonly IMarkerService _markerService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IPlotService _plotService;
        private readonly IHelpService _helpService;

        private DataTable _dataTable;
        private string _localizableString;
        private bool _isPlaying;
        private bool _isExpanded = false;
        private string _selectedMarkerName = null;

        /// <summary>
        /// Returns the view of whatever table GenerateTable built last. Each rebuild yields a new
        /// view, which is why the sort is carried over and "Markers" is raised afterwards.
        /// </summary>
        public DataView Markers { get => _dataTable.DefaultView; }


        private DataRowView _selectedRow;
        public DataRowView SelectedRow
        {
            get => _selectedRow;
            set
            {
                // Besides the row, the marker name from column 0 is kept, because rebuilds discard
                // every DataRowView and the name is how the selection is found again.
                SetProperty(ref _selectedRow, value);
                if (_selectedRow != null)
                    _selectedMarkerName = (string)_selectedRow.Row.ItemArray[0];
                else _selectedMarkerName = null;
            }
        }

        /// <summary>
        /// Builds a fresh table rather than editing rows in place. The first nine markers get
        /// shortcuts "1" to "9", the tenth gets "0", and later ones get none. Tracing the
        /// pre-increment: marker 1 gives 1 &lt; 10, so "1"; marker 10 gives 10 == 10, so "0";
        /// marker 11 gives "".
        /// </summary>
        private void GenerateTable()
        {
            // Captured before the table is replaced, since the new table's view starts unsorted.
            var sortDataColumns = Markers?.Sort;
            _dataTable = new DataTable();
            _dataTable.Columns.Clear();
            _dataTable.Rows.Clear();
            _dataTable.Columns.Add("Name");
            _dataTable.Columns.Add("Color");
            _dataTable.Columns.Add("Function");
            _dataTable.Columns.Add("Shortcut");

            // Without a current project the table keeps its columns but has no rows, and adding is
            // disabled.
            if (_projectService.CurrentProject != null)
            {
                var shortcut = 0;
                foreach (var marker in _markerService.Markers)
                {
                    _dataTable.Rows.Add(
                        marker.Name,
                        marker.MarkerBrush.ToOxyColor().ConvertToString (),
                        marker.MarkerType.ToString (),
                        ++shortcut < 10 ? shortcut.ToString () : shortcut == 10 ? "0" : "");
                }
                AddMarkerEnabled = !_projectService.IsBusy;
            }
            else
            {
                AddMarkerEnabled = false;
            }
            // Rebuilt on every call so the names follow the current language. The first three
            // types are looked up with "Sound" appended to the enum name; the others use the enum
            // name alone.
            MarkerTypes = new MvxObservableCollection<MarkerTypeEntry>();
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Sound, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Sound.ToString () + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.SoundRecord, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.SoundRecord.ToString() + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.User, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.User.ToString() + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.VoiceMemo, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.VoiceMemo.ToString ()) });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.SpectrumIndicator, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.SpectrumIndicator.ToString()) });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Exclude, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Exclude.ToString()) });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Background, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Background.ToString()) });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Residual, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Residual.ToString()) });
            // Undocumented feature - we don't want the auto sorting to be lost for example when language changed or marker renamed
            if (!string.IsNullOrEmpty(sortDataColumns)) Markers.Sort = sortDataColumns;
            // An empty table leaves SelectedRow as it was.
            if (Markers.Count > 0)
            {
                // Selection rule: reselect the row whose name matches _selectedMarkerName. If none
                // matches, or no name is remembered, select the first row, except on the first
                // load.
                bool wasSelectedReset = false;
                if (!string.IsNullOrEmpty(_selectedMarkerName))
                {
                    foreach (var o in this.Markers)
                    {
                        var dataRow = o as DataRowView;
                        var name = (string)dataRow?.Row.ItemArray[0];
                        if (_selectedMarkerName.Equals(name))
                        {
                            SelectedRow = dataRow;
                            wasSelectedReset = true;
                            break;
                        }
                    }
                }
                if ((SelectedRow == null || !wasSelectedReset) && !_firstLoad)
                    SelectedRow = Markers[0];
            }
            _firstLoad = false;
            // While a rename is running, the notification is held back so the grid does not rebind
            // and lose its focus.
            if (!_dontLooseFocusInGrid)
                RaisePropertyChanged("Markers");
        }

        public MvxObservableCollection<MarkerTypeEntry> MarkerTypes { get; set; }

        /// <summary>
        /// Reads the marker name from column 0 of the grid's current row and passes Color.Empty
        /// with the chosen type to ChangeMarker. The wait cursor covers only that call.
        /// </summary>
        public void TypeChanged(BKDataGrid dataGrid, object newItem)
        {
            var activeRow = (DataRowView)dataGrid.CurrentCell.Item;
            var row = activeRow.Row;
            // MarkerTypeEntry stores the type as a short, so it is cast back to BKMarkerType here.
            var markerType = (BKMarkerType)(newItem as MarkerTypeEntry).MarkerType;
            Mouse.OverrideCursor = Cursors.Wait;
            _markerService.ChangeMarker(row.ItemArray[0] as string, Color.Empty, markerType);
            Mouse.OverrideCursor = null;
        }

        public void NameChanged(BKDataGrid dataGrid, string newName)
        {
            var activeRow = (DataRowView)dataGrid.CurrentCell.Item;
            var row = activeRow.Row;
            var oldName = row?.ItemArray [0] as string;

            // Empty names and unchanged names are ignored before anything is queued.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName.Equals(newName)) return;
            // Queued on the main window's dispatcher, so the rename runs after the current grid
            // handler has returned.
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Set before RenameMarker, whose marker-list change rebuilds the table, so that
                // rebuild keeps the grid's focus.
                _dontLooseFocusInGrid = true;
                if (_markerService.Markers.Any(m => m.Name.Equals(newName)))
                {
                    // Cleared before the prompt, so that declining lets GenerateTable raise
                    // "Markers" and the grid drops the typed name.
                    _dontLooseFocusInGrid = false;
                    // An existing marker with the new name needs a Yes, formatted with the old and
                    // new names. No is also the default answer.
                    if (EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", "ConvertMarker"), oldName, newName), _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        GenerateTable();
                        return;
                    }
                }
                // Set before renaming so the rebuild it triggers reselects the renamed row.
                _selectedMarkerName = newName;
                Mouse.OverrideCursor = Cursors.Wait;
                _markerService.RenameMarker(oldName, newName);
                _dontLooseFocusInGrid = false;
                Mouse.OverrideCursor = null;
            }));
        }

        private bool _addMarkerEnabled;
        private int[] _customColors;

        private ICommand _autoGeneratingColumnCommand;
        public ICommand AutoGeneratingColumnCommand
        {
            get
            {
                return _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>(e =>
                {
                    var args = e as DataGridAutoGeneratingColumnEventArgs;
                    if (args == null) return;
                    // Each column header is localized with its column name as the key: Name,
                    // Color, Function or Shortcut.
                    args.Column.Header = _textProvider.GetText ("", "", args.PropertyName);
                }));
            }
        }

        private ICommand _addMarkerCommand;
        public ICommand AddMarkerCommand
        {
            get
            {
                // Has no CanExecute. Enabling is left to the separately bound AddMarkerEnabled.
                return _addMarkerCommand ?? (_addMarkerCommand = new MvxCommand<object>(e =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    _markerService.AddMarkerType();
                    Mouse.OverrideCursor = null;
                }));
            }
        }

        public bool AddMarkerEnabled { get => _addMarkerEnabled; set => SetProperty(ref _addMarkerEnabled, value); }

        private ICommand _mouseUpCommand;
        public ICommand MouseUpCommand
        {
            get
            {
                return _mouseUpCommand ?? (_mouseUpCommand = new MvxCommand<object>(e =>
                {
                    var mouseButtonEventArgs = e as MouseButtonEventArgs;
                    var dataGrid = ((RoutedEventArgs)mouseButtonEventArgs)?.Source as BKDataGrid;
                    // Nothing happens without a grid source and a selected row, or during
                    // playback.
                    if (mouseButtonEventArgs == null || dataGrid == null || SelectedRow == null || IsPlaying) return;
                    // Only a left click whose original source is a Rectangle opens the colour
                    // dialog.
                    if (mouseButtonEventArgs.ChangedButton == MouseButton.Left && mouseButtonEventArgs.OriginalSource is System.Windows.Shapes.Rectangle)
                    {
                        // First needs a marker whose name equals the remembered selection.
                        var selectedMarker = _markerService.Markers.First(m => m.Name.Equals(_selectedMarkerName));
                        // The dialog's custom colours are every distinct colour in use plus, in
                        // the last slot, the colour a new marker would get.
                        var usedColors = _markerService.Markers.Select(m => m.MarkerBrush).Distinct().ToList();
                        _customColors = new int[usedColors.Count + 1];
                        // ColorDialog custom colours are BGR integers, blue in the high byte. For
                        // example, R=255, G=128, B=0 gives 0*65536 + 128*256 + 255 = 33023
                        // (0x0080FF).
                        for (var i = 0; i < usedColors.Count; i++) _customColors[i] = usedColors[i].B * 256 * 256 + usedColors[i].G * 256 + usedColors[i].R;
                        var newColor = _markerService.GetNewMarkerBrush();
                        _customColors[usedColors.Count] = newColor.B * 256 * 256 + newColor.G * 256 + newColor.R;
                        var dlg = new System.Windows.Forms.ColorDialog();
                        dlg.Color = selectedMarker.MarkerBrush;
                        dlg.CustomColors = _customColors;
                        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            _customColors = dlg.CustomColors;
                            Mouse.OverrideCursor = Cursors.Wait;
                            // Only OK applies the colour. The marker's name and type are passed
                            // back unchanged.
                            _markerService.ChangeMarker(selectedMarker.Name, dlg.Color, selectedMarker.MarkerType);
                            Mouse.OverrideCursor = null;
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Set from outside. While it is true, the Delete key edits cell text instead of deleting
        /// the marker.
        /// </summary>
        public bool IsEditing { get; set; }
        private ICommand _deleteMarkerCommand;
        public ICommand DeleteMarkerCommand
        {
            get
            {
                // Disabled while the plot service is playing.
                return _deleteMarkerCommand ?? (_deleteMarkerCommand = new MvxCommand(() =>
                {
                    if (SelectedRow != null)
                    {
                        var name = (string)SelectedRow.Row.ItemArray[0];
                        // A marker that is in use needs a Yes before it is deleted, with No as the
                        // default.
                        if (_markerService.IsMarkerInUse(name))
                        {
                            if (EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", "DeleteMarkerInUse"), name), _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No) == MessageBoxResult.No) return;
                        }
                        // Forgetting the name makes the rebuild after deletion select the first
                        // remaining row.
                        _selectedMarkerName = null;
                        Mouse.OverrideCursor = Cursors.Wait;
                        _markerService.DeleteMarker(name);
                        Mouse.OverrideCursor = null;
                    }
                }, () => !_plotService.IsPlaying));
            }
        }

        private ICommand _clearMarkerCommand;
        public ICommand ClearMarkerCommand
        {
            get
            {
                // Disabled during playback. Unlike deleting, it keeps the remembered name, so the
                // same row stays selected after the rebuild.
                return _clearMarkerCommand ?? (_clearMarkerCommand = new MvxCommand(() =>
                {
                    if (SelectedRow != null)
                    {
                        var name = (string)SelectedRow.Row.ItemArray[0];
                        if (_markerService.IsMarkerInUse(name))
                        {
                            // The warning text differs depending on whether the current project
                            // has a selected calculation.
                            var textKey = _projectService?.CurrentProject?.SelectedCalculation != null ? "ClearMarkerInUseSelectedCalculation" : "ClearMarkerInUse";
                            if (EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", textKey), name), _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                                return;
                        }
                        Mouse.OverrideCursor = Cursors.Wait;
                        _markerService.ClearMarker(name);
                        Mouse.OverrideCursor = null;
                    }
                }, () => !_plotService.IsPlaying));
            }
        }

        private ICommand _previewKeyDown;
        public ICommand PreviewKeyDown => _previewKeyDown ?? (_previewKeyDown = new MvxCommand<object>(e =>
        {
            var keyEventArgs = e as KeyEventArgs;
            // Marks the key handled so the grid does not also process Delete.
            if (keyEventArgs != null && keyEventArgs.Key == Key.Delete && !IsEditing)
            {
                DeleteMarkerCommand.Execute(null);
                keyEventArgs.Handled = true;
            }
        }));

        /// <summary>
        /// One choice in the type dropdown: the enum value stored as a short and its localized
        /// display name.
        /// </summary>
        public class MarkerTypeEntry
        {
            public short MarkerType { get; set; }
            public string MarkerTypeName { get; set; }
            // The type's name as the table's Function column holds it.
            public string MarkerTypeId => ((BKMarkerType)MarkerType).ToString();
        }

        private ICommand clickHelpCommand;
        /// <summary>
        /// Opens the help topic for the marker settings window.
        /// </summary>
        public ICommand ClickHelpCommand => clickHelpCommand ?? (clickHelpCommand = new MvxCommand(() => _helpService.ShowHelp(HelpIdEnums.ENP_markersettings_window)));

        /// <summary>
        /// True only inside a queued rename while its marker-list rebuild runs, suppressing the
        /// "Markers" notification in GenerateTable.
        /// </summary>
        bool _dontLooseFocusInGrid = false;
    }
}
