/*
 * Shows a list of rooms and returns the chosen one to the caller as its navigation result. Prepare
 * copies the title, current selection, description and room list from a
 * RoomSelectorViewModelPrepare. Tapping a room closes the view with that room. CreateRoomCommand
 * opens RoomSettingsViewModel for a new room; if a room comes back, it is added to the current
 * project, saved and uploaded, and then returned the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{


    /// <summary>
    /// The first type argument is the parameter handed to Prepare, and the second is the type of
    /// the result this view closes with.
    /// </summary>
    public class RoomSelectorViewModel : BaseViewModel<RoomSelectorViewModelPrepare, Room>
    {
        private readonly IBaProjectService _projectService;
        
        private readonly BKNavigationService _navigationService;
        #region Properties

        private MvxAsyncCommand<Room> _roomSelectedCommand;
        public IMvxAsyncCommand<Room> RoomSelectedCommand => _roomSelectedCommand ??
                                                                         (_roomSelectedCommand = new MvxAsyncCommand<Room>(RoomSelectedAsync));

        private Room _selectedRoom;
        public Room SelectedRoom
        {
            get => _selectedRoom;
            set => SetProperty(ref _selectedRoom, value);
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public MvxObservableCollection<Room> Rooms { get; } = new MvxObservableCollection<Room>();

        #endregion

        #region Constructors

        public RoomSelectorViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _projectService = projectService;
            // Cast with `as`, so a navigation service of another type leaves this null, and the
            // commands then throw when they call Navigate or Close.
            _navigationService = navigationService as BKNavigationService;
        }

        #endregion

        #region Methods

        public override void Prepare(RoomSelectorViewModelPrepare parameter)
        {
            // Cleared first so a reused instance does not keep rooms from an earlier Prepare. A
            // null parameter gives an empty title, no selection and an empty list.
            Rooms.Clear();
            Name = parameter?.Title ?? "";
            SelectedRoom = parameter?.SelectedRoom;
            Description = parameter?.Description;
            if(parameter?.Rooms is not null)
                Rooms.AddRange(parameter.Rooms);
        }
        private async Task RoomSelectedAsync(Room room)
        {
            // The room passed to the command becomes the result awaited by whoever navigated here.
            await _navigationService.Close(this, room).ConfigureAwait(false);
        }
        #endregion
        private IMvxAsyncCommand _createRoomCommand;
        public IMvxAsyncCommand CreateRoomCommand => _createRoomCommand ??= new MvxAsyncCommand(CreateRoomAsync);

        private async Task CreateRoomAsync()
        {
            
            // RoomSettingsViewModel.Prepare(Room) returns at once on null, so the editor works on
            // the new room that its parameterless Prepare builds.
            var room = await _navigationService.Navigate<RoomSettingsViewModel, Room, Room>(null).ConfigureAwait(false);
            // A null result means there is nothing to add, and this selector stays open.
            if (room is null) return;
            
            // The room is added before SaveMetaData and UploadProjectToSlm so that both see it in
            // the project's room list.
            _projectService.CurrentProject.Rooms.Add(room);
            _projectService.CurrentProject.SaveMetaData(MeasurementsReuse.All);
            _projectService.UploadProjectToSlm(_projectService.CurrentProject);

            await _navigationService.Close(this, room).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Carries the input for RoomSelectorViewModel.Prepare. Rooms may be null, which leaves the
    /// list empty.
    /// </summary>
    public class RoomSelectorViewModelPrepare
    {
        public string Title { get; set; }
        public IEnumerable<Room> Rooms { get; set; }
        public Room SelectedRoom { get; set; }
        public string Description { get; set; }
    }
}
