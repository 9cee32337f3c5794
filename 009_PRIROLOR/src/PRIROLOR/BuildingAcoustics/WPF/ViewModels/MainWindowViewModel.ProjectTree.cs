/*
 * Bindable project-level state for the main window and upkeep of the project tree. Simple
 * properties carry busy state, title, theme, audio and spectra flags. PopulateMeasurements adds
 * the project's measurements to Measurements and then calls PopulateTree. PopulateTree clears the
 * bound room and partition collections, refills them from the current project and then picks a
 * tree node to select. The open and save commands and ClearProject replace or persist the current
 * project through the save/load service, and PopulateTree rebuilds the tree from it.
 */
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using Microsoft.Win32;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    /// <summary>
    /// Keeps the transfer tooltip and the transfer command's enabled state in step with the
    /// data-sharing policy; a command that is not a CommandHandler is left as it is.
    /// </summary>
    private void OnDataSharingChanged(object sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(TransferTooltipText));
        (ClickTransferCommand as CommandHandler)?.SetCanExecute(ItPolicies.IsDataSharingAllowed);
    }

    /// <summary>
    /// The cast throws InvalidCastException if the injected copy/paste service is of another type.
    /// </summary>
    public CopyPasteService CPService => (CopyPasteService)_copyPasteService;

    public IProjectService ProjectService => _projectService;

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    /// <summary>
    /// ButtonsEnabled has no backing field and is computed from IsBusy, so its change is raised
    /// here by hand.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            SetProperty(ref _isBusy, value);
            RaisePropertyChanged(nameof(ButtonsEnabled));
        }
    }

    /// <summary>
    /// Unlike the SetProperty-based properties, these setters raise a change notification on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public bool IsRoomSelected
    {
        get => _isRoomSelected;
        set
        {
            _isRoomSelected = value;
            RaisePropertyChanged(nameof(IsRoomSelected));
        }
    }

    public bool AllowDisplayFrequencies
    {
        get => _allowDisplayFrequencies;
        set
        {
            _allowDisplayFrequencies = value;
            RaisePropertyChanged(nameof(AllowDisplayFrequencies));
        }
    }

    public bool ShowCalculationSettings
    {
        get => _showCalculationSettings;
        set
        {
            _showCalculationSettings = value;
            RaisePropertyChanged(nameof(ShowCalculationSettings));
        }
    }

    public bool ButtonsEnabled => !IsBusy;

    /// <summary>
    /// Re-raises the toolbar buttons' enabled state (ButtonsEnabled) after a partition selection.
    /// </summary>
    private void TriggerToolbarItemEnabling() => RaisePropertyChanged(nameof(ButtonsEnabled));

    /// <summary>
    /// Setting the name also rebuilds Title as the name, " - " and the localized application name
    /// text, so a project named "Office" gives "Office - " followed by that text.
    /// </summary>
    public string ProjectName
    {
        get => _projectName;
        set
        {
            SetProperty(ref _projectName, value);
            Title = $"{ProjectName} - {_textProvider.GetText("AppNameBuildingAcousticsPartner", "", "SoundExplorer")}";
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public BKThemeMode ThemeMode
    {
        get => _themeMode;
        set => SetProperty(ref _themeMode, value);
    }

    public string AudioSource
    {
        get => _audioSource;
        set
        {
            SetProperty(ref _audioSource, value);
        }
    }
    public bool AnySpectra
    {
        get => _anySpectra;
        set
        {
            SetProperty(ref _anySpectra, value);
        }
    }
    public string BusyIndicationText
    {
        get => _busyIndicationText;
        set
        {
            SetProperty(ref _busyIndicationText, value);
        }
    }
    /// <summary>
    /// Only AnyChanged notifications refresh AnySpectra; changes to any other property are ignored.
    /// </summary>
    private void _visibleParametersService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VisibleParametersService.AnyChanged))
        {
            return;
        }

        AnySpectra = _visibleParametersService.EnableSpectra;
    }

    /// <summary>
    /// IsPreventingActive is raised only for the length of the unsaved-changes prompt;
    /// ClickOpenCommand goes on to the file dialog only when this returns true.
    /// </summary>
    private bool HandleUnsavedChanges()
    {
        IsPreventingActive = true;
        bool canRead = ((SaveAndLoadSLM)_saveAndLoad).HandleUnsavedChanges(MainWindow.TheMainWindow, _projectService.CurrentProject, _textProvider.GetText("", "", "BuildingAcousticsPartnerFilter"), "*.ba");
        IsPreventingActive = false;

        return canRead;
    }

    public bool ShowGallery
    {
        get => _showGallery;
        set => SetProperty(ref _showGallery, value);
    }

    public Exception OpenException { get; set; }

	/// <summary>
	/// Does nothing until a plot service exists; otherwise applies the project's saved axis scaling
	/// to the profile and spectrum plots.
	/// </summary>
	private void TryUpdatePlots()
	{
		if (_plotService == null)
		{
			return;
		}

		var settings = _saveAndLoad.LoadGraphData(_projectService.CurrentProject);

		// With no saved graph data, manual scaling is off and the defaults are 20 to 120 for the
		// profile and -20 to 120 for the spectrum.
		if (settings == null)
		{
			_plotService.UpdateProfileScalingSettings(false, 20, 120);
            _plotService.UpdateSpectrumScalingSettings(false, -20, 120);
		}
		else
		{
			// Each setting is looked up by name; a missing or unparsable entry falls back to false
			// for the manual flag and to the same defaults as above, and numbers parse with the
			// invariant culture, so "85.5" reads as 85.5 whatever the locale.
			bool.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileManualScale")?.Value, out var bValue);
			var x_max = double.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double max) ? max : 120;
			var x_min = double.TryParse(settings.FirstOrDefault(p => p.Name == "ProfileDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double min) ? min : 20;

			bool.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumManualScale")?.Value, out var bSpec);
			// The max and min out variables from the profile lines are reused here; each TryParse
			// overwrites them before they are read.
			var x_Max = double.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumDBMax")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out max) ? max : 120;
			var x_Min = double.TryParse(settings.FirstOrDefault(p => p.Name == "SpectrumDBMin")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out min) ? min : -20;

			_plotService.UpdateProfileScalingSettings(bValue, x_min, x_max);
			_plotService.UpdateSpectrumScalingSettings(bSpec, x_Min, x_Max);
		}
	}
    /// <summary>
    /// Only Measurement instances are listed, and entries are collected first so the bound
    /// collection gets a single AddRange.
    /// </summary>
    private void PopulateMeasurements(bool updateProjectTree = true)
    {
        // With no Measurements collection nothing is added and the tree is not rebuilt either.
        if (Measurements == null)
        {
            return;
        }
        var entries = new List<MeasurementListEntry>();

        foreach (var meas in _projectService.CurrentProject.Measurements)
        {
            if (meas is not Measurement simple)
            {

                continue;
            }

            // Ensure this measurement is not already in the list
            if (Measurements.Any(x => ReferenceEquals(x.Measurement, meas)))
            {
                continue;
            }

            entries.Add(new MeasurementListEntry
            {
                ElapsedTime = TimeSpan.FromSeconds(meas.ElapsedTime),
                MeasurementNumber = simple.MeasurementNumber,
                StartTime = meas.StartDateTimeOffset.DateTime,
                SerialNumber = meas.SerialNumber,
                Measurement = meas
            });
        }

        Measurements.AddRange(entries);

        if (updateProjectTree)
            PopulateTree(true);
    }
	/// <summary>
	/// Rebuilds every tree collection from the current project and then selects a node: the first
	/// partition when selectPartition is true, or the current room node after a room edit when it
	/// is false.
	/// </summary>
	private void PopulateTree(bool selectPartition = true)
	{
        TreeViewNode partitionNode = null;
        // The flag stays raised while the collections are cleared and refilled and is lowered
        // before any selection is made.
        _isInSelectedNode = true;
        ClearTree();
        IProject currentProject = _projectService.CurrentProject;

        if (currentProject != null)
        {
            // Airborne, impact and facade partitions are grouped by test type and each group is
            // ordered by the project's PartitionOrder setting.
            var partitionOrder = currentProject.AppSetup.PartitionOrder; //default - alphabetic
            Rooms.AddRange(currentProject.Rooms);
            AirbornePartitions.AddRange(GeneralHelper.OrderPartitions(currentProject.Partitions.Where(x => x.TestType == SuppTask.Airborne).ToList(), partitionOrder));
            ImpactPartitions.AddRange(GeneralHelper.OrderPartitions(currentProject.Partitions.Where(x => x.TestType == SuppTask.Impact).ToList(), partitionOrder));
            FacadePartitions.AddRange(GeneralHelper.OrderPartitions(currentProject.Partitions.Where(x => x.TestType == SuppTask.Facade).ToList(), partitionOrder));
            // These two calls can add partitions to the project itself, so they run before the
            // setup view copies the partition list.
            AddRoomBackground(currentProject);
            AddSPC(currentProject);
            SetupViewModel.RoomsClear();
            SetupViewModel.RoomsAddRange(currentProject.Rooms.ToList());
            SetupViewModel.Partitions.Clear();
            // The setup table lists every partition except room background and SPC ones.
            SetupViewModel.Partitions.AddRange(currentProject.Partitions.Where(p => p.TestType != SuppTask.RoomBckMeasurement && p.TestType != SuppTask.SPC).ToList());
            SetupViewModel.RefreshTable();
        }
        foreach (var node in TreeViewItemSource)
        {
            node.ExpandAll();

            // If more than one node matches, the last one found wins.
            if (node.Type == NodeType.Partitions && selectPartition)
            {
                partitionNode = node.FindFirstPartition();
            }
            if (node.Type == NodeType.Rooms && _projectService.IsRoomModified && !selectPartition &&
                    !string.IsNullOrWhiteSpace(CurrentRoomId))
            {
                // int.Parse throws if CurrentRoomId is not a whole number.
                partitionNode = node.FindRoomNode(int.Parse(CurrentRoomId));
            }
        }
        _isInSelectedNode = false;
        if (selectPartition)
        {
            // When no partition is found, selection falls back to the parent of the current node;
            // SelectTreeNode still gets partitionNode, so a null one highlights nothing in the
            // visual tree.
            SelectedNode = partitionNode ?? SelectedNode?.ParentNode;
            if (SelectedNode == null)
                return;
            var visual = Tree as Visual;
            var treeViewItems = visual.FindChildren<TreeViewItem>();
            SelectTreeNode(treeViewItems, partitionNode);

        }
        // Assigns the index to itself so that its setter runs again after the rebuild.
        SelectedSubtaskIndex = SelectedSubtaskIndex;
    }
    public BKTreeView Tree { get; set; }

    /// <summary>
    /// Searches the generated TreeViewItems depth first for the one whose DataContext is
    /// selectedNode by reference, selects it, scrolls it into view and expands its parent; it only
    /// descends into items whose node has subnodes.
    /// </summary>
    public bool SelectTreeNode(IEnumerable<TreeViewItem> treeViewItems, TreeViewNode selectedNode)
    {
        if (selectedNode == null || treeViewItems == null)
            return false;


        foreach (TreeViewItem item in treeViewItems)
        {
            var node = item.DataContext as TreeViewNode;
            if (node != null)
            {
                if (node == selectedNode)
                {
                    item.SetValue(TreeViewItem.IsSelectedProperty, true);
                    item.BringIntoView();
                    var parentItem = item.TryFindParent<TreeViewItem>();
                    // Expanding the nearest parent keeps the selected item visible;
                    // TryFindParent starts at the parent; the item itself is skipped all the same.
                    if (parentItem != null && parentItem != item)
                        parentItem.IsExpanded = true;
                    return true;
                }
                if (node.Subnodes?.Count > 0)
                {
                    IEnumerable<TreeViewItem> childItems = item.FindChildren<TreeViewItem>();
                    if (SelectTreeNode(childItems, selectedNode))
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Creates the room background node and hooks its right-click handler once; each later call
    /// only refills RoomBckPartitions.
    /// </summary>
    private void AddRoomBackground(IProject project)
    {
        if (!TreeViewItemSource.Any(x => x.Type == NodeType.RoomBackground))
        {
            _roomBackgroundNode = new TreeViewNode(RoomBckPartitions, GetText("RoomBckMeasurement"), NodeType.RoomBackground, null);
            TreeViewItemSource.Add(_roomBackgroundNode);
            _roomBackgroundNode.RightClickEvent += PartitionsNodeRightClickEvent;
        }
        // Rooms flagged for background measurement are handled in name order; a room with no
        // matching partition (by receiver room ID) gets a new BckPartition, partition IDs are
        // renumbered and its calculations file is created.
        var calcRooms = project.Rooms.Where(x => x.RoomBckMeasuremet).OrderBy(x => x.Name);
        foreach (var room in calcRooms)
        {
            var roomMeas = _projectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == SuppTask.RoomBckMeasurement && x.ReceiverRoom?.RoomID == room.RoomID);
            if (roomMeas == null) //no meas for this room
            {
                roomMeas = new BckPartition(room);
                _projectService.CurrentProject.Partitions.Add(roomMeas);
                _projectService.CurrentProject.UpdatePartitionIDs();
                _projectService.CurrentProject.CreatePartitionCalculationsFile(roomMeas);
            }
            RoomBckPartitions.Add(roomMeas);
        }
    }
    /// <summary>
    /// Same pattern as AddRoomBackground for SPC, except that partitions are matched on the source
    /// room rather than the receiver room.
    /// </summary>
    private void AddSPC(IProject project)
    {
        if (!TreeViewItemSource.Any(x => x.Type == NodeType.SPC))
        {
            _sPCPartitionNode = new TreeViewNode(SPCPartitions, GetText("SPC"), NodeType.SPC, null);
            TreeViewItemSource.Add(_sPCPartitionNode);
            _sPCPartitionNode.RightClickEvent += PartitionsNodeRightClickEvent;
        }
        var calcRooms = project.Rooms.Where(x => x.RoomSPCMeasurement).OrderBy(x => x.Name);
        foreach (var room in calcRooms)
        {
            var roomMeas = _projectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == SuppTask.SPC && x.SourceRoom?.RoomID == room.RoomID);
            if (roomMeas == null) //no meas for this room
            {
                roomMeas = new SPCPartition(room);
                _projectService.CurrentProject.Partitions.Add(roomMeas);
                _projectService.CurrentProject.UpdatePartitionIDs();
                _projectService.CurrentProject.CreatePartitionCalculationsFile(roomMeas);
            }
            SPCPartitions.Add(roomMeas);
        }
    }
    /// <summary>
    /// Depth-first search by title; the first node whose title matches becomes SelectedNode, and
    /// false means no node matched.
    /// </summary>
    public bool SelectNode(MvxObservableCollection<TreeViewNode> nodes, string nodeName)
    {
        if (nodes != null)
        {
            foreach (var node in nodes)
            {
                if (node.Title == nodeName)
                {
                    SelectedNode = node;
                    return true;
                }
                if (SelectNode(node.Subnodes, nodeName))
                    return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Does nothing without a current room ID or when no room has that ID; otherwise rebuilds the
    /// tree with selectPartition false so that the room node is selected rather than a partition.
    /// </summary>
    private void UpdateRoomTreeNode()
    {
        if (!string.IsNullOrWhiteSpace(CurrentRoomId))
        {
            var room = _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == int.Parse(CurrentRoomId));
            if (room != null)
            {
                Rooms.Where(c => c.RoomID == room.RoomID).ForEach(r =>
                {
                    r = room;
                });

                PopulateTree(false);
            }
        }
    }

    /// <summary>
    /// Created lazily and cached; it is ignored while busy and stops if the unsaved-changes prompt
    /// returns false.
    /// </summary>
    public ICommand ClickOpenCommand => _clickOpenCommand ?? (_clickOpenCommand = new CommandHandler(() =>
    {
        if (IsBusy)
            return;

        if (!HandleUnsavedChanges())
        {
            TheMainWindow_Activated(this, EventArgs.Empty);
            return;
        }
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.InitialDirectory = Directory.Exists(_programSettings.ProjectFolder) ? BrowserHelper.EnsureNameIsFolder(_programSettings.ProjectFolder) : "";
        openFileDialog.Filter = _textProvider.GetText("", "", "BuildingAcousticsPartnerFilter");
        openFileDialog.DefaultExt = "*.ba";
        // The main window is disabled while the modal dialog is open and enabled again afterwards,
        // whatever the result.
        MainWindow.TheMainWindow.IsEnabled = false;
        bool? result = openFileDialog.ShowDialog();
        MainWindow.TheMainWindow.IsEnabled = true;
        if (result == true)
        {
            // Temporary project data is deleted only once a file has actually been chosen.
            DeleteTempProjectData();
            OpenProject(openFileDialog.FileName);
        }

        // The activation handler runs after every path that gets past the unsaved-changes check,
        // whether a file was opened or not.
        TheMainWindow_Activated(this, EventArgs.Empty);
    }, true));

    private void SourceFileDialogHelpRequest(object sender, EventArgs e)
    {
        _helpService.ShowHelp(HelpIdEnums.SampleReceiver);
    }

    public ICommand ClickSaveCommand => _clickSaveCommand ?? (_clickSaveCommand = new CommandHandler(() =>
    {
        if (IsBusy)
            return;

        // The project saves its own data first, then the save/load service writes it using the
        // localized file filter and the .ba extension.
        _projectService?.CurrentProject.Save();
        ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject, _textProvider.GetText("", "", "BuildingAcousticsPartnerFilter"), "*.ba", false, _projectService, true, MainWindow.TheMainWindow);
    }, true));

    /// <summary>
    /// Deactivates the old project and clears temporary data, annotations and measurements, then
    /// installs a new project under the localized "Untitled" name, saves it once and rebuilds the
    /// tree with the first partition selected.
    /// </summary>
    internal void ClearProject()
    {
        if (_projectService?.CurrentProject != null)
            _projectService.CurrentProject.Active = false;
        DeleteTempProjectData();
        _unattachedAnnotationService?.Clear();
        Measurements.Clear();
        string name = _textProvider.GetText("", "", "Untitled");
        _projectService.CurrentProject = new Project(_saveAndLoad)
        {
            Name = name,
            Active = true,
        };
        ProjectName = _projectService.CurrentProject.Name;
        _projectService.CurrentProject.Save();
        _projectService.CurrentProject.IsDirty = false;			// just saved it unchanged
        // The archive folder is reset so that later saves are not tied to the previous project's
        // location.
        ProjectArchiver.ProjectFolder = string.Empty;
        IsEmpty = true;
        PopulateTree();
    }

    private void ClearTree()
    {
        Rooms.Clear();
        AirbornePartitions.Clear();
        ImpactPartitions.Clear();
        FacadePartitions.Clear();
        RoomBckPartitions.Clear();
        SPCPartitions.Clear();
    }

    /// <summary>
    /// Marks the settings folder with a file named after this process, for example
    /// ProcessID4120.dat for process 4120, and deletes other ProcessID*.dat files there; it does
    /// nothing when there is no settings directory.
    /// </summary>
    private void SetProcessID()
    {
        string dir = Path.GetDirectoryName(_projectService?.CurrentProject?.SettingsFile);
        var dllName = $"ProcessID{Process.GetCurrentProcess().Id}.dat";
        string newFileName = Path.Combine(dir ?? string.Empty, dllName);
        if (!string.IsNullOrEmpty(dir))
        {
            var files = Directory.GetFiles(dir, "ProcessID*.dat");
            foreach (var file in files)
            {
                if (file == newFileName)
                {
                    continue;
                }
                // A file that cannot be deleted is skipped so that the remaining files are still
                // handled.
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // ignored
                }
            }

            if (!File.Exists(newFileName))
                File.Create(newFileName);
        }
    }

    /// <summary>
    /// Turns off crash handling and closes the crashed-projects view before queueing the import
    /// task, then hides the empty-data view.
    /// </summary>
    public void Import2250Data(string path)
    {
        _suppressCrashHandling = true;
        _handleCrashedProjectsView?.Close();
        AddTask(new Import2250Data(path), false, false);
        ShowEmptyDataView = false;
    }


}
