/*
 * Provides the main window's file commands: opening, saving, creating and saving-as projects,
 * importing from an instrument or a network store, and exporting. Each command is built lazily on
 * first read and cached in its backing field, and most return early while IsBusy is set. Open and
 * create-new ask HandleUnsavedChanges first and then call TheMainWindow_Activated on every path
 * except the busy one. Import resets the project with ClearProject, selects a project or
 * measurements on an EnvImportViewModel, queues a MeasurementImportTask, and rebuilds the
 * measurement list from the FinishedImporting handler. Helpers compare multi-instrument projects
 * against saved measurements, copy markers between measurements, and manage marker and temporary
 * files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using ProjectArchiver = DORRIBEX.Shared.WPF.Models.ProjectArchiver;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        #region public commands

        /// <summary>
        /// The command is created on first access and stored in _clickOpenCommand, so later reads
        /// return the same instance.
        /// </summary>
        public ICommand ClickOpenCommand => _clickOpenCommand ?? (_clickOpenCommand = new CommandHandler(() =>
        {
            if (IsBusy) return;
            // When HandleUnsavedChanges returns false, the open is abandoned, but the window
            // activation handler still runs just as it does after a normal open.
            if (!HandleUnsavedChanges())
            {
                TheMainWindow_Activated(this, EventArgs.Empty);

                return;
            }

            // The dialog starts in the configured project folder only if that folder exists;
            // otherwise an empty initial directory is passed.
            var dialog = new Microsoft.Win32.OpenFileDialog()
            {
                InitialDirectory = Directory.Exists(_programSettings.ProjectFolder) ? BrowserHelper.EnsureNameIsFolder(_programSettings.ProjectFolder) : "",
                Filter = _textProvider.GetText("", "", "EnviroNoiseOfficeFilter"),
                DefaultExt = "*.enp"
            };
            // The main window is disabled while the modal dialog is shown and re-enabled once
            // ShowDialog returns, whatever the user chose.
            MainWindow.TheMainWindow.IsEnabled = false;
            bool? result = dialog.ShowDialog();
            MainWindow.TheMainWindow.IsEnabled = true;
            if (result == true)
            {
                // Temporary project data is deleted only after the user has picked a file, so
                // cancelling leaves the current project's data in place.
                DeleteTempProjectData();

                OpenProject(dialog.FileName);
            }

            TheMainWindow_Activated(this, EventArgs.Empty);
        }, true));

        private void SourceFileDialogHelpRequest(object sender, EventArgs e)
        {
            _helpService.ShowHelp();
        }

        public ICommand ClickSaveCommand => _clickSaveCommand ?? (_clickSaveCommand = new CommandHandler(() =>
        {
            if (IsBusy) return;
            // The project's own Save runs before the archive save; the cast throws
            // InvalidCastException if _saveAndLoad is not a SaveAndLoadSLM.
            _projectService.CurrentProject.Save();
            ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject, _textProvider.GetText("", "", "EnviroNoiseOfficeFilter"), "*.enp", false, _projectService, true, MainWindow.TheMainWindow);
        }, true));

        /// <summary>
        /// Returns the serial keys of instruments in a multi-instrument project that have at least
        /// one measurement missing here, and sets the tooltip and status text to match. Example:
        /// instrument "123" has measurements "1" and "2", and only number 1 with the same start
        /// time is loaded. Then "123" is listed, unless alreadyConnectedList holds it or a current
        /// project measurement's serial ends with "123".
        /// </summary>
        private Collection<string> CheckMultiInstrumentProject(bool doMessage = true, List<string> alreadyConnectedList = null)
        {
            var missingMeasurements = new Collection<string>();
            // A single-instrument project clears the tooltip and text and returns an empty
            // collection, with no prompt.
            if (!IsMultiProject)
            {
                MultiProjectTooltip = null;
                MultiProjectText = string.Empty;
                return missingMeasurements;
            }

            var measurements = Measurements;

            var fullProject = _multiProjectService.ReadProjectMeasurements(_projectService.CurrentProject.SettingsFile);
            foreach (var instrument in fullProject.Measurements)
            {
                foreach (var meas in instrument.Value)
                {
                    // A loaded measurement matches only when its serial without type equals the
                    // instrument key, its number as text equals the saved name, and its start time
                    // equals the saved creation time.
                    var measInProject = (from x in measurements
                                         where x?.Measurement?.InstrumentName?.NoTypeSerialNumber == instrument.Key
                                               && x.MeasurementNumber.ToString() == meas.Name
                                               && x.StartTime == meas.CreationTime
                                         select x).FirstOrDefault();
                    // The serial suffix test does not depend on the measurement being checked, so
                    // one matching project measurement exempts the whole instrument.
                    if (measInProject == null && (alreadyConnectedList == null || !alreadyConnectedList.Contains(instrument.Key)) &&
                        !_projectService.CurrentProject.Measurements.Any(m => m.SerialNumber.EndsWith(instrument.Key)))
                    {
                        missingMeasurements.Add(instrument.Key);
                        // Once one measurement of an instrument is missing, the remaining ones are
                        // skipped, so each key is added at most once.
                        break;
                    }
                }
            }
            if (missingMeasurements.Count > 0)
            {
                // Aggregate gives ", A, B" for keys A and B; trimming commas and spaces from both
                // ends yields "A, B".
                string mList = missingMeasurements.Aggregate(string.Empty, (current, s) => current + ", " + s).Trim(',', ' ');
                MultiProjectTooltip = string.Format(GetText("MissingMeasurementsTooltip"), mList);
                MultiProjectText = GetText("Partial");
                if (doMessage)
                {
                    string message = string.Format(GetText("MissingInstruments"), mList);

                    // IsPreventingActive is true only while the message box is open and is reset
                    // as soon as it closes.
                    IsPreventingActive = true;
                    // The prompt is owned by the instrument selection window when that window
                    // exists, otherwise by the main window.
                    if (EnvSelectInstrumentView.EnvSelectInstrumentViewWindow != null)
                    {
                        // Answering No empties the list, so the caller sees nothing missing;
                        // answering Yes returns the keys unchanged.
                        if (DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(EnvSelectInstrumentView.EnvSelectInstrumentViewWindow, message, GetText("MultiInstrumentProject"), MessageBoxButton.YesNo, BKMessageBoxIcons.Asterisk) == MessageBoxResult.No)
                            missingMeasurements.Clear();
                    }
                    else
                    {
                        if (DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(MainWindow.TheMainWindow, message, GetText("MultiInstrumentProject"), MessageBoxButton.YesNo, BKMessageBoxIcons.Asterisk) == MessageBoxResult.No)
                            missingMeasurements.Clear();
                    }
                    IsPreventingActive = false;
                }
            }
            else
            {
                // When nothing is missing the text becomes null, whereas the single-instrument
                // branch above sets an empty string.
                MultiProjectTooltip = null;
                MultiProjectText = null;
            }

            return missingMeasurements;
        }

        /// <summary>
        /// Duplication runs for every measurement before any recalculation, so the second loop
        /// saves and recalculates each measurement with all copied markers already attached.
        /// </summary>
        private void MergeMarkers()
        {
            foreach (var meas in Measurements)
            {
                DuplicateMarkers(meas.Measurement.Markers, meas.Measurement.Id);
            }
            foreach (var meas in Measurements)
            {
                MarkerCalculation.SaveMarkersForCurrentScope(meas.Measurement, _markerService.Markers);
                MarkerCalculation.LoadAndCalculateMarkers(meas.Measurement, null, null, null, null, null, false);
            }

        }

        /// <summary>
        /// Copies user markers from the measurement with id fromMeasurement to every other
        /// non-single measurement whose time span fully contains them. LceqCalculation, Assessment
        /// and DataViewer markers are never copied.
        /// </summary>
        private void DuplicateMarkers(List<Marker> markers, Guid fromMeasurement)
        {
            var filteredMarkers = markers.Where(x => x.MarkerType != BKMarkerType.LceqCalculation && x.MarkerType != BKMarkerType.Assessment
                                                                    && x.MarkerType != BKMarkerType.DataViewer).ToList();
            if (!filteredMarkers.Any()) return;
            foreach (var m in Measurements)
            {
                if (m.Measurement.IsSingle || m.Measurement.Id == fromMeasurement)
                {
                    continue;
                }
                foreach (var marker in filteredMarkers)
                {
                    // Example: a measurement starts at 10:00 and runs one hour; a marker from
                    // 10:30 to 11:15 ends after 11:00 and is skipped.
                    if (marker.StartTime < m.StartTime || marker.EndTime > m.StartTime + m.ElapsedTime)
                    {
                        continue;
                    }
                    // A marker with the same type, name, start and end already on the target is
                    // not added again, so repeated merges do not create duplicates.
                    if (m.Measurement.Markers.Any(mm => mm.MarkerType == marker.MarkerType && mm.Name == marker.Name && mm.StartTime == marker.StartTime && mm.EndTime == marker.EndTime))
                    {
                        continue;
                    }
                    // The copy is tagged with the target measurement's serial number and keeps the
                    // source's times and brush.
                    var newMarker = new Marker()
                    {
                        Instrument = m.SerialNumber,
                        MarkerType = marker.MarkerType,
                        Name = marker.Name,
                        StartDateTimeOffset = marker.StartDateTimeOffset,
                        StartDateTimeOffsetHighRes = marker.StartDateTimeOffsetHighRes,
                        EndDateTimeOffset = marker.EndDateTimeOffset,
                        EndDateTimeOffsetHighRes = marker.EndDateTimeOffsetHighRes,
                        MarkerBrush = marker.MarkerBrush
                    };
                    _markerService.AddMarkerToMeasurement(m.Measurement, newMarker);
                }
            }
        }



        /// <summary>
        /// Each measurement is disposed before the collection is cleared; a null collection is
        /// skipped.
        /// </summary>
        private void ClearMeasurements()
        {
            Measurements?.ForEach(m => m.Measurement.Dispose());
            Measurements?.Clear();
        }

        /// <summary>
        /// Deactivates the current project, clears annotations, measurements and the table, then
        /// installs a new untitled project seeded with the residual and background-sound settings
        /// from the program settings.
        /// </summary>
        internal void ClearProject()
        {
            if (_projectService?.CurrentProject != null)
                _projectService.CurrentProject.Active = false;
            _unattachedAnnotationService?.Clear();
            ClearMeasurements();
            UpdateTable();
            string untitled = _textProvider.GetText("", "", "Untitled");
            _projectService.CurrentProject = new Project(_saveAndLoad)
            {
                Name = untitled,
                Active = true,
                ResidualSettingsCorrectForResidual = _programSettings.ResidualSettingsCorrectForResidual,
                CalculateBackgroundSound = _programSettings.CalculateBackgroundSound
            };
            ProjectName = _projectService.CurrentProject.Name;
            // IsDirty is cleared after Save, so the fresh empty project counts as unchanged and no
            // unsaved-changes prompt follows.
            _projectService.CurrentProject.Save();
            _projectService.CurrentProject.IsDirty = false;
            ProjectArchiver.ProjectFolder = string.Empty;
            IsEmpty = true;
            // These notifications make bindings re-read the calculation and assessment lists for
            // the new project.
            RaisePropertyChanged("Calculations");
            RaisePropertyChanged("VisibleCalculations");
            RaisePropertyChanged("Assessments");
        }

        /// <summary>
        /// Leaves one ProcessID&lt;pid&gt;.dat file in the project's settings folder for this
        /// process and deletes every other ProcessID*.dat there. Example: for process 4321,
        /// ProcessID4321.dat is kept or created. Nothing happens when the folder is unknown or does
        /// not exist.
        /// </summary>
        private void SetProcessID()
        {
            var folder = Path.GetDirectoryName(_projectService?.CurrentProject?.SettingsFile);
            var f = Path.Combine(folder ?? string.Empty, $"ProcessID{Process.GetCurrentProcess().Id}.dat");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder, "ProcessID*.dat");
               
                foreach (var file in files)
                {
                    if (file == f)
                    {
                        continue;
                    }

                    // A file that cannot be deleted is left in place and the loop moves on to the
                    // next one.
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // ignored
                    }

                }

                if (!File.Exists(f))
                    File.Create(f);
            }

        }

        /// <summary>
        /// Crash handling is suppressed and the crashed-projects view, if any, is closed before the
        /// import task is queued.
        /// </summary>
        public void Import2250Data(string path)
        {
            _suppressCrashHandling = true;
            _handleCrashedProjectsView?.Close();
            AddTask(new Import2250Data(path), false, false);
        }

        /// <summary>
        /// Writes the SVG text as UTF-8 to a new GUID-named file in the temp folder and returns its
        /// path; a null string produces an empty file.
        /// </summary>
        private string SaveTemporarySvgImage(string svg)
        {
            string filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".svg");
            if (File.Exists(filePath))
                File.Delete(filePath);
            using (Stream source = new MemoryStream(Encoding.UTF8.GetBytes(svg ?? "")))
            {
                using (Stream destination = new FileStream(filePath, FileMode.Create))
                {
                    source.Seek(0, SeekOrigin.Begin);
                    source.CopyTo(destination);
                }
            }

            return filePath;
        }

        /// <summary>
        /// Builds "&lt;settings folder&gt;\cache\&lt;fileName&gt;.docx" for the current project,
        /// creating the cache folder if it does not exist; for example, "report" becomes
        /// "cache\report.docx" beside the settings file.
        /// </summary>
        private string TempFileFullPath(string fileName)
        {
            var folder = Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile);
            var tempFolder = Path.Combine(folder, "cache");
            Directory.CreateDirectory(tempFolder);
            fileName += ".docx";

            return Path.Combine(tempFolder, fileName);
        }

        public ICommand ClickCreateNewCommand => _clickCreateNewCommand ?? (_clickCreateNewCommand = new CommandHandler(() =>
            {
                if (IsBusy) return;
                // This uses the same unsaved-changes guard as Open; the project is reset only when
                // the guard returns true.
                if (!HandleUnsavedChanges())
                {
                    TheMainWindow_Activated(this, EventArgs.Empty);
                    return;
                }

                ClearProject();
                TheMainWindow_Activated(this, EventArgs.Empty);
            }, true));

        public ICommand ClickSaveAsCommand => _clickSaveAsCommand ?? (_clickSaveAsCommand = new CommandHandler(() =>
        {
            if (IsBusy) return;
            SaveAs();
        }, true));

        /// <summary>
        /// The optional path is passed straight to SaveAndLoadSLM.SaveAs along with the filter,
        /// default extension and owner window.
        /// </summary>
        internal void SaveAs(string path = null)
        {
            ((SaveAndLoadSLM)_saveAndLoad).SaveAs(_projectService.CurrentProject, _textProvider.GetText("", "", "EnviroNoiseOfficeFilter"), "*.enp", _projectService, MainWindow.TheMainWindow, path);
        }

        public ICommand ClickImportCommand => _clickImportCommand ?? (_clickImportCommand = new CommandHandler(ClickImport, true));

        /// <summary>
        /// Copies the import view's MultiProjects flag onto the instrument selection window's view
        /// model, so _selectInstrumentWindow must be set when this event arrives.
        /// </summary>
        private void MultiProjectReact(EventPattern<MvxValueEventArgs<EnvImportViewModel.MultiProjectsInfo>> eventPattern)
        {
            _selectInstrumentWindow.ViewModel.ProjectMultiselectInProgress = eventPattern.EventArgs.Value.MultiProjects;
        }

        /// <summary>
        /// Resets the project, finds the project called projectName either on an instrument over
        /// WebXi or on a network store, and imports it. If no project has that name, TaskFailed is
        /// raised and nothing is imported.
        /// </summary>
        internal async Task Import(string uri, string projectName, bool fromInstrument = false)
        {
            ClearProject();
            var importViewModel = Mvx.IoCProvider.IoCConstruct<EnvImportViewModel>();
            // The import view is told to load up to 100 projects before the name lookup.
            importViewModel.NumberOfProjectsToLoad = 100;
            var task = new MeasurementImportTask(importViewModel);
            ImportMetadata projectToLoad;
            if (fromInstrument)
            {
                var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                // The uri is used as the host of an https address for the master WebXi connection.
                await webXiService.ConnectAsync(new Uri("https://" + uri));
                await importViewModel.RefreshTableCommandAsync();
                // The name comparison is exact, and the first project with that name is chosen.
                projectToLoad = importViewModel.Projects.FirstOrDefault(p => p.Name == projectName);
            }
            else
            {
                var nasService = Mvx.IoCProvider.Resolve<INASService>();
                nasService.NasPath = new Uri(uri);
                // The network store lookup uses the default cancellation token and takes the
                // project from the second item of the returned tuple.
                var projects = await nasService.GetSortedProjectsAsync(default, 10);
                projectToLoad = projects.Item2.FirstOrDefault(p => p.Name == projectName);
            }
            if (projectToLoad != null)
            {
                importViewModel.SelectedProject = projectToLoad;
                importViewModel.ImportCommand.Execute(null);
                AddTask(task, false, false);
                // When importing finishes, the handler disconnects from the instrument if one was
                // used, rebuilds the measurement list and restores the requested project name.
                importViewModel.FinishedImporting += async (sender, args) =>
                {
                    if (fromInstrument)
                    {
                        var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                        await webXiService.DisconnectAsync();
                    }

                    PopulateMeasurements();
                    ProjectName = projectName;
                };
            }
            else
            {
                // The instrument connection made above is closed before the failure is reported.
                if (fromInstrument)
                {
                    var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                    await webXiService.DisconnectAsync();
                }
                RaisePropertyChanged("TaskFailed");
            }
        }
        /// <summary>
        /// Imports single measurements into the current project without clearing it. A URL
        /// containing "$" is read as one measurement; any other URL is read as a node whose entries
        /// are all imported.
        /// </summary>
        internal async Task ImportMeasurement(string uri, string measurementURL, bool fromInstrument = false)
        {
            var importViewModel = Mvx.IoCProvider.IoCConstruct<EnvImportViewModel>();
            importViewModel.ShowMeasurements = true;
            var task = new MeasurementImportTask(importViewModel);
           
            if (fromInstrument)
            {
                var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                await webXiService.ConnectAsync(new Uri("https://" + uri));

                if (measurementURL.Contains("$"))
                {
                    importViewModel.SelectedMeasurement =
                        await webXiService.ReadSingleMeasurementDataAsync(measurementURL, new CancellationTokenSource().Token);

                    // The result that was just read is replaced by a new MeasurementMetadataEx
                    // that copies its times, number and paths and is marked valid and loaded at
                    // index 0.
                    importViewModel.SelectedMeasurement = new MeasurementMetadataEx
                    {
                        ValidData = true,
                        Index = 0,
                        IsLoaded = true,
                        ElapsedTime = importViewModel.SelectedMeasurement.ElapsedTime,
                        CreationTime = importViewModel.SelectedMeasurement.CreationTime,
                        MeasurementNumber = importViewModel.SelectedMeasurement.MeasurementNumber,
                        FilePaths = importViewModel.SelectedMeasurement.FilePaths,
                        TopNodePath = importViewModel.SelectedMeasurement.TopNodePath
                    };

                    importViewModel.SelectedMeasurements = new List<MeasurementMetadata> { importViewModel.SelectedMeasurement };
                }
                else
                {
                    // On the instrument the node path is the bare measurement URL, whereas the
                    // network-store branch below prefixes it with the store uri.
                    var meas = new MeasurementData() { NodePath = measurementURL };

                    await webXiService.ReadMeasurementsDataAsync(meas);
                    // A node with no entries ends the import: the instrument is disconnected and
                    // TaskFailed is raised.
                    if (!meas.Entries.Any())
                    {
                        await webXiService.DisconnectAsync();
                        RaisePropertyChanged("TaskFailed");
                        return;
                    }

                    importViewModel.SelectedMeasurements = new List<MeasurementMetadata>();
                    foreach (var measurement in meas.Entries)
                    {
                        importViewModel.SelectedMeasurements.Add(new MeasurementMetadataEx
                        {
                            ValidData = true,
                            Index = 0,
                            IsLoaded = true,
                            ElapsedTime = measurement.ElapsedTime,
                            CreationTime = measurement.CreationTime,
                            MeasurementNumber = measurement.MeasurementNumber,
                            FilePaths = measurement.FilePaths,
                            TopNodePath = measurement.TopNodePath
                        });
                    }
                    // The first entry becomes the selected measurement; a node with no entries
                    // has already returned above.
                    importViewModel.SelectedMeasurement = meas.Entries[0];
                }
            }
            else
            {
                var nasService = Mvx.IoCProvider.Resolve<INASService>();
                nasService.NasPath = new Uri(uri);
                if (measurementURL.Contains("$"))
                {
                    // The network-store read is synchronous and uses the store uri joined to the
                    // measurement URL with "/".
                    importViewModel.SelectedMeasurement = nasService.ReadSingleMeasurementData(uri + "/" + measurementURL);

                    importViewModel.SelectedMeasurement = new MeasurementMetadataEx
                    {
                        ValidData = true,
                        Index = 0,
                        IsLoaded = true,
                        ElapsedTime = importViewModel.SelectedMeasurement.ElapsedTime,
                        CreationTime = importViewModel.SelectedMeasurement.CreationTime,
                        MeasurementNumber = importViewModel.SelectedMeasurement.MeasurementNumber,
                        FilePaths = importViewModel.SelectedMeasurement.FilePaths,
                        TopNodePath = importViewModel.SelectedMeasurement.TopNodePath
                    };
                    importViewModel.SelectedMeasurements = new List<MeasurementMetadata> { importViewModel.SelectedMeasurement };
                }
                else
                {
                    var meas = new MeasurementData() { NodePath = uri + "/" + measurementURL };
                    nasService.ReadMeasurementsData(meas);
                    // An empty network-store node raises TaskFailed and returns; there is no
                    // connection to close in this branch.
                    if (!meas.Entries.Any())
                    {
                        RaisePropertyChanged("TaskFailed");
                        return;
                    }

                    importViewModel.SelectedMeasurements = new List<MeasurementMetadata>();
                    foreach (var measurement in meas.Entries)
                    {
                        importViewModel.SelectedMeasurements.Add(new MeasurementMetadataEx
                        {
                            ValidData = true,
                            Index = 0,
                            IsLoaded = true,
                            ElapsedTime = measurement.ElapsedTime,
                            CreationTime = measurement.CreationTime,
                            MeasurementNumber = measurement.MeasurementNumber,
                            FilePaths = measurement.FilePaths,
                            TopNodePath = measurement.TopNodePath
                        });
                    }
                    // As in the instrument branch, the first entry becomes the selected
                    // measurement.
                    importViewModel.SelectedMeasurement = meas.Entries[0];
                }
            }

            // Both sources end here: the import is executed, the task is queued, and the handler
            // later disconnects any instrument and rebuilds the measurement list.
            importViewModel.ImportCommand.Execute(null);
            AddTask(task, false, false);
            importViewModel.FinishedImporting += async (sender, args) =>
            {
                if (fromInstrument)
                {
                    var webXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;
                    await webXiService.DisconnectAsync();
                }
                PopulateMeasurements();
            };
        }

        /// <summary>
        /// ButtonsEnabled is read only once, when the command is first created, because the cached
        /// instance is returned on every later access.
        /// </summary>
        public ICommand ClickExportCommand => _clickExportCommand ?? (_clickExportCommand = new CommandHandler(() =>
            {
                if (IsBusy) return;
                Export();
            }, ButtonsEnabled));
        #endregion
    }
}
