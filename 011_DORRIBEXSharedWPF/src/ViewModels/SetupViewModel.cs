/*
 * Builds the rooms and partitions table view models from the same services and keeps them in step.
 * Room lists are filled into both, both tables are rebuilt together, and the unit header formats
 * are shared. SetUnits runs before any table is built, so headers carry the unit from the start. A
 * change of the imperial setting resets the units and then rebuilds both tables.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The setup task of the building acoustics app: the rooms table (setup 1) and the partitions
    /// table (setup 2) of the open project; the tree selection picks which one is shown.
    /// </summary>
    public class SetupViewModel : BaseViewModel
    {
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Starts on the rooms table.
        /// </summary>
        private int _selectedSetup = 1;
        private object? _selectedItem;
        /// <summary>
        /// Stays -1 until SelectParameter passes an ID.
        /// </summary>
        private int _selectedId = -1;

        public SetupRoomsViewModel SetupRoomsViewModel { get; }

        public SetupPartitionViewModel SetupPartitionViewModel { get; }

        /// <summary>
        /// Passes through the partition table's own list, so callers fill that list directly.
        /// </summary>
        public MvxObservableCollection<Partition> Partitions => SetupPartitionViewModel.Partitions;

        /// <summary>1 shows the rooms table, 2 the partitions table.</summary>
        public int SelectedSetup
        {
            get => _selectedSetup;
            private set => SetProperty(ref _selectedSetup, value);
        }

        /// <summary>The room or partition of the selected tree node, if any.</summary>
        public object? SelectedItem
        {
            get => _selectedItem;
            private set => SetProperty(ref _selectedItem, value);
        }

        public SetupViewModel(IProjectService projectService, IMvxTextProvider textProvider, IMvxMessenger messenger, IProgramSettings programSettings) : base(textProvider)
        {
            _programSettings = programSettings;
            SetupRoomsViewModel = new SetupRoomsViewModel(projectService, messenger, textProvider, programSettings);
            SetupPartitionViewModel = new SetupPartitionViewModel(projectService, textProvider, messenger, programSettings);
            // Must come before the first RefreshTable; until then both tables' header formats are
            // the bare "{0}".
            SetUnits();
            programSettings.UseImperialUnitsChanged += UseImperialUnitsChanged;
        }

        public void RoomsClear()
        {
            SetupRoomsViewModel.Rooms.Clear();
            SetupPartitionViewModel.Rooms.Clear();
        }

        /// <summary>
        /// The partition table looks up a typed room name in its own Rooms list, so both lists are
        /// filled together.
        /// </summary>
        public void RoomsAddRange(List<Room> rooms)
        {
            SetupRoomsViewModel.Rooms.AddRange(rooms);
            SetupPartitionViewModel.Rooms.AddRange(rooms);
        }

        /// <summary>
        /// Neither table follows its lists, so this is needed after changing rooms or partitions.
        /// </summary>
        public void RefreshTable()
        {
            SetupRoomsViewModel.RefreshTable();
            SetupPartitionViewModel.RefreshTable();
        }

        /// <summary>ID of the room or partition whose row is selected in the shown table.</summary>
        public int SelectedId
        {
            get => _selectedId;
            private set => SetProperty(ref _selectedId, value);
        }

        public void SelectParameter(int id) => SelectedId = id;

        public void SetSelectedSetup(int setup, TreeViewNode node)
        {
            SelectedSetup = setup;
            // A null node clears SelectedItem.
            SelectedItem = node?.NodeObject;
        }

        /// <summary>
        /// Values are converted while the rows are built: a 10 m³ room shows as "353.1" (10 ×
        /// 35.314667 with format "0.#") after switching to imperial.
        /// </summary>
        private void UseImperialUnitsChanged(object sender, EventArgs e)
        {
            SetUnits();
            RefreshTable();
        }

        private void SetUnits()
        {
            bool imperial = _programSettings.UseImperialUnits;
            // The tables fill {0} with the localized column name, giving "name [unit]".
            string volume = "{0} [" + GetText(imperial ? "CubicFeet" : "CubicMeter") + "]";
            SetupRoomsViewModel.VolumeUnit = volume;
            SetupPartitionViewModel.VolumeUnit = volume;
            SetupPartitionViewModel.AreaUnit = "{0} [" + GetText(imperial ? "SquareFeet" : "SquareMeter") + "]";
        }
    }
}
