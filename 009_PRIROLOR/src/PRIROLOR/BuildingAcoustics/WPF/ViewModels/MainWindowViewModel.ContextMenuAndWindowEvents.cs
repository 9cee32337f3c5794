/*
 * Handles the main window's lifecycle events, tree-view context menus and project-service
 * notifications for the building acoustics main view model. Right-clicking a tree node rebuilds
 * the menu items for that node type and enables the paste command only for the clipboard cases
 * that qualify. Window events restore and persist the layout, publish window-state messages, show
 * the EULA dialog, look for crashed project folders and check for updates. The partition lists are
 * kept consistent with each partition's TestType. Closing only proceeds after HandleUnsavedChanges
 * returns true; otherwise the close is cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PRIROLOR.Platform.Presentation.WPFStyles;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Moves each partition whose TestType no longer matches the list it sits in, and returns
        /// true if any list had such entries. For example, an entry in AirbornePartitions whose
        /// TestType became Impact is removed there and appended to ImpactPartitions. That entry
        /// already matches when the impact list is checked next, so it is not moved again.
        /// </summary>
        private bool ReorderPartitions()
        {
            var movedPartitions = false;

            // Airborne
            var partitions = AirbornePartitions
                .Where(x => x.TestType != SuppTask.Airborne).ToList();
            if (partitions.Any())
            {
                AirbornePartitions.RemoveItems(partitions);
                // A partition whose type is none of Airborne, Impact or Facade is removed here but
                // not added to any list, because MovePartitions has no case for it.
                MovePartitions(partitions);
                movedPartitions = true;
            }

            // Impact
            partitions = ImpactPartitions
                .Where(x => x.TestType != SuppTask.Impact).ToList();
            if (partitions.Any())
            {
                ImpactPartitions.RemoveItems(partitions);
                MovePartitions(partitions);
                movedPartitions = true;
            }

            // Facade
            partitions = FacadePartitions
                .Where(x => x.TestType != SuppTask.Facade).ToList();
            if (partitions.Any())
            {
                FacadePartitions.RemoveItems(partitions);
                MovePartitions(partitions);
                movedPartitions = true;
            }
            return movedPartitions;
        }

        /// <summary>
        /// Appends each partition to the list named by its TestType. Any other type matches no case
        /// and is skipped.
        /// </summary>
        private void MovePartitions(IEnumerable<Partition> partitions)
        {
            foreach (var partition in partitions)
            {
                switch (partition.TestType)
                {
                    case SuppTask.Airborne:
                        AirbornePartitions.Add(partition);
                        break;
                    case SuppTask.Impact:
                        ImpactPartitions.Add(partition);
                        break;
                    case SuppTask.Facade:
                        FacadePartitions.Add(partition);
                        break;
                }
            }
        }

        /// <summary>
        /// Precedence is reverberation, then result, then levels. LevelsViewModel is returned
        /// whenever the other two are hidden, whether or not it is visible itself.
        /// </summary>
        public BaseResultTableViewModel SelectedViewModel
        {
            get
            {
                if (ReverberationViewModel.IsVisible)
                {
                    return ReverberationViewModel;
                }

                return ResultViewModel.IsVisible ? ResultViewModel : LevelsViewModel;
            }
        }

        /// <summary>
        /// Stores the clicked node for later commands and rebuilds the context menu. Paste starts
        /// disabled and is enabled in two cases. The first is a measurement list on the clipboard
        /// that came from a different project. The second is a single measurement from this project
        /// whose own partition differs from the right-clicked partition.
        /// </summary>
        private void PartitionsNodeRightClickEvent(object sender, RightClickEventEventArgs e)
        {
            _rightClickNode = e.Node;
            UpdateContextMenu(e.Node);
            (_pastePartitionCommand as CommandHandler)?.SetCanExecute(false);

            // The list case is checked first. When it applies, paste is enabled and the
            // single-measurement checks are skipped.
            var source = CopyPasteHelper.MeasurementListFromClipBoard;
            if (!string.IsNullOrEmpty(source)
                && !CopyPasteHelper.SourceEqualsDestination(source, _projectService.CurrentProject.SettingsFile))
            {
                (_pastePartitionCommand as CommandHandler)?.SetCanExecute(true);
                return;
            }

            // Unlike the list case, a single measurement only qualifies when it came from the
            // current project's settings file.
            var measurement = CopyPasteHelper.MeasurementFromClipBoard;
            if (measurement == null
                || !CopyPasteHelper.SourceEqualsDestination(measurement, ProjectService.CurrentProject.SettingsFile))
            {
                return;
            }

            // Only partition nodes can receive a single measurement, so any other node keeps paste
            // disabled.
            if (_rightClickNode?.NodeObject is not Partition partitionFromNode)
            {
                return;
            }

            // Finds the partition the copied measurement belongs to by matching test type and both
            // room IDs.
            var matchingPartition = _projectService.CurrentProject.Partitions.FirstOrDefault(x =>
                 x.TestType == measurement.TestType
                 && x.SourceRoom?.RoomID == measurement.SourceRoomID
                 && x.ReceiverRoom?.RoomID == measurement.ReceiverRoomID);

            if (matchingPartition == null)
            {
                return;
            }

            // Pasting onto the partition the measurement already belongs to stays disabled. Any
            // other matching partition node enables it.
            if (partitionFromNode.PartitionID != matchingPartition.PartitionID)
            {
                (_pastePartitionCommand as CommandHandler)?.SetCanExecute(true);
            }
        }

        /// <summary>
        /// Builds menu items for the node type and exposes them through ActiveMenuItems. A null
        /// node only clears ActiveMenuItems and returns early, so ContextMenuItems keeps its
        /// previous items. An unlisted node type clears both.
        /// </summary>
        private void UpdateContextMenu(TreeViewNode selectedNode)
        {
            if (selectedNode == null)
            {
                ActiveMenuItems = null;
                return;
            }

            switch (selectedNode.Type)
            {
                case NodeType.Rooms:
                    ContextMenuItems = new MvxObservableCollection<MenuItemModel>
                    {
                        new MenuItemModel(GetText("NewRoom"), NewRoomCommand)
                    };
                    break;

                case NodeType.Room:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(string.Format(GetText("DeleteRoomMenuItem"), selectedNode.Title), DeleteRoomCommand),
                        };
                    break;

                // Airborne nodes and the generic Partitions node below offer the same airborne
                // new-partition command.
                case NodeType.Airborne:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(GetText("NewPartition"), NewPartitionCommandAirborne),
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                        };
                    break;

                case NodeType.Partitions:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(GetText("NewPartition"), NewPartitionCommandAirborne),
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                        };
                    break;

                case NodeType.Impact:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(GetText("NewPartition"), NewPartitionCommandImpact),
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                        };
                    break;

                case NodeType.Facade:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(GetText("NewPartition"), NewPartitionCommandFacade),
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                        };
                    break;

                // The existing rule is enforced by type: impact-slab and flanking-slab partitions
                // get copy and paste, but no delete item.
                case NodeType.Partition:
                    // Deleting of IMP SLAB and Flanking partitions is not allowed
                    if (selectedNode.NodeObject is Partition selectedPartition &&
                        (selectedPartition.TestType is SuppTask.TaskImpactSlab or SuppTask.TaskFlankingSlab))
                    {
                        ContextMenuItems =
                            new MvxObservableCollection<MenuItemModel>
                            {
                                new MenuItemModel(GetText("CopyMeasurements"), CopyMeasurementsCommand),
                                new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                            };
                    }
                    else
                    {
                        ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(string.Format(GetText("DeletePartitionMenuItem"), selectedNode.Title), DeletePartitionCommand),
                            new MenuItemModel(GetText("CopyMeasurements"), CopyMeasurementsCommand),
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand),
                        };
                    }
                    break;

                // The slab and flanking root nodes offer paste only, with no new-partition item.
                case NodeType.RootPartitionNodeImpactSlab:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand)
                        };
                    break;

                case NodeType.RootPartitionNodeFlanking:
                    ContextMenuItems =
                        new MvxObservableCollection<MenuItemModel>
                        {
                            new MenuItemModel(string.Format(GetText("PastePartitionMenuItem"), GetText("Project")), PastePartitionCommand)
                        };
                    break;

                default:
                    ContextMenuItems = null;
                    break;
            }

            // ActiveMenuItems is given the same collection instance, which is null in the default
            // case.
            ActiveMenuItems = ContextMenuItems;
        }

        /// <summary>
        /// Looks up the key as the third argument, with empty strings for the first two.
        /// </summary>
        private string GetText(string text) => _textProvider.GetText("", "", text);


        /// <summary>
        /// Maps a tree node to its SuppTask. Every unlisted type, including Airborne and Partitions
        /// nodes, falls back to Airborne.
        /// </summary>
        private SuppTask NodeSuppTaskType(TreeViewNode node)
        {
            return node.Type switch
            {
                NodeType.Impact => SuppTask.Impact,
                NodeType.Facade => SuppTask.Facade,
                NodeType.RootPartitionNodeImpactSlab => SuppTask.TaskImpactSlab,
                NodeType.RootPartitionNodeFlanking => SuppTask.TaskFlankingSlab,
                _ => SuppTask.Airborne,
            };
        }

        private void TheMainWindow_StateChanged(object sender, EventArgs e)
        {
            // States other than maximized and minimized, such as normal, are published as Restored.
            var windowStateChanged = WindowStateChangedTypes.Restored;
            if (MainWindow.TheMainWindow.WindowState == WindowState.Maximized)
            {
                windowStateChanged = WindowStateChangedTypes.Maximized;
            }
            else if (MainWindow.TheMainWindow.WindowState == WindowState.Minimized)
            {
                windowStateChanged = WindowStateChangedTypes.Minimized;
            }

            // Nothing is published if the messenger is null.
            _messenger?.Publish(new WindowStateChangedMessage(this, windowStateChanged));
        }

        /// <summary>
        /// Runs three steps in order. ShowDialog is modal, so crash handling and the update check
        /// wait until the EULA dialog closes. Crash handling is skipped while
        /// _suppressCrashHandling is set, and the update check always runs.
        /// </summary>
        private async void TheMainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (!_programSettings.EulaAccepted)
            {
                var eula = new EULA(Mvx.IoCProvider.IoCConstruct<EULAViewModel>())
                {
                    Owner = MainWindow.TheMainWindow
                };
                eula.ShowDialog();
            }

            if (!_suppressCrashHandling)
            {
                await HandleCrashedProjects();
            }

            await CheckForUpdates();
        }

        /// <summary>
        /// Commands sent by the two project-setup view models are ignored here. Any other command
        /// first closes the main menu, then is dispatched by name. Unknown names only close the
        /// menu.
        /// </summary>
        private void CommandExecuter(CommandMessage commandMessage)
        {
            if (commandMessage.Sender is (ProjectSetupMeasurementControlViewModel or ProjectSetupMeasurementPlanViewModel))
            {
                return;
            }
            
            MainWindow.TheMainWindow.IsMainMenuOpen = false;
            switch (commandMessage.Command.Name)
            {
                case "Help":
                    // A Parameter of true selects the partition-editing help topic; any other
                    // value selects the application help topic.
                    _helpService.ShowHelp(commandMessage.Parameter is true ? HelpIdEnums.EditPartitionView : HelpIdEnums.BuildingAcousticsApplicationView);
                    break;
                case "New":
                    ClickCreateNewCommand.Execute(null);
                    break;
                case "Open":
                    // A string parameter is a project path opened directly. This happens only if
                    // HandleUnsavedChanges returns true; the current project's temp folder is then
                    // removed first. A Parameter2 of "DemoData" sets the third OpenProject
                    // argument. Without a path, the normal open command runs.
                    if (commandMessage.Parameter is string projectToOpen)
                    {
                        if (HandleUnsavedChanges())
                        {
                            DeleteTempProjectData();
                            OpenProject(projectToOpen, recover: false, commandMessage.Parameter2 is "DemoData");
                        }
                    }
                    else
                    {
                        ClickOpenCommand.Execute(null);
                    }

                    break;
                case "Save":
                    ClickSaveCommand.Execute(null);
                    break;
                case "SaveAs":
                    ClickSaveAsCommand.Execute(null);
                    break;
                case "Close":
                    MainWindow.TheMainWindow.Close();
                    break;
            }
        }

        /// <summary>
        /// Makes SelectedMeasurements hold exactly the Measurements entries whose Measurement is
        /// the same object as the message's, and removes the rest. Reference equality is used, so
        /// an equal-valued copy is not selected. If nothing matches, every entry from Measurements
        /// is deselected. Selected entries that are not in Measurements are left untouched.
        /// </summary>
        private void SelectedMeasurementRequested(SelectedMeasurementMessage selectedMeasurementMessage)
        {
            foreach (var measurementListEntry in Measurements)
            {
                if (ReferenceEquals(selectedMeasurementMessage.Measurement, measurementListEntry.Measurement) 
                    && !SelectedMeasurements.Contains(measurementListEntry))
                {
                    SelectedMeasurements.Add(measurementListEntry);
                } 
                else if (!ReferenceEquals(selectedMeasurementMessage.Measurement, measurementListEntry.Measurement) 
                    && SelectedMeasurements.Contains(measurementListEntry))
                {
                    SelectedMeasurements.Remove(measurementListEntry);
                }
            }
        }

        /// <summary>
        /// Each check is independent, so one notification can match at most one of these names.
        /// Names not listed here are ignored.
        /// </summary>
        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MeasurementsCollectionChanged")
            {
                IsEmpty = !_projectService.CurrentProject.Measurements.Any();
            }

            // Room tree refreshes are skipped while _isInSelectedNode is set.
            if (e.PropertyName == nameof(_projectService.IsRoomModified) && !_isInSelectedNode)
            {
                if (_projectService.IsRoomModified)
                {
                    // The selection is captured before the tree is rebuilt. Afterwards the same
                    // room is found again by its ToString text.
                    var typeOfSelectedNodeObject = SelectedNode;
                    UpdateRoomTreeNode();
                    // The flag is cleared before reselecting. If this raises the handler again,
                    // the inner check sees false and does nothing.
                    _projectService.IsRoomModified = false;

                    if (typeOfSelectedNodeObject?.NodeObject is Room room)
                    {
                        SelectNode(TreeViewItemSource, room.ToString());
                    }
                }
            }

            if (e.PropertyName == nameof(_projectService.IsBusy))
            {
                // Mirrors the service's busy flag onto this view model's IsBusy.
                IsBusy = _projectService.IsBusy;
            }

            if (e.PropertyName == nameof(_projectService.CurrentProject))
            {
                SetProcessID();
            }

            // Re-raises the service's notification under the same name for this view model's
            // listeners.
            if (e.PropertyName == "EverythingLoaded")
            {
                RaisePropertyChanged("EverythingLoaded");
            }
        }

        /// <summary>
        /// The setter's side effects run even when the value is unchanged, because SetProperty's
        /// result is not checked. Setting true clears the selected tab task. Setting false selects
        /// the measurements task only if no task is selected yet, so an existing choice is kept.
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                SetProperty(ref _isEmpty, value);
                if (IsEmpty)
                {
                    SelectedTabTask = null;
                }
                else if (SelectedTabTask == null)
                {
                    SelectedTabTask = GetText("MeasurementsTask");
                }
            }
        }

        public bool IsTasksExpanded
        {
            get => _isTasksExpanded;
            set => SetProperty(ref _isTasksExpanded, value);
        }

        /// <summary>
        /// Plain auto-properties with no change notification. They are filled from settings by
        /// PersistLayout(false) and read back when saving.
        /// </summary>
        public double LeftSidePanelWidth { get; set; }
        public double RightSidePanelWidth { get; set; }

        /// <summary>
        /// Saves or restores the window bounds, both side-panel widths and the expanded state of
        /// the task list and each settings panel. The dictionary keys are the nameof names, so both
        /// branches must use the same keys. A renamed property finds no saved key and comes back
        /// expanded.
        /// </summary>
        private void PersistLayout(bool save)
        {
            PersistwindowSize(save);
            if (save)
            {
                _programSettings.RightSidePanelWidth = RightSidePanelWidth;
                _programSettings.LeftSidePanelWidth = LeftSidePanelWidth;
                _programSettings.PropertyPanelExpandedStates = new Dictionary<string, bool>
                {
                    { nameof(IsTasksExpanded), IsTasksExpanded },
                    { nameof(GeometrySettingsViewModel), GeometrySettingsViewModel.IsExpanded },
                    { nameof(ReportSettingsViewModel), ReportSettingsViewModel.IsExpanded },
                    { nameof(CalculationSettingsViewModel), CalculationSettingsViewModel.IsExpanded },
                    { nameof(FrequencySettingsViewModel), FrequencySettingsViewModel.IsExpanded },
                    { nameof(RoomSettingsViewModel), RoomSettingsViewModel.IsExpanded },
                    { nameof(CollectedAnnotationViewModel), CollectedAnnotationViewModel.IsExpanded },
                };
                // Save is called only in this branch, after PersistwindowSize has already written
                // the window bounds, so they are stored together.
                _programSettings.Save();
            }
            else
            {
                RightSidePanelWidth = _programSettings.RightSidePanelWidth;
                LeftSidePanelWidth = _programSettings.LeftSidePanelWidth;
                // A null dictionary is allowed here; GetExpandedState then returns true for every
                // panel.
                var savedStates = _programSettings.PropertyPanelExpandedStates;
                IsTasksExpanded = GetExpandedState(savedStates, nameof(IsTasksExpanded));
                GeometrySettingsViewModel.IsExpanded = GetExpandedState(savedStates, nameof(GeometrySettingsViewModel));
                ReportSettingsViewModel.IsExpanded = GetExpandedState(savedStates, nameof(ReportSettingsViewModel));
                CalculationSettingsViewModel.IsExpanded = GetExpandedState(savedStates, nameof(CalculationSettingsViewModel));
                FrequencySettingsViewModel.IsExpanded = GetExpandedState(savedStates, nameof(FrequencySettingsViewModel));
                RoomSettingsViewModel.IsExpanded = GetExpandedState(savedStates, nameof(RoomSettingsViewModel));

                CollectedAnnotationViewModel.IsExpanded = GetExpandedState(savedStates, nameof(CollectedAnnotationViewModel));
            }
        }

        /// <summary>
        /// Defaults to expanded. For example, with states {"IsTasksExpanded": false}, that key
        /// gives false, a missing key gives true, and a null dictionary gives true for all keys.
        /// </summary>
        private static bool GetExpandedState(IDictionary<string, bool> states, string key)
        {
            return states == null || !states.TryGetValue(key, out var isExpanded) || isExpanded;
        }

        /// <summary>
        /// Saving stores RestoreBounds, which is the window's normal-state rectangle even while
        /// maximized, together with a separate maximized flag. Restoring applies only the
        /// rectangle; the maximized state is applied in TheMainWindowSourceInitialized.
        /// </summary>
        private void PersistwindowSize(bool save)
        {
            if (save)
            {
                _programSettings.RestoreBounds = MainWindow.TheMainWindow.RestoreBounds;
                _programSettings.Maximized = MainWindow.TheMainWindow.WindowState == WindowState.Maximized;
            }
            else
            {
                //Height and width set to "Auto" upon start so we need to set to specific size if it should be the same as when closing the application
                MainWindow.TheMainWindow.Top = _programSettings.RestoreBounds.Top;
                MainWindow.TheMainWindow.Left = _programSettings.RestoreBounds.Left;
                MainWindow.TheMainWindow.Height = _programSettings.RestoreBounds.Height;
                MainWindow.TheMainWindow.Width = _programSettings.RestoreBounds.Width;
            }
        }

        /// <summary>
        /// In SourceInitialized Top and Maximize is not updated; only Height and
        /// therefore this method is for setting WindowState since both
        /// properties are independent.
        /// </summary>
        private void TheMainWindowSourceInitialized(object sender, EventArgs e)
        {
            if (_programSettings.Maximized)
            {
                MainWindow.TheMainWindow.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Hands the main window to the progress service and fills the tree. Any exception is
        /// logged and swallowed, so window loading continues.
        /// </summary>
        private void TheMainWindowOnLoaded(object o, RoutedEventArgs routedEventArgs)
        {
            try
            {
                _progressService.MainWindow = MainWindow.TheMainWindow;
                InitSelectedMeasurementsFix();
            }
            catch (Exception ex)
            {
                Mvx.IoCProvider.Resolve<Microsoft.Extensions.Logging.ILogger>().LogError($"Check for Updates: Failed to check for updates: {ex}");
            }
        }

        /// <summary>
        /// Treats a project folder as crashed when it contains project.dat and no running process
        /// has the ID in its ProcessID file name. For example, "ProcessID1234.dat" gives id "1234",
        /// and the folder is skipped if process 1234 is alive. Folders with no ProcessID file at
        /// all count as crashed if project.dat exists.
        /// </summary>
        private async Task HandleCrashedProjects()
        {
            // The await yields once, so the folder scan runs as a continuation after the
            // ContentRendered handler has returned.
            await Task.Delay(1);
            var activeProcesses = Process.GetProcesses();
            // Scans all sibling folders of the app-data base folder, not only this instance's own
            // folder.
            var appFolders = Directory.GetDirectories(Directory.GetParent(_saveAndLoad.AppDataBaseFolder)!.FullName);
            var crashedProjects = new List<string>();
            foreach (var appFolder in appFolders)
            {
                // Step through currently living apps
                if (!Directory.Exists(Path.Combine(appFolder, "Projects"))) continue;
                var projects = Directory.GetDirectories(Path.Combine(appFolder, "Projects"));
                foreach (var project in projects)
                {
                    //Step thorugh each project sub folder (unzpipped projects)
                    var files = Directory.GetFiles(project);
                    var projectProcessID = files.FirstOrDefault(f => f.Contains("ProcessID"));

                    if (!string.IsNullOrEmpty(projectProcessID))
                    {
                        // ProcessID is found
                        var id = Path.GetFileName(projectProcessID).Replace("ProcessID", "").Replace(".dat", "");
                        // The comparison is done on text, so the id must be exactly the decimal
                        // process ID.
                        if (activeProcesses.Any(p => p.Id.ToString() == id))
                        {
                            // But process is running
                            continue;
                        }
                    }

                    var projectFile = files.FirstOrDefault(f => f.EndsWith("project.dat"));
                    if (!string.IsNullOrEmpty(projectFile))
                    {
                        // project.dat file is found, and process is not running
                        crashedProjects.Add(projectFile);
                    }
                }
            }

            if (crashedProjects.Any())
            {
                var viewModel = new HandleCrashedProjectsViewModel(_textProvider, crashedProjects);
                // The dialog is not created when the view model reports zero projects, even if the
                // scan found some.
                if (viewModel.NumberOfCrashedProjects == 0)
                {
                    return;
                }

                _handleCrashedProjectsView = new HandleCrashedProjectsView(viewModel)
                {
                    Owner = MainWindow.TheMainWindow,
                    ShowInTaskbar = false
                };
                // The view is built here but not shown while crash handling is suppressed.
                if (_suppressCrashHandling)
                {
                    return;
                }

                var result = _handleCrashedProjectsView.ShowDialog();
                if (result is true && !string.IsNullOrEmpty(viewModel.ProjectToRecover))
                {
                    // Moves three levels up from the chosen project.dat to its app folder. For
                    // example, .../AppX/Projects/P1/project.dat becomes .../AppX, so recovery
                    // reads from that instance's folder.
                    _saveAndLoad.AppDataBaseFolder = Directory.GetParent(
                        Directory.GetParent(
                            Directory.GetParent(viewModel.ProjectToRecover)!.FullName)!.FullName)!.FullName;

                    OpenProject(viewModel.ProjectToRecover, recover: true);
                }

                _handleCrashedProjectsView = null;
            }
        }

        /// <summary>
        /// Fills the tree view, passing true to PopulateTree.
        /// </summary>
        private void InitSelectedMeasurementsFix()
        {
            PopulateTree(true);
        }

        /// <summary>
        /// Layout is saved and the close-down message is published only when HandleUnsavedChanges
        /// returns true. Otherwise e.Cancel keeps the window open.
        /// </summary>
        private void TheMainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (HandleUnsavedChanges())
            {
                PersistLayout(save: true);
                _messenger.Publish(new CloseDownMessage(sender));
                GalleryViewModel.ReleaseResources();
                VoiceMemosViewModel.ReleaseResources();
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Removes the app-data base folder only when the save/load service is a SaveAndLoadSLM,
        /// then disposes the preview document helper.
        /// </summary>
        private void TheMainWindow_Closed(object sender, EventArgs e)
        {
            (_saveAndLoad as SaveAndLoadSLM)?.RemoveAppDataBaseFolderAsync();
            _previewDocumentHelper.Dispose();
        }

        /// <summary>
        /// Removes the folder holding the current project's settings file. Nothing happens when no
        /// settings file is set or the service is not a SaveAndLoadSLM. CommandExecuter calls this
        /// before opening another project.
        /// </summary>
        internal void DeleteTempProjectData()
        {
            if (!string.IsNullOrEmpty(_projectService?.CurrentProject?.SettingsFile))
            {
                (_saveAndLoad as SaveAndLoadSLM)
                    ?.RemoveFolder(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
            }
        }

        public IProgramSettings ProgramSettings => _programSettings;

        /// <summary>
        /// Recomputed on every read. When data sharing is not allowed, the FeatureDisabled text is
        /// added on a new line.
        /// </summary>
        public string TransferTooltipText => ItPolicies.IsDataSharingAllowed
            ? GetText("TooltipTextTransfer")
            : GetText("TooltipTextTransfer") + Environment.NewLine + GetText("FeatureDisabled");
    }
}
