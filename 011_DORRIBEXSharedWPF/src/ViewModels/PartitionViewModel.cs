/*
 * Backs the dialog for adding a partition between a source room and a receiver room of the current
 * project. The constructor fills the room list, then Initialize proposes a receiver and source
 * pair that no existing partition uses yet, adding a room to the project when none is free. Each
 * room combo box ends with a NewRoom entry; choosing it opens a room dialog through CreateRoom
 * instead of storing the choice. ActionCommand checks the selection, writes it into Partition and
 * sets DialogResult, and test types map to SuppTask by their index in TestTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class PartitionViewModel : BaseViewModel
{
    private readonly IProjectService _projectService;
    private readonly IHelpService _helpService;
    private readonly IProgramSettings _programSettings;

    private ICommand _clickHelpCommand;
    private ICommand _clickActionCommand;
    private bool? _dialogResult;

    private string _localizableString;
    private Partition _partition;
    private string _partitionText;
    private string _selectedSourceRoom;
    private string _selectedReceiverRoom;
    private string _partitionAreaText;
    private string _selectedTestType;
    /// <summary>
    /// Name of the room Initialize added to the project to complete the proposed pair, or null when
    /// it added none. ActionCommand may remove that room again if the final choice does not use it.
    /// </summary>
    private string _initialCreatedRoomName;

    public bool? DialogResult
    {
        get => _dialogResult;
        set => SetProperty(ref _dialogResult, value);
    }

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    /// <summary>
    /// False only while the selected test type text equals the localized Facade text; Facade
    /// partitions get no source room, as ActionCommand stores null for them.
    /// </summary>
    public bool ShowSourceRoom => SelectedTestType != GetText(SuppTask.Facade.ToString());

    public Partition Partition
    {
        get => _partition;
        set => SetProperty(ref _partition, value);
    }

    public string PartitionText
    {
        get => _partitionText;
        set => SetProperty(ref _partitionText, value);
    }

    public string SelectedSourceRoom
    {
        get => _selectedSourceRoom;
        set
        {
            // The NewRoom entry of Rooms is never stored as a selection; picking it opens the room
            // dialog, which sets both selections again afterwards.
            if (value == GetText("NewRoom"))
                CreateRoom(true);
            else
                SetProperty(ref _selectedSourceRoom, value);
        }
    }
    public string SelectedReceiverRoom
    {
        get => _selectedReceiverRoom;
        set
        {
            if (value == GetText("NewRoom"))
                CreateRoom(false);
            else
                SetProperty(ref _selectedReceiverRoom, value);
        }
    }
    public string PartitionAreaText
    {
        get => _partitionAreaText;
        set => SetProperty(ref _partitionAreaText, value);
    }
    public MvxObservableCollection<string> Rooms { get; } = [];
    public MvxObservableCollection<string> TestTypes { get; set; }

    public string SelectedTestType
    {
        get => _selectedTestType;
        set
        {
            SetProperty(ref _selectedTestType, value);

            // The position in TestTypes is cast straight to SuppTask, so the list order must match
            // the enum values; a text missing from the list gives index -1.
            var testType = (SuppTask)TestTypes.IndexOf(SelectedTestType);
            // Only while no source room is chosen does a non-Facade type also update the project's
            // current test type and current source room, taking the first room whose name differs
            // from the receiver.
            if (testType != SuppTask.Facade && string.IsNullOrEmpty(SelectedSourceRoom))
            {
                _projectService.CurrentProject.CurrentTestType = testType;
                _projectService.CurrentProject.CurrentSourceRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name != SelectedReceiverRoom);
            }

            RaisePropertyChanged(() => ShowSourceRoom);
        }
    }

    public PartitionViewModel(IProjectService projectService, IHelpService helpService, IProgramSettings programSettings,
                              IMvxTextProvider textProvider)
        : base(textProvider)
    {
        _projectService = projectService;
        _helpService = helpService;
        _programSettings = programSettings;

        PartitionText = GetText("NewPartition");
        UpdateRooms();
        // Rooms ends with the NewRoom entry, so these lookups skip it: with rooms A, B and C the
        // source starts as C and the receiver as A, before Initialize sets both again.
        SelectedSourceRoom = Rooms.LastOrDefault(x => x != GetText("NewRoom"));
        SelectedReceiverRoom = Rooms.FirstOrDefault(x => x != GetText("NewRoom"));
        TestTypes = [.. ResultCalculations.TestTypeList];

        // Initialize reads TestTypes, so it runs after the list is filled; SelectedTestType has
        // not been set at this point.
        Initialize();
    }

    private void Initialize()
    {
        Partition = new Partition();

        // Partitions already leading out of the project's current source room; a receiver not
        // reached by any of them gives a fresh pair.
        var partitionsFromCurrentSource = _projectService.CurrentProject.Partitions.Where(p => p.SourceRoom == _projectService.CurrentProject.CurrentSourceRoom);
        var receiverRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(r => r != _projectService.CurrentProject.CurrentSourceRoom &&
                                                                                    !partitionsFromCurrentSource.Any(p => p.ReceiverRoom == r));

        // Fallback: the first room receiving fewer partitions than there are other rooms. With 4
        // rooms, a room that already receives 3 partitions is skipped.
        receiverRoom ??= _projectService.CurrentProject.Rooms.FirstOrDefault(r => _projectService.CurrentProject.Partitions.Count(p => p.ReceiverRoom == r) <
                                                                                  _projectService.CurrentProject.Rooms.Count - 1);

        //find a receiver room where there is no partition with this receiver room with the current room as source room. This might always be true but better be save
        if (receiverRoom != null)
        {
            Partition.ReceiverRoom = receiverRoom;
            if (TestTypes.IndexOf(SelectedTestType) != (int)SuppTask.Facade)//find a source room with ResultCalculations.ResultTestType.DNT where there is no partition with this source room with the current room as receiver room
            {
                // First choice of source is the project's current source room, if it differs from
                // the receiver and no partition already links it to this receiver.
                Partition.SourceRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(
                    r => r != receiverRoom && r == _projectService.CurrentProject.CurrentSourceRoom && !_projectService.CurrentProject.Partitions
                        .Any(p => p.ReceiverRoom == receiverRoom && p.SourceRoom == r));

                // Otherwise any other room that has no non-Facade partition into this receiver.
                Partition.SourceRoom ??= _projectService.CurrentProject.Rooms.FirstOrDefault(r => r != receiverRoom && !_projectService.CurrentProject.Partitions
                    .Any(p => p.TestType != SuppTask.Facade && p.ReceiverRoom == receiverRoom && p.SourceRoom == r));

                //create a new source room if there is none left
                if (Partition.SourceRoom == null)
                {
                    // GetNextRoomId is given every existing room name and yields the name of the
                    // added room; the room joins the project at once so the combo boxes list it.
                    var newRoomId = GeneralHelper.GetNextRoomId(from p in _projectService.CurrentProject.Rooms
                                                                select p.Name);
                    var roomToStart = new Room { Name = newRoomId, Description = this["Room"] + " " + newRoomId };
                    _initialCreatedRoomName = roomToStart.Name;
                    _projectService.CurrentProject.Rooms.Add(roomToStart);
                    Partition.SourceRoom = roomToStart;
                }

            }
            else
                Partition.SourceRoom = null;
        }
        else //create a new room if there is no left
        {
            // No receiver is free, so an added room becomes the receiver and the project's current
            // source room becomes the source.
            var newRoomId = GeneralHelper.GetNextRoomId(from p in _projectService.CurrentProject.Rooms select p.Name);
            var roomToStart = new Room { Name = newRoomId, Description = this["Room"] + " " + newRoomId };
            _initialCreatedRoomName = roomToStart.Name;
            _projectService.CurrentProject.Rooms.Add(roomToStart);
            Partition.ReceiverRoom = roomToStart;
            Partition.SourceRoom = _projectService.CurrentProject.CurrentSourceRoom;
        }

        // Rooms is rebuilt so any room added above is listed before the selections are set by
        // name.
        UpdateRooms();
        SelectedSourceRoom = Partition.SourceRoom?.Name;
        SelectedReceiverRoom = Partition.ReceiverRoom?.Name;
    }

    private void CreateRoom(bool isSourceRoom)
    {
        // Both selections are saved before the modal dialog, because the list is rebuilt
        // afterwards and both are set again from these values.
        var saveSourceRoom = SelectedSourceRoom;
        var saveReceiverRoom = SelectedReceiverRoom;
        var roomViewModel = Mvx.IoCProvider.IoCConstruct<RoomViewModel>();
        var view = new RoomView(roomViewModel) { Owner = (Window)MyView, ShowInTaskbar = false };
        // ShowDialog blocks until the room dialog closes; a null or false result counts as
        // cancelled below.
        var result = view.ShowDialog();

        // The reassignment is queued on the dispatcher behind a short delay, so it runs only after
        // the setter that called CreateRoom has returned.
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // ConfigureAwait(true) keeps the continuation on the captured context; this runs
            // on the dispatcher, so that context is the UI thread.
            await Task.Delay(50).ConfigureAwait(true);

            UpdateRooms();
            if (!result.HasValue || !result.Value)
            {
                SelectedSourceRoom = saveSourceRoom;
                SelectedReceiverRoom = saveReceiverRoom;
            }
            else
            {
                // Only the side that asked for a new room takes the created room's name; the other
                // side keeps its saved value.
                if (isSourceRoom)
                {
                    SelectedSourceRoom = roomViewModel.Room.Name;
                    SelectedReceiverRoom = saveReceiverRoom;
                }
                else
                {
                    SelectedSourceRoom = saveSourceRoom;
                    SelectedReceiverRoom = roomViewModel.Room.Name;
                }
            }
        });
    }
    private void UpdateRooms()
    {
        Rooms.Clear();
        foreach (var room in _projectService.CurrentProject.Rooms)
            Rooms.Add(room.Name);

        // The NewRoom entry always comes last, after all project rooms.
        Rooms.Add(GetText("NewRoom"));
    }

    /// <summary>
    /// Each command is created on first access and reused afterwards.
    /// </summary>
    public ICommand ClickHelpCommand => _clickHelpCommand ??= new CommandHandler(() => { _helpService.ShowHelp(HelpIdEnums.BAP_createproject_partitions); }, true);
    public ICommand ClickActionCommand => _clickActionCommand ??= new CommandHandler(ActionCommand, true);

    private void ActionCommand()
    {
        var testType = (SuppTask)TestTypes.IndexOf(SelectedTestType);
        // Checks run in order and each stops at the first failure with a warning: Facade is
        // refused under ISO10140, then a non-Facade partition from a room into itself.
        if (testType == SuppTask.Facade && _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO10140)
        {
            EnvMessageBox.Show((Window)MyView, GetText("NotPossibleISO10140"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return;
        }
        if (testType != SuppTask.Facade && SelectedSourceRoom == SelectedReceiverRoom)
        {
            EnvMessageBox.Show((Window)MyView, GetText("DublicateRoomError"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return;
        }

        var sourceRoom = testType == SuppTask.Facade ? null : _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name == SelectedSourceRoom);
        var receiverRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name == SelectedReceiverRoom);

        // The duplicate check ignores the Partition being edited; Facade partitions clash on
        // receiver and type only, the others on source, receiver and type.
        if ((testType == SuppTask.Facade && _projectService.CurrentProject.Partitions.Any(p => p != Partition && p.ReceiverRoom == receiverRoom && p.TestType == testType)) ||
            (testType != SuppTask.Facade && _projectService.CurrentProject.Partitions.Any(p => p != Partition && p.SourceRoom == sourceRoom &&
                                                                                               p.ReceiverRoom == receiverRoom && p.TestType == testType)))
        {
            EnvMessageBox.Show((Window)MyView, GetText(testType == SuppTask.Facade ? "DublicatePartitionErrorFacade" : "DublicatePartitionError"),
                               GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return;
        }

        // Empty area text leaves Area as NaN; non-empty text must parse with the current culture
        // and pass Partition.ValidateArea for the chosen units, else Partition's error text is
        // shown.
        var area = float.NaN;
        if (!string.IsNullOrEmpty(PartitionAreaText) && !(float.TryParse(PartitionAreaText, out area) && Partition.ValidateArea(area, _programSettings.UseImperialUnits)))
        {
            EnvMessageBox.Show((Window)MyView, Partition.ErrorMessage(_programSettings.UseImperialUnits),
                               GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            return;
        }

        // The checked values are written into Partition only here, so a refused attempt leaves it
        // unchanged.
        Partition.SourceRoom = sourceRoom;
        Partition.ReceiverRoom = receiverRoom;
        Partition.TestType = testType;
        Partition.Area = area;
        DialogResult = true;
        // The room Initialize added is removed from the project when a source room is set and
        // neither chosen room carries its name.
        if (sourceRoom != null && sourceRoom.Name != _initialCreatedRoomName && receiverRoom.Name != _initialCreatedRoomName && _initialCreatedRoomName != null)
            _projectService.CurrentProject.Rooms.Remove(_projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name == _initialCreatedRoomName));
    }
}
