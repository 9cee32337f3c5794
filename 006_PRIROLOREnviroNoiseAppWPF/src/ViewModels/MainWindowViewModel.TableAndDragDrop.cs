/*
 * Builds and labels the measurement table, maps its rows to measurement entries, and handles
 * renaming, drag-and-drop, annotation pasting, sorting, save state, project sharing and starting a
 * new project. Shared state ties this together: `_dataTable` and `_columnsData` describe the
 * columns, `_rowObjects` maps each `DataRow` to its `MeasurementListEntry`, `MeasurementData`
 * holds the row views the grid shows, and `ProgramSettings.HiddenMeasurementTableParameters` holds
 * the ids of hidden columns. Measurements travel in drag data as one string of measurement folders
 * joined by '*', which `CreateDataObject` writes and the drag-over handlers split again.
 * `OnSorting` and `OnSorted` hold `_ignoreSelectionChanged` true between the start and end of a
 * grid sort.
 */
using System.IO;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using ParameterColumnData = DORRIBEX.Shared.WPF.ViewModels.ParameterColumnData;
using DORRIBEX.Shared.WPF.Views;
using Velopack;
using static DORRIBEX.Shared.Core.Models.IProject;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    #pragma warning disable CA1416
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Labels the grid column at `currIndex` and then advances the index by one, so the grid
        /// must already hold a column at every index passed in. Index 1 gets no context-menu entry
        /// and keeps its visibility, so it can never be hidden by the user.
        /// </summary>
        private void AddHeader(string name, string localName, ref int currIndex, string sortField, string columnHeader = null)
        {
            if (currIndex != 1)
            {
                var rightClickMenu = new RightClickItemViewModel
                {
                    Header = localName,
                    Id = name,
                    IsChecked = !ProgramSettings.HiddenMeasurementTableParameters.Contains(name),
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    IsSetup = false,
                    IsMetadata = false
                };
                // Every toggle of the entry goes through `TableContextMenuItemChanged`, which
                // updates the hidden list and the column.
                rightClickMenu.MenuCheckedChanged += (s, _) => { TableContextMenuItemChanged(s); };
                HiddenTableItems.Add(rightClickMenu);
                // The entry starts checked unless its id is in the hidden list, so the column's
                // initial visibility matches the saved setting.
                DataGrid.Columns[currIndex].Visibility = rightClickMenu.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            }

            // This is a substring test. For example, a `sortField` of "Name DESC" with name "Name"
            // marks the column as sorted Descending, and without "DESC" it is marked Ascending.
            if (sortField.Contains(name))
            {
                DataGrid.Columns[currIndex].SortDirection = (sortField.Contains("DESC") ? ListSortDirection.Descending : ListSortDirection.Ascending);
            }
            
            DataGrid.Columns[currIndex++].Header = columnHeader ?? localName;
        }

        /// <summary>
        /// Keeps the hidden-column list in step with the menu entry. Unchecking adds the id only if
        /// it is absent, so the list never gets duplicates, and checking removes it.
        /// </summary>
        private void TableContextMenuItemChanged(object sender)
        {
            if (sender is RightClickItemViewModel { } item)
            {
                if (!item.IsChecked && !ProgramSettings.HiddenMeasurementTableParameters.Contains(item.Id))
                {
                    ProgramSettings.HiddenMeasurementTableParameters.Add(item.Id);
                }
                else if (item.IsChecked)
                {
                    ProgramSettings.HiddenMeasurementTableParameters.Remove(item.Id);
                }

                // The column is the first one whose `SortMemberPath` starts with the id. If none
                // matches, only the setting changes.
                var col = DataGrid.Columns.FirstOrDefault(c => c.SortMemberPath.ToString().StartsWith(item.Id));
                if (col != null) col.Visibility = ProgramSettings.HiddenMeasurementTableParameters.Contains(item.Id) ? Visibility.Collapsed : Visibility.Visible;

                // The hidden columns count as project data here, so every toggle marks the current
                // project as dirty.
                _projectService.CurrentProject.IsDirty = true;
            }
        }
        
        /// <summary>
        /// Registers a new data-table column and records its name, display name and grid index in
        /// `_columnsData`, then advances `currIndex`.
        /// </summary>
        private void AddColumn(string name, ref int currIndex, Type type, bool localizeName = true)
        {
            // Dots become commas before the text lookup and before the table column is named. For
            // example, "A.B" is stored and looked up as "A,B".
            name = name.Replace(".", ",");

            var localName = localizeName ? _textProvider.GetText("", "", name) : name;
            _columnsData.Add(new ParameterColumnData { Name = name, LocalName = localName, Index = currIndex++ });

            _dataTable.Columns.Add(name, type);
        }

        /// <summary>
        /// Matches a measurement by `StartTime` plus `SerialNumber`, not by reference. With no
        /// match, `FirstOrDefault` yields a pair with a null key, and the overload below then
        /// returns null.
        /// </summary>
        private DataRowView FindRowView(MeasurementListEntry measurement)
        {
            var found = _rowObjects.FirstOrDefault(x => x.Value.StartTime == measurement.StartTime && x.Value.SerialNumber == measurement.SerialNumber);

            return FindRowView(found.Key);
        }

        /// <summary>
        /// Scans `MeasurementData` for the view whose `Row` is the same instance as `dataRow`, and
        /// returns null when the row is null or absent.
        /// </summary>
        private DataRowView FindRowView(DataRow dataRow)
        {
            if (dataRow == null) return null;

            DataRowView found = null;

            // Just to make it work... Had to loop this way because linq didnt actually return anything if found.. despite when debugging
            for (int i = 0; i < MeasurementData.Count; i++) 
            {
                if (MeasurementData[i].Row == dataRow)
                {
                    found = MeasurementData[i];
                    break;
                }
            }

            return found;
        } 
        /// <summary>
        /// Reverse lookup from a grid row view to its entry, by `DataRow` reference. It returns
        /// null when the row is not in `_rowObjects`.
        /// </summary>
        private MeasurementListEntry FindMeasurement(DataRowView dataRowView) => _rowObjects.FirstOrDefault(x => x.Key == dataRowView.Row).Value;

        /// <summary>
        /// Handles a rename typed into the grid. It does nothing when there are no rows, the
        /// argument is not a `DataRowView`, or the previous name is empty or unchanged.
        /// </summary>
        public void NameChanged(object dataRowView, string newName)
        {
            if (_rowObjects.Keys.Count == 0 || dataRowView is not DataRowView rowView) return;

            // Column 3 of the row holds the measurement name shown before the edit.
            string prevName = rowView.Row.ItemArray[3].ToString();

            if (string.IsNullOrEmpty(prevName) || prevName.Equals(newName)) return;

            // Delay runs
            MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The wait cursor covers the deferred work and is cleared at its end.
                Mouse.OverrideCursor = Cursors.Wait;
                var found = _rowObjects.FirstOrDefault(x => x.Key == rowView.Row);

                if (found.Value != null)
                {
                    if (!string.IsNullOrEmpty(newName))
                    {
                        // A non-empty name is written to the measurement, the metadata is saved,
                        // and the project is marked dirty. Selection is then cleared and set again
                        // to the renamed row.
                        found.Value.Measurement.MeasurementName = newName;
                        _projectService.CurrentProject.SaveMetaData();
                        _projectService.CurrentProject.IsDirty = true;
                        SelectedMeasurements = new List<DataRowView>();
                        SelectedMeasurements = new List<DataRowView> { FindRowView(found.Key) };

                        _projectService.SignalCurrentMeasurementUpdated();
                    }
                    else
                    {
                        // An empty name is not stored. The table is rebuilt and the row is
                        // reselected by measurement identity, so the lookup does not depend on the
                        // old `DataRow` instance.
                        UpdateTable();
                        SelectedMeasurements = new List<DataRowView>();
                        SelectedMeasurements = new List<DataRowView> { FindRowView(found.Value) };
                    }
                }
                Mouse.OverrideCursor = null;
            }));
        }

        public ObservableCollection<TaskListEntry> Tasks { get => _tasks; set => SetProperty(ref _tasks, value); }


        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public ICommand TaskAreaDragOverCommand => _taskAreaDragOverCommand ?? (_taskAreaDragOverCommand = new(OnDragOver));
        private void OnDragOver(DragEventArgs e)
        {
            // Handled is set first, so every branch below leaves the event handled.
            e.Handled = true;

            if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);

                if (data != null)
                {
                    var measPaths = data.Split('*');
                    measPaths = measPaths.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    // Copy is offered unless every dropped folder already exists in the current
                    // project. For "*A*B" with A present and B new, the split gives [A, B] and the
                    // result is Copy. A payload of "" or "*" filters to an empty array, `All` is
                    // true, and the result is None.
                    e.Effects = measPaths.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths))
                        ? DragDropEffects.None
                        : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat) && _projectService.SelectedMeasurements.Count == 1)
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);

                if (data != null)
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            //External file drops, most likely
            else if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Source is SidebarGalleryView || e.Source is SidebarAnnotationView)
            {
                // Drags that start in the sidebar views are also checked here. When they carry no
                // file list, `CheckForFileDrops` sets None.
                CheckForFileDrops(e);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Returns true once it has set None: when there is no file list, or at the first file
        /// whose extension maps to annotation type 0. It returns false when every file maps to a
        /// non-zero type, leaving Copy. An empty list returns false without touching `Effects`.
        /// </summary>
        private static bool CheckForFileDrops(DragEventArgs e)
        {
            var filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (filenames == null)
            {
                e.Effects = DragDropEffects.None;
                return true;
            }
            foreach (var file in filenames)
            {
                // `GetExtension` keeps the leading dot, and that form is what gets mapped to an
                // annotation type.
                var dfolder = Path.GetExtension(file);
                var type = GeneralHelper.GetAnnotationTypeFromExtensionCore(dfolder);
                if (type != 0)
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return true;
                }
            }

            return false;
        }

        public ICommand MeasDragOverCommand => _measDragOverCommand ?? (_measDragOverCommand = new(MeasurementDragOver));
        /// <summary>
        /// Unlike the task area, this target accepts annotations whatever the selection count.
        /// Branches that return early leave `e.Handled` unchanged.
        /// </summary>
        private void MeasurementDragOver(DragEventArgs e)
        {
            if (e is null)
            {
                return;
            }

            // To localplace (from somewhere else)
            if (!e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                //If annotation is dragged on
                if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
                {
                    var data = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                    
                    if (data is null)
                    {
                        return;
                    }

                    e.Effects = DragDropEffects.Copy;
                }
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    if (CheckForFileDrops(e))
                    {
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            //To another project
            else
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);

                if (data != null)
                {
                    var measPaths = data.Split('*');
                    measPaths = measPaths.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    e.Effects = measPaths.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths))
                        ? DragDropEffects.None
                        : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }

            e.Handled = true;
        }

        public ICommand MeasListDragOverCommand => _measListDragOverCommand ?? (_measListDragOverCommand = new(MeasurementListDragOver));
        /// <summary>
        /// The measurement list accepts only measurement payloads, using the same
        /// all-already-present rule as the other targets.
        /// </summary>
        private void MeasurementListDragOver(DragEventArgs e)
        {
            // To localplace (from somewhere else)
            if (!e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                e.Effects = DragDropEffects.None;
            }
            //To another project
            else
            {
                var data = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);

                if (data != null)
                {
                    var measPaths = data.Split('*');
                    measPaths = measPaths.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                    e.Effects = measPaths.All(measPaths => _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == measPaths))
                        ? DragDropEffects.None
                        : DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Builds the drag payload from the selected grid items. Items that are not row views, or
        /// that have no entry, are skipped.
        /// </summary>
        public DataObject CreateDataObject(IList items)
        {
            var dataObject = new DataObject();

            if (items == null || items.Count == 0)
            {
                return dataObject;
            }

            // Starting from an empty string makes each join add a leading separator. Folders F1
            // then F2 give "*F1", then "*F1*F2". Receivers drop the empty piece when they split.
            var dropList = "";

            foreach (var item in items)
            {
                if (item is not DataRowView dataRowView)
                {
                    continue;
                }

                var measurement = FindMeasurement(dataRowView);

                if (measurement == null)
                    continue;

                dropList = string.Join("*",
                    dropList,
                    measurement.Measurement.MeasurementFolder);
            }
            // The data is set even when no item matched. The resulting empty string makes every
            // drag-over handler report None.
            dataObject.SetData(CopyPasteHelper.BaseMeasurementCopyFormat, dropList);

            return dataObject;
        }

        /// <summary>
        /// After measurements are pasted into the project, the measurement list is reloaded and the
        /// measurements tab is reinitialised, with `!IsEmpty` as the last argument.
        /// </summary>
        private void PastedMeasurementToProject(object sender, EventArgs e)
        {
            PopulateMeasurements();
            InitializeTabTask(MainViewModes.Measurements, false, !IsEmpty);
        }

        public ICommand PasteAnnotationToMeasurementCommand
        {
            get => _pasteAnnotationToMeasurementCommand ?? (_pasteAnnotationToMeasurementCommand =
                new MvxCommand<(string[], DataRowView)>(args => PasteAnnotationsToMeasurement(args.Item1, args.Item2)));
        }

        /// <summary>
        /// Pastes annotation paths into the measurement behind the target row. It returns when the
        /// paths are null, when there is no project or it has no measurements, or when the row has
        /// no entry.
        /// </summary>
        private void PasteAnnotationsToMeasurement(string[] allAnnotationsPaths, DataRowView dataRowView)
        {
            if (allAnnotationsPaths == null || _projectService.CurrentProject?.Measurements.Any() != true)
            {
                return;
            }

            var to = FindMeasurement(dataRowView)?.Measurement;

            if (to == null)
            {
                return;
            }

            foreach (var path in allAnnotationsPaths)
            {
                // The test is exact equality, so only Ctrl alone counts. Without it, paths the
                // measurement already contains are skipped, and with Ctrl held they are pasted
                // again.
                if (Keyboard.Modifiers != ModifierKeys.Control && CopyPasteService.ContainsAnnotation(to, path))
                {
                    continue;
                }

                CPService.PasteTryCutAnnotToMeasurement(path, to, CopyPasteDestinationType.Measurement);
            }
        }

        /// <summary>
        /// Mirrors the save/load object's state onto the UI. `CanSave` and `CanSaveAs` set the
        /// matching commands' can-execute state, and `Saving` drives the busy indicator.
        /// </summary>
        private void SaveAndLoad_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SaveAndLoadSLM.CanSave))
            {
                var slm = (SaveAndLoadSLM)sender;

                (ClickSaveCommand as CommandHandler)?.SetCanExecute(slm.CanSave);
            }
            else if (e.PropertyName == nameof(SaveAndLoadSLM.CanSaveAs))
            {
                var slm = (SaveAndLoadSLM)sender;

                (ClickSaveAsCommand as CommandHandler)?.SetCanExecute(slm.CanSaveAs);
            }
            else if (e.PropertyName == nameof(SaveAndLoadSLM.Saving))
            {
                if (((SaveAndLoadSLM)_saveAndLoad).Saving)
                {
                    BusyIndicationText = _textProvider.GetText("", "", "Saving");
                    _projectService.IsBusy = true;
                }
                else
                {
                    _projectService.IsBusy = false;
                    // When saving ends, the displayed name is refreshed from whatever name the
                    // project holds after the save.
                    ProjectName = _projectService.CurrentProject.Name;
                }
            }
        }

        public ICommand SortingCommand => _sortingCommand ?? (_sortingCommand = new MvxCommand<DataGridSortingEventArgs>(OnSorting));
        /// <summary>
        /// Raises the flag that is held until `OnSorted` clears it. Sorting by the IsSelected
        /// column first writes the current selection into that column, so the sort uses the current
        /// selection.
        /// </summary>
        private void OnSorting(DataGridSortingEventArgs e)
        {
            _ignoreSelectionChanged = true;

            if (e?.Column?.SortMemberPath == "IsSelected")
            {
                SyncIsSelectedColumn();
            }
        }

        /// <summary>
        /// Copies the current selection into the table's IsSelected column. It returns when there
        /// is no table or no such column.
        /// </summary>
        private void SyncIsSelectedColumn()
        {
            if (_dataTable == null || !_dataTable.Columns.Contains("IsSelected"))
            {
                return;
            }

            var selected = new HashSet<DataRow>();

            if (SelectedMeasurements != null)
            {
                foreach (var item in SelectedMeasurements)
                {
                    if (item is DataRowView drv && drv.Row != null)
                    {
                        selected.Add(drv.Row);
                    }
                }
            }

            foreach (DataRow row in _dataTable.Rows)
            {
                var isSelected = selected.Contains(row);

                // Only changed cells are written. A DBNull cell compares unequal to false, so it
                // is set to false.
                if (!Equals(row["IsSelected"], isSelected))
                {
                    row["IsSelected"] = isSelected;
                }
            }
        }

        public ICommand SortedCommand => _sortedCommand ?? (_sortedCommand = new CommandHandler(
            () => OnSorted(), true));
        /// <summary>
        /// Ends the sort window that `OnSorting` opened.
        /// </summary>
        private void OnSorted()
        {
            _ignoreSelectionChanged = false;
        }

        /// <summary>
        /// Packages the current project into a temporary file under a new GUID name with the .enp
        /// extension, then hands it to mail sending, reporting progress through an `OfficeTask` in
        /// the task list.
        /// </summary>
        private async void SendProject(string projectName, string password)
        {
            // The working directory is saved here and restored at the end, on both the failure and
            // the success path.
            var savecurrentDirectory = Directory.GetCurrentDirectory();
            var projectFileName = Guid.NewGuid().ToString() + ".enp";
            var fileName = Path.Combine(Path.GetTempPath(), projectFileName);
            var task = new OfficeTask()
            {
                Progress = 0,
                Name = GetText("PreparingProjectForSharing")
            };

            AddTask(task, false, false);
            task.Status = OfficeTask.StatusTypes.Running;

            // `ConfigureAwait(true)` resumes on the calling context, where the task status and the
            // message box below are updated.
            var pathToProject = await _saveAndLoad.PrepareProjectForTransferAsync(_projectService.CurrentProject, password, fileName, task).ConfigureAwait(true);

            task.Name = GetText("ProjectShareDone");
            // An empty returned path counts as failure. Either way, progress ends at 100.
            task.Status = string.IsNullOrEmpty(pathToProject) ? OfficeTask.StatusTypes.Failure : OfficeTask.StatusTypes.Success;
            task.Progress = 100;

            if (string.IsNullOrEmpty(pathToProject))
            {
                EnvMessageBox.Show(GetText("UnexpectedExceptionDuringPrepare"),
                    GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
            }
            else
            {
                // Because of `ConfigureAwait(false)`, the delete and directory restore that follow
                // may run off the UI thread.
                await SendFileTo.SendMailAsync(GetText("AppNameEnviroNoisePartner"), projectName, pathToProject).ConfigureAwait(false);
            }
            // The temporary file is deleted after either outcome, and `File.Delete` does not throw
            // if the file is absent.
            File.Delete(fileName);
            Directory.SetCurrentDirectory(savecurrentDirectory);
        }

        private void ReportAffectingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The preview is rebuilt only when the taskbar's selected index is 3.
            if(TaskbarSelectedIndex == 3)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Raises the change notification for `SelectedTabTask` through `InvokeOnMainThreadAsync`,
        /// passing true as the second argument.
        /// </summary>
        private Task RaiseSelectedTabTaskChangedAsync() => InvokeOnMainThreadAsync(() => { RaisePropertyChanged(nameof(SelectedTabTask)); }, true);

        /// <summary>
        /// Remove and Export are enabled exactly when the view model is not busy.
        /// </summary>
        private void UpdateCommandsCanExecute()
        {
            (RemoveMeasurementCommand as CommandHandler)?.SetCanExecute(!IsBusy);
            (ClickExportCommand as CommandHandler)?.SetCanExecute(!IsBusy);
        }

        /// <summary>
        /// Starts a new project. Clicks are ignored while busy, and the command stays disabled
        /// while it runs, so it cannot start twice.
        /// </summary>
        private void OnClickCreateNew()
        {
            if (IsBusy)
            {
                return;
            }

            (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(false);

            // When `HandleUnsavedChanges` returns false, the current project is left untouched and
            // the command is re-enabled.
            if (!HandleUnsavedChanges())
            {
                (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(true);
            }
            else
            {
                // Otherwise temp data is deleted, the project is cleared, the multi-instrument
                // check reruns with false and null, and `IsMultiProject` is re-announced before
                // the command is enabled again.
                DeleteTempProjectData();
                ClearProject();
                CheckMultiInstrumentProject(false, null);
                RaisePropertyChanged(nameof(IsMultiProject));
                (ClickCreateNewCommand as CommandHandler)?.SetCanExecute(true);
            }
        }
    }
}
