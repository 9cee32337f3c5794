/*
 * Holds the state of a dialog that offers two boolean room options and a room list. The first
 * option starts selected, and pressing OK only sets DialogResult to true. The caller reads the
 * option flags and SelectedRoom after the dialog closes.
 */
using System.Windows.Input;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using MvvmCross.Localization;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class RoomOptionSelectorViewModel : BaseViewModel
    {
        #region Fields

        private string _localizableString;
        private bool? _dialogResult;
        private string _title;
        private bool _isOption1Selected;
        private bool _isOption2Selected;
        private Room _selectedRoom;

        private ICommand _clickOkCommand;

        #endregion Fields


        #region	Properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// This is resolved through the base GetText on every read. It has no backing field and
        /// raises no change notification of its own.
        /// </summary>
        public string Message => GetText("RoomsRemoveOptionsTitle");

        public bool IsOption1Selected
        {
            get => _isOption1Selected;
            set => SetProperty(ref _isOption1Selected, value);
        }

        public bool IsOption2Selected
        {
            get => _isOption2Selected;
            set => SetProperty(ref _isOption2Selected, value);
        }

        public Room SelectedRoom
        {
            get => _selectedRoom;
            set => SetProperty(ref _selectedRoom, value);
        }

        /// <summary>
        /// The collection instance never changes, so a bound list control keeps tracking it when
        /// items are added or removed.
        /// </summary>
        public MvxObservableCollection<Room> Rooms { get; } = [];

        #endregion Properties


        #region Constructor

        public RoomOptionSelectorViewModel(IMvxTextProvider textProvider) : base(textProvider)
        {
            // Option 1 is on by default. Nothing here turns IsOption2Selected off when it is set,
            // so any exclusivity between the two flags must come from the view.
            IsOption1Selected = true;
        }

        #endregion Constructor


		#region ICommands

        /// <summary>
        /// The command is created on first access and cached, so every binding gets the same
        /// instance.
        /// </summary>
        public ICommand ClickOkCommand => _clickOkCommand ?? (_clickOkCommand = new CommandHandler(OkCommand, true));

        private void OkCommand()
        {
            // Setting true is the only result this view model produces. A cancel path must set
            // DialogResult from outside.
            DialogResult = true;
        }

		#endregion ICommands
    }
}
