/*
 * Presents the marker service's markers as a three-column DataTable (name, colour string, type)
 * for a data grid, and turns grid actions into marker service calls: rename, change type, pick a
 * colour, add and delete. The table is rebuilt from scratch whenever the marker service reports a
 * "Markers" change or the language changes. Each rebuild keeps the view's sort order and tries to
 * reselect the previously selected marker by name, falling back to the first row. Renaming and
 * deleting set _selectedMarkerName before calling the service, so the rebuild that follows lands
 * on the intended row. Adding is enabled only when a project with at least one measurement is
 * loaded and the project service is not busy.
 */
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Json;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using ColorDialog = System.Windows.Forms.ColorDialog;
using Cursors = System.Windows.Input.Cursors;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ColorHelper = DORRIBEX.Shared.Core.Helpers.ColorHelper;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    public class MarkerSettingsViewModel : MvxNotifyPropertyChanged
    {
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IMarkerService _markerService;

        /// <summary>
        /// Replaced by a new instance on every rebuild, so Markers returns a different view each
        /// time and the binding is told through RaisePropertyChanged("Markers").
        /// </summary>
        private DataTable _dataTable;
        private string _localizableString;

        /// <summary>
        /// Name from column 0 of the selected row; unlike _selectedRow it stays meaningful after
        /// the table it came from is discarded.
        /// </summary>
        private string _selectedMarkerName;
        private DataRowView _selectedRow;
        private ICommand _autoGeneratingColumnCommand;
        private ICommand _addMarkerCommand;
        private bool _addMarkerEnabled;
        /// <summary>
        /// Palette handed to the colour dialog, each entry packed as blue*65536 + green*256 + red.
        /// </summary>
        private int[] _customColors;
        private ICommand _mouseUpCommand;
        private ICommand _deleteMarkerCommand;
        private ICommand _previewKeyDown;

        public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

        public DataView Markers => _dataTable.DefaultView;

        public MarkerSettingsViewModel(IProjectService projectService, IMvxTextProvider textProvider, IMarkerService markerService)
        {
            // Without a project service nothing is set up here: no table, no service references
            // and no event subscriptions.
            if (projectService == null) { return; }

            _markerService = markerService;
            _projectService = projectService;
            _textProvider = textProvider;

            IProgramSettings programSettings = MvvmCross.Mvx.IoCProvider.Resolve<IProgramSettings>();
            // Column headers and marker type names come from the text provider, so a language
            // switch rebuilds everything.
            programSettings.LanguageChanged += (sender, args) => GenerateTable();

            // Created before the first GenerateTable so that Markers, read there to capture the
            // sort order, has a view to return.
            _dataTable = new DataTable();
            GenerateTable();

            _markerService.PropertyChanged += _markerService_PropertyChanged;
            _projectService.PropertyChanged += _projectService_PropertyChanged;
        }

        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any project property change recomputes the same condition GenerateTable uses.
            AddMarkerEnabled = !_projectService.IsBusy && _projectService.CurrentProject != null && _projectService.CurrentProject.Measurements.Count > 0;
        }

        private void _markerService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a "Markers" change rebuilds the table; all other property names are ignored.
            switch (e.PropertyName)
            {
                case "Markers": 
                    GenerateTable();
                    break;
            }
        }

        public bool IsExpanded { get; set; }

        public DataRowView SelectedRow
        {
            get => _selectedRow;
            set
            {
                SetProperty(ref _selectedRow, value);

                if (_selectedRow != null)
                {
                    // Column 0 holds the marker name, which is the key passed to every marker
                    // service call.
                    _selectedMarkerName = (string)_selectedRow.Row.ItemArray[0];
                }
                else
                {
                    _selectedMarkerName = null;
                }
            }
        }

        private void GenerateTable()
        {
            // The sort is read before the table is replaced because the new view starts unsorted;
            // a sort such as "Name DESC" is reapplied further down.
            string currentSortOrder = Markers?.Sort;
            _dataTable = new DataTable();
            _dataTable.Columns.Clear();
            _dataTable.Rows.Clear();

            _dataTable.Columns.Add("Name");
            _dataTable.Columns.Add("Color");
            _dataTable.Columns.Add("Function");

            // Without a project that has measurements the table keeps its columns but gets no
            // rows, even if the service holds markers.
            if (_projectService.CurrentProject != null && _projectService.CurrentProject.Measurements.Count > 0)
            {
                foreach (Marker m in _markerService.Markers)
                {
                    _dataTable.Rows.Add(m.Name, DataTypeExtensions.ConvertToString(ColorHelper.ToOxyColor(m.MarkerBrush)), m.MarkerType.ToString());
                }

                AddMarkerEnabled = !_projectService.IsBusy;
            }
            else
            {
                AddMarkerEnabled = false;
            }

            // Rebuilt each time so the names follow the current language; Noise, Bird and Wind
            // look up their enum name plus "Sound", the other two their plain enum name.
            MarkerTypes = new MvxObservableCollection<MarkerTypeEntry>();
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Noise, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Noise + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Bird, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Bird + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Wind, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Wind + "Sound") });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.BirdHour, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.BirdHour.ToString()) });
            MarkerTypes.Add(new MarkerTypeEntry() { MarkerType = (short)BKMarkerType.Ignore, MarkerTypeName = _textProvider.GetText("", "", BKMarkerType.Ignore.ToString()) });

            if (!string.IsNullOrEmpty(currentSortOrder))
            {
                Markers.Sort = currentSortOrder;
            }

            // With no rows, SelectedRow keeps whatever it held before.
            if (Markers.Count > 0)
            {
                bool selectionFound = false;
                if (!string.IsNullOrEmpty(_selectedMarkerName))
                { 
                    foreach (var marker in Markers)
                    {
                        DataRowView dataRowView = marker as DataRowView;
                        string markerName = (string)dataRowView?.Row.ItemArray[0];
                        if (_selectedMarkerName.Equals(markerName))
                        {
                            SelectedRow = dataRowView;
                            selectionFound = true;
                            break;
                        }
                    }
                }
                // The first row in the current sort order is the fallback when the remembered name
                // is gone, for example after a delete.
                if (SelectedRow == null || !selectionFound)
                { 
                    SelectedRow = Markers[0];
                }
            }

            RaisePropertyChanged("Markers");
        }

        public MvxObservableCollection<MarkerTypeEntry> MarkerTypes { get; set; }

        /// <summary>
        /// Acts on the row under the grid's current cell rather than SelectedRow, and does nothing
        /// while the project service is busy.
        /// </summary>
        public void TypeChanged(BKDataGrid dataGrid, object newItem)
        {
            if (_projectService.IsBusy) { return; }

            DataRowView row = (DataRowView)dataGrid.CurrentCell.Item;
            DataRow dataRow = row.Row;
            BKMarkerType type = (BKMarkerType)(newItem as MarkerTypeEntry).MarkerType;

            Mouse.OverrideCursor = Cursors.Wait;
            _markerService.ChangeMarker(dataRow.ItemArray[0] as string, Color.Empty, type);
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Empty names and unchanged names are ignored.
        /// </summary>
        public void NameChanged(BKDataGrid dataGrid, string newName)
        {
            DataRowView row = (DataRowView)dataGrid.CurrentCell.Item;
            DataRow dataRow = row.Row;
            string oldName = dataRow?.ItemArray[0] as string;
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName.Equals(newName))
            {
                return;
            }

            // The rename runs on the main window's dispatcher after a 100 ms delay instead of
            // inside the edit event; ConfigureAwait(true) keeps the continuation on the UI thread
            // that the message box and cursor need.
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(async () =>
            {
                await Task.Delay(100).ConfigureAwait(true);

                if (_markerService.Markers.Any(m => m.Name.Equals(newName)))
                {
                    MessageBoxResult msgResult = EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", "ConvertMarker"), oldName, newName), _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);
                    // Declining rebuilds the table so the edited cell shows the stored name again.
                    if (msgResult == MessageBoxResult.No) { GenerateTable(); return; }
                }

                // Set before the rename so the rebuild triggered by the service selects the
                // renamed row.
                _selectedMarkerName = newName;

                Mouse.OverrideCursor = Cursors.Wait;
                _markerService.RenameMarker(oldName, newName);
                Mouse.OverrideCursor = null;
            }));
        }

        /// <summary>
        /// Headers are localised with the column name as the text key: "Name", "Color" and
        /// "Function".
        /// </summary>
        public ICommand AutoGeneratingColumnCommand => _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>((e =>
                                                       {
                                                           DataGridAutoGeneratingColumnEventArgs args = e as DataGridAutoGeneratingColumnEventArgs;
                                                           if (args == null) { return; }
                                                           args.Column.Header = _textProvider.GetText("", "", args.PropertyName);
                                                       })));

        public ICommand AddMarkerCommand => _addMarkerCommand ?? (_addMarkerCommand = new MvxCommand<object>((e =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _markerService.AddMarkerType();
            Mouse.OverrideCursor = null;
        })));

        public bool AddMarkerEnabled { get => _addMarkerEnabled; set => SetProperty(ref _addMarkerEnabled, value); }

        public ICommand MouseUpCommand => _mouseUpCommand ?? (_mouseUpCommand = new MvxCommand<object>((e =>
        {
            MouseButtonEventArgs args = e as MouseButtonEventArgs;
            BKDataGrid dataGrid = ((RoutedEventArgs)args)?.Source as BKDataGrid;
            // A click only counts when it comes from the grid and a row is selected.
            if (args == null || dataGrid == null || SelectedRow == null)
            {
                return;
            }
            // If the left mouse button is clicked on a rectangle (ie a color) 
            if (args.ChangedButton == MouseButton.Left && args.OriginalSource is System.Windows.Shapes.Rectangle)
            {
                // The marker is found by the remembered selected name, not by the clicked element.
                Marker m = _markerService.Markers.First(m => m.Name.Equals(_selectedMarkerName));
                // One palette slot per distinct colour in use plus one for the service's next new
                // colour, so two distinct colours give an array of three.
                List<Color> systemColors = _markerService.Markers.Select(m => m.MarkerBrush).Distinct().ToList();
                _customColors = new int[systemColors.Count + 1];
                for (int i = 0; i < systemColors.Count; i++)
                {
                    // Packing example: pure red (255, 0, 0) gives 255 and pure blue (0, 0, 255)
                    // gives 16711680.
                    _customColors[i] = (systemColors[i].B * 256 * 256) + (systemColors[i].G * 256) + systemColors[i].R;
                }
                Color newColor = _markerService.GetNewMarkerBrush();
                _customColors[systemColors.Count] = (newColor.B * 256 * 256) + (newColor.G * 256) + newColor.R;

                ColorDialog colorDialog = new ColorDialog();
                colorDialog.Color = m.MarkerBrush;
                colorDialog.CustomColors = _customColors;
                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    _customColors = colorDialog.CustomColors;
                    Mouse.OverrideCursor = Cursors.Wait;
                    _markerService.ChangeMarker(m.Name, colorDialog.Color, m.MarkerType);
                    Mouse.OverrideCursor = null;
                }
            }
        })));

        public bool IsEditing { get; set; }
        
        /// <summary>
        /// Confirmation is asked only when the service reports the marker in use; clearing the
        /// remembered name makes the rebuild fall back to the first row.
        /// </summary>
        public ICommand DeleteMarkerCommand => _deleteMarkerCommand ?? (_deleteMarkerCommand = new MvxCommand<object>((e =>
        {
            if (SelectedRow != null)
            {
                string markerName = (string)SelectedRow.Row.ItemArray[0];
                if (_markerService.IsMarkerInUse(markerName))
                {
                    MessageBoxResult msgResult = EnvMessageBox.Show(MainWindow.TheMainWindow, string.Format(_textProvider.GetText("", "", "DeleteMarkerInUse"), markerName), _textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);
                    if (msgResult == MessageBoxResult.No) { return; }
                }

                _selectedMarkerName = null;

                Mouse.OverrideCursor = Cursors.Wait;
                _markerService.DeleteMarker(markerName);
                Mouse.OverrideCursor = null;
            }
        })));

        public ICommand PreviewKeyDown => _previewKeyDown ?? (_previewKeyDown = new MvxCommand<object>((e) =>
        {
            KeyEventArgs args = e as KeyEventArgs;
            if (args != null) 
            { 
                // Delete removes the selected marker only when no cell is being edited; marking
                // the event handled stops the grid from acting on the key itself.
                if ((args.Key == System.Windows.Input.Key.Delete) && !IsEditing) 
                {
                    DeleteMarkerCommand.Execute(null);
                    args.Handled = true;
                }
            }
        }));

        /// <summary>
        /// Combo box item pairing a BKMarkerType, stored as short and cast back in TypeChanged,
        /// with its localised name.
        /// </summary>
        public class MarkerTypeEntry
        {
            public short MarkerType { get; set; }

            public string MarkerTypeName { get; set; }
        }
    }
}
