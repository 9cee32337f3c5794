/*
 * Edits copies of the marker service's markers and writes them back only on Done; Cancel just
 * closes. Setting SelectedIndex rebuilds MarkerSplitted as four rows for one marker: color, name,
 * function and pre-trigger. Each row's Value setter writes into that marker copy, choosing the
 * field by comparing the row's localized name. Row 3 opens a pre-trigger picker and every other
 * row opens a marker type picker. The pickers reply through one-shot messenger subscriptions that
 * set the matching row's Value. Done rejects duplicate or empty names with an alert; otherwise it
 * hands the list to the service and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;


namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class MarkerSetupViewModel : BaseViewModel
    {
        private int _selectedIndex;
        private IDisposable _markerTypeChangeSubscription;
        private IDisposable _markerPreTriggerChangeSubscription;
        readonly IMvxMessenger _messenger;
        readonly IMarkerService _markerService;
        IDisposable _markerNameChangedSubscription;
        readonly IBKUserDialogs _userDialogs;
        readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// The copies made in the constructor keep edits away from the service's markers until
        /// Done.
        /// </summary>
        public List<Marker> Markers { get; } = new List<Marker>();
        /// <summary>
        /// Fixed row order: 0 color, 1 name, 2 function, 3 pre-trigger. NavigateToMarkerSetup and
        /// the name subscription depend on these indices.
        /// </summary>
        public MvxObservableCollection<MarkerSetupModel> MarkerSplitted { get; } = new MvxObservableCollection<MarkerSetupModel>();

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // The value must be a valid index into Markers; with no markers, the constructor's
                // assignment of 0 throws ArgumentOutOfRangeException.
                SetProperty(ref _selectedIndex, value);
                MarkerSplitted.Clear();

                // The subscription to the previous name row is dropped before the rows are
                // replaced.
                _markerNameChangedSubscription?.Dispose();

                MarkerSplitted.Add(new MarkerSetupModel
                {
                    Name = TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Color"),
                    Value = Markers[value].MarkerBrush,
                    Marker = Markers[value]
                });
                MarkerSplitted.Add(new MarkerSetupModel
                {
                    Name = TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Name"),
                    Value = Markers[value].Name,
                    Marker = Markers[value]
                });

                MarkerSplitted.Add(new MarkerSetupModel
                {
                    Name = TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Function"),
                    Value = Markers[value].MarkerType,
                    Marker = Markers[value]
                });

                MarkerSplitted.Add(new MarkerSetupModel
                {
                    Name = TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "PreTrigger"), 
                    Value = Markers[value].PreTrigger,
                    Marker = Markers[value]
                });

                // Row 1 is the name row; its notifications call UpdateMarkers, which raises a
                // change for Markers.
                _markerNameChangedSubscription = MarkerSplitted[1].MarkerNameObservable().Subscribe(pattern => UpdateMarkers());
            }
        }
        public MarkerSetupViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IMarkerService markerService, IMvxNavigationService navigationService) : base(textProvider)
        {
            _messenger = messenger;
            _markerService = markerService;
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _navigationService = navigationService;

            Name = textProvider?.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Marker") ?? "Marker";

            // Each marker is copied field by field into a new Marker, so the service's instances
            // are not changed while editing.
            foreach (var item in _markerService.Markers)
            {
                Markers.Add(new Marker { MarkerType = item.MarkerType, Name = item.Name, MarkerBrush = item.MarkerBrush, PreTrigger = item.PreTrigger });
            }
            SelectedIndex = 0;
        }

        MvxCommand<int> _navigateToMarkerSetupCommand;
        public MvxCommand<int> NavigateToMarkerSetupCommand
        {
            get
            {
                return _navigateToMarkerSetupCommand ?? (_navigateToMarkerSetupCommand = new MvxCommand<int>(NavigateToMarkerSetup));
            }
        }

        private void NavigateToMarkerSetup(int rowIndex)
        {
            // Only index 3 opens the pre-trigger picker; any other index, including the color and
            // name rows, opens the marker type picker.
            if (rowIndex == 3)
            {
                // Replacing the subscription keeps at most one pending listener; the handler
                // disposes it after the first message.
                _markerPreTriggerChangeSubscription?.Dispose();
                _markerPreTriggerChangeSubscription = _messenger.Subscribe<MarkerPreTriggerMessage>(MarkerPreTriggerChanged);
                // The row's Value is cast to int. First throws if no row carries the localized
                // pre-trigger name.
                _navigationService.Navigate<SelectMarkerPreTriggerViewModel, SelectMarkerPreTriggerViewModelPrepareData>(new SelectMarkerPreTriggerViewModelPrepareData
                {
                    PreTrigger = (int)MarkerSplitted.First(m => m.Name == TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "PreTrigger")).Value,
                });
            }
            else
            {
                _markerTypeChangeSubscription?.Dispose();
                _markerTypeChangeSubscription = _messenger.Subscribe<MarkerTypeMessage>(MarkerTypeChanged);
                // With no function row, the picker gets an empty marker type string.
                var markerType = MarkerSplitted.FirstOrDefault(m => m.Name == TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Function"));
                _navigationService.Navigate<SelectMarkerTypeViewModel, SelectMarkerTypeViewModelPrepareData>(new SelectMarkerTypeViewModelPrepareData
                {
                    MarkerType = markerType?.Value?.ToString() ?? "",
                });
            }
        }

        /// <summary>
        /// A one-shot handler: it unsubscribes, then sets the row's Value, whose setter writes the
        /// pre-trigger into the marker copy.
        /// </summary>
        void MarkerPreTriggerChanged(MarkerPreTriggerMessage markerPreTriggerMessage)
        {
            _markerPreTriggerChangeSubscription?.Dispose();
            var markerPreTrigger = MarkerSplitted.FirstOrDefault(m => m.Name == TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "PreTrigger"));
            if (markerPreTrigger == null)
                return;
            markerPreTrigger.Value = markerPreTriggerMessage.PreTrigger;
        }

        /// <summary>
        /// Same one-shot pattern as the pre-trigger handler, applied to the function row.
        /// </summary>
        void MarkerTypeChanged(MarkerTypeMessage markerTypeMessage)
        {
            _markerTypeChangeSubscription?.Dispose();
            var markerType = MarkerSplitted.FirstOrDefault(m => m.Name == TextProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Function"));
            if (markerType == null) 
                return;
            markerType.Value = markerTypeMessage.MarkerType;
        }

        MvxCommand _cancelCommand;
        public MvxCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new MvxCommand(() => _navigationService.Close(this)));
            }
        }

        MvxCommand _doneCommand;
        public MvxCommand DoneCommand
        {
            get
            {
                return _doneCommand ?? (_doneCommand = new MvxCommand(Done));
            }
        }

        void Done()
        {
            // Compares the distinct name count with the marker count; for example, names A, B, A
            // give 2 against 3 and trigger the duplicate alert. This check runs first, so two
            // empty names report a duplicate rather than an empty name.
            var dublicateMarkerNames = Markers.Select(m => m.Name).Distinct();
            if (dublicateMarkerNames.Count() != Markers.Count)
            {
                var config = new AlertConfig
                {
                    OkText = this["OK"],
                    Title = this["DuplicateMarkerNameTitle"],
                    Message = this["DuplicateMarkerNameMessage"],
                };
                _userDialogs?.Alert(config);
            } else if (Markers.Any(m => string.IsNullOrEmpty(m.Name))){
                var config = new AlertConfig
                {
                    OkText = this["OK"],
                    Title = this["EmptyMarkerNameTitle"],
                    Message = this["EmptyMarkerNameMessage"],
                };
                _userDialogs?.Alert(config);
            } else
            {
                // Only names that are unique and non-empty reach the service.
                _markerService.UpdateMarkerSetupOnPhone(Markers);
                _navigationService.Close(this);
            }
        }

        void UpdateMarkers()
        {
            // Raising a change for Markers makes bindings re-read the list after a name edit.
            RaisePropertyChanged(nameof(Markers));
        }
    }

    /// <summary>
    /// One editable row bound to one Marker, whose Value setter routes edits into that marker's
    /// field by row name.
    /// </summary>
    public class MarkerSetupModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Resolved from the IoC container on each construction, so a provider must be registered
        /// before any row is created.
        /// </summary>
        readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        /**
         * List source does not work with relational  binding),
         * solved by this class 
         * 1. parent class contains array of all markers
         * 2. take out the first item /first marker in vm parent
         */
        private string _name;
        public Marker Marker { get; set; }
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        private object _value;
        public object Value
        {
            get => _value;
            set
            {
                SetProperty(ref _value, value);
                // Value is stored before this check. In SelectedIndex's initializers, Marker is
                // assigned after Value, so the initial value is kept without being written back to
                // the marker.
                if (Marker == null) return;
                // Routing compares Name with localized text. A null Name throws here once Marker
                // is set, and a name matching no row stores the value only.
                if (Name.Equals(_textProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Color")))
                {
                    // Each branch casts Value to the field's type; a value of any other type
                    // throws InvalidCastException.
                    Marker.MarkerBrush = (Color)value;
                }
                else if (Name.Equals(_textProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Name")))
                {
                    Marker.Name = (string)value;
                    // NameChanged is raised only by the name row.
                    NameChanged?.Invoke(this, EventArgs.Empty);
                }
                else if (Name.Equals(_textProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "Function")))
                {
                    Marker.MarkerType = (BKMarkerType)value;
                }
                else if (Name.Equals(_textProvider.GetText(Constants.App.EnviroNoiseNamespace, nameof(MarkerSetupViewModel), "PreTrigger")))
                {
                    // Convert.ToInt32 accepts any numeric type and numeric strings, unlike the
                    // casts above.
                    Marker.PreTrigger = Convert.ToInt32(value);
                }
            }
        }
        public event EventHandler<EventArgs> NameChanged;
    }
}
